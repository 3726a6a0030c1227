using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace CoolSpotPort.Tests;

/// The program's command-line jobs, each run as its own process of the built CoolSpotPort.dll
/// (copied beside the tests; it finds Original/ by walking up). The graphical ones need a display
/// (xvfb-run). The self-tests already called in-process by SelfTests, LauncherTests and
/// MenuSceneTests are not repeated here.
public class ProgramTests
{
    static readonly string Root = FindRoot();
    static readonly string Zx = Path.Combine(Root, "Original", "zx.bum");
    static readonly string Tmp = Path.Combine(Root, "TMP");

    static string FindRoot()
    {
        string? d = AppContext.BaseDirectory;
        while (d != null && !Directory.Exists(Path.Combine(d, "Original"))) d = Path.GetDirectoryName(d);
        return d ?? throw new DirectoryNotFoundException("Original/ (dotnet run --project stubs/DataGen)");
    }

    /// Runs the program; returns its exit code (null when it had to be stopped) and its output.
    static (int? Code, string Out) Run(string args, int seconds = 60)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CoolSpotPort.dll"));
        foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(seconds * 1000))
        {
            p.Kill(true);
            p.WaitForExit();
            return (null, stdout.Result + stderr.Result);
        }
        p.WaitForExit();
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    static string Ok(string args, int seconds = 60)
    {
        var (code, output) = Run(args, seconds);
        Assert.True(code == 0, $"{args}: exit {(code?.ToString() ?? "none (still running)")}\n{output}");
        // "17 OK, 0 FALLO" is a summary, not a failure.
        string[] bad = output.Split('\n').Where(l => Regex.IsMatch(l, @"\bFALLO\b|\bFAIL\b") && !Regex.IsMatch(l, @"\b0 FALLO\b")).ToArray();
        Assert.True(bad.Length == 0, $"{args}:\n{string.Join("\n", bad)}");
        return output;
    }

    [Theory]
    [InlineData("--test-controller")]
    [InlineData("--test-menu-nav")]
    [InlineData("--test-contact-level0")]
    [InlineData("--test-live-contact")]
    [InlineData("--test-death")]
    [InlineData("--test-pause-transition")]
    [InlineData("--test-levelend")]
    [InlineData("--test-sprites-levels")]
    [InlineData("--test-handlers-levels")]
    [InlineData("--test-bonus-levels")]
    [InlineData("--test-kill-level0")]
    [InlineData("--test-inputmask")]
    [InlineData("--test-sound")]
    [InlineData("--test-music")]
    [InlineData("--test-physics")]
    [InlineData("--test-entities")]
    [InlineData("--inventory-handlers")]
    [InlineData("--test-obt")]
    [InlineData("--test-debris")]
    [InlineData("--test-scroll")]
    [InlineData("--test-cam99e7")]
    [InlineData("--test-update 10")]
    [InlineData("--test-tiles")]
    [InlineData("--test-player 30")]
    [InlineData("--test-player 30 --idle")]
    [InlineData("--gen-launcher-assets")]
    public void SelfTestRuns(string args) => Ok(args);

    // The checks that read zx.bum from the path given after the flag.
    [Theory]
    [InlineData("--test-shothit")]
    [InlineData("--test-pending-types")]
    [InlineData("--test-hit915b")]
    [InlineData("--test-hit91bf")]
    [InlineData("--test-hit9620")]
    [InlineData("--test-score92e8")]
    public void FileSelfTestRuns(string flag) => Ok($"{flag} {Zx}");

    // Captures into TMP/: --snapshot stops after the first frame (menu, game, or with --nomenu a
    // scene).
    [Theory]
    [InlineData("--snapshot", "snapshot.png")]
    [InlineData("--snapshot --nomenu", "snapshot.png")]
    [InlineData("--snapshot --nomenu --controlmap --steps 100 --fire 10", "snapshot.png")]
    [InlineData("--snapshot --nomenu --camx 200 --camy 300", "snapshot.png")]
    [InlineData("--snapshot --nomenu --demo-entities", "snapshot.png")]
    [InlineData("--snapshot --nomenu --dump-entries --steps 20", "snapshot.png")]
    [InlineData("--snapshot --menulayers=sign", "snapshot.png")]
    [InlineData("--snapshot --menuoptions", "snapshot.png")]
    [InlineData("--snapshot --menuredef", "snapshot.png")]
    [InlineData("--snapshot --menuscenedebug --steps 20", "snapshot.png")]
    [InlineData("--snapshot --nomenu --mapscene --steps 20", "snapshot_map.png")]
    [InlineData("--snapshot --nomenu --folderscene=0 --steps 20", "snapshot_map.png")]
    [InlineData("--introshot", "intro.png")]
    public void CaptureIsWritten(string args, string png)
    {
        string path = Path.Combine(Tmp, png);
        if (File.Exists(path)) File.Delete(path);
        Ok(args);
        Assert.True(File.Exists(path), $"{args}: no {path}");
    }

    // Captures to a file named on the command line; each of these runs stops by itself.
    [Theory]
    [InlineData("--snapshot --present-shot=")]
    [InlineData("--nologo --overlay-shot=")]
    [InlineData("--nologo --overlay-tab=1 --overlay-row=0 --overlay-shot=")]
    [InlineData("--nologo --overlay-filters --overlay-shot=")]
    [InlineData("--ending --end-shot-phase=0 --end-shot-at=1 --present-shot=")]
    [InlineData("--ending --end-shot-phase=4 --present-shot=")]
    public void NamedCaptureIsWritten(string args)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot.png");
        Ok(args + path, 45);
        Assert.True(File.Exists(path), $"{args}: no {path}");
    }

    // --perf N runs the loop for N seconds and prints the rates.
    [Theory]
    [InlineData("--perf 1")]
    [InlineData("--nomenu --perf 1")]
    public void PerfReportsRates(string args) => Assert.Contains("perf:", Ok(args));

    // The attract demo opens with the map scene.
    [Fact]
    public void DemoStartsWithTheMap() => Assert.Contains("TRACE 29A8 inicio", Ok("--demo --perf 1"));

    // The level end forced at tick 1 reaches its block transition (captured half way).
    [Fact]
    public void ForcedLevelEndRunsTheTransition()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trans.png");
        Ok($"--nomenu --force-levelend 1 --perf 8 --present-shot={path}");
        Assert.True(File.Exists(path));
    }

    // An unknown flag is ignored (it only turns on the development search for Original/).
    [Fact]
    public void UnknownFlagIsIgnored()
    {
        Assert.Contains("snapshot menu:", Ok("--no-such-flag --snapshot"));
    }

    // A --files= folder that does not exist opens the launcher, which returns after its first
    // frame with --launcher-shot=, and the program ends without starting the game.
    [Fact]
    public void MissingFilesFolderOpensTheLauncher()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string shot = Path.Combine(dir, "launcher.png");
        Ok($"--files={Path.Combine(dir, "missing")} --launcher-shot={shot}");
        Assert.True(File.Exists(shot));
    }
}
