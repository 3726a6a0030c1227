using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The launcher opens a window: these tests need a display (xvfb-run).
public class LauncherTests
{
    [Fact]
    public void SelfTestPasses() =>
        Assert.Equal(0, Launcher.SelfTest(GameFiles.Dir, Directory.CreateTempSubdirectory().FullName));

    [Fact]
    public async Task ReturnsOnceTheFilesAreCopiedIn()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var run = Task.Run(() => Launcher.Run(dir, []));
        await Task.Delay(500);
        Assert.False(run.IsCompleted);
        foreach (string f in Directory.GetFiles(GameFiles.Dir))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        // The folder is checked again every second.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        Assert.True(await run);
    }
}
