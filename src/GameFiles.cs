#nullable enable
using System;
using System.IO;
using System.Linq;

// Carpeta de los archivos del juego original. Con una opcion de desarrollo
// se comprueba ademas la carpeta Original de la raiz del repositorio.
namespace CoolSpotPort;

public static class GameFiles
{
    public static string FilesDir(string[] args)
    {
        var a = args.FirstOrDefault(x => x.StartsWith("--files=", StringComparison.Ordinal));
        // Drops the 8 characters of "--files="; an empty value falls back to Files beside the
        // executable.
        var d = a is null ? "" : a[8..];
        return string.IsNullOrEmpty(d)
            ? Path.Combine(AppContext.BaseDirectory, "Files")
            : Path.GetFullPath(d);
    }

    // Archivos imprescindibles, con el mismo nombre que en el original,
    // y un minimo de bancos de paginas.
    private static readonly string[] Required =
    {
        "zx.bum", "mus.bum", "janet.dat", "fram.dat", "clstab.dat", "bbc.chr", "cset.xun",
        "li_rgb.rgb", "li_nsky.pac", "li_nsky.pam", "jamie.jam", "l1_rgb.rgb", "l1a_map.pac",
        "sprba.xun",
    };

    // Opciones del jugador (no activan el modo de desarrollo).
    private static readonly string[] PlayerArgs =
    {
        "--files=", "--launcher-shot=", "--cfg=", "--nosound", "--nomusic", "--nomenu",
        "--nologo", "--difficulty", "--seed",
    };

    private const int MinPac = 40;

    /// <summary>Devuelve "" si la carpeta vale; si no, lo que falta (el diagnostico).</summary>
    public static string Check(string dir)
    {
        if (!Directory.Exists(dir)) return "La carpeta no existe.";
        // Stops at the first missing file in Required order, so one name is reported at a time.
        foreach (var r in Required)
            if (!File.Exists(Path.Combine(dir, r)))
                return r == "zx.bum" ? "No contiene zx.bum." : $"Falta el archivo {r}.";
        // Only .pac files directly in the folder count.
        var pac = Directory.EnumerateFiles(dir, "*.pac").Count();
        return pac < MinPac
            ? $"Faltan archivos .pac ({pac} de {MinPac})."
            : "";
    }

    public static bool IsValid(string dir) => Check(dir).Length == 0;

    /// <summary>
    /// Any "--" option that doesn't start with a player option turns on dev mode.
    /// </summary>
    private static bool DevMode(string[] args) => args.Any(a =>
        a.StartsWith("--", StringComparison.Ordinal) && !PlayerArgs.Any(p => a.StartsWith(p, StringComparison.Ordinal)));

    /// <summary>Localiza la carpeta del juego: env, opcion o Files/, y en modo de desarrollo el repo.</summary>
    public static bool TryResolve(string[] args, out string? dir)
    {
        var env = Environment.GetEnvironmentVariable("COOLSPOT_ROOT");
        // An Original folder under COOLSPOT_ROOT wins and is returned without Check.
        if (!string.IsNullOrEmpty(env) && Directory.Exists(Path.Combine(env, "Original")))
        {
            dir = Path.Combine(env, "Original"); return true;
        }
        dir = FilesDir(args);
        if (IsValid(dir)) return true;
        if (DevMode(args))
        {
            string? d = AppContext.BaseDirectory;
            // Walks up from the executable folder; the first Original found is used without Check.
            while (d is not null && !Directory.Exists(Path.Combine(d, "Original")))
                d = Path.GetDirectoryName(d);
            if (d is not null) { dir = Path.Combine(d, "Original"); return true; }
        }
        return false;
    }

    private static string? _dir;
    /// <summary>
    /// Resolved once, skipping the executable path; Set overrides it. A throw leaves it unset, so
    /// the next access retries.
    /// </summary>
    public static string Dir => _dir ??= TryResolve(Environment.GetCommandLineArgs().Skip(1).ToArray(), out var d)
        ? d! : throw new DirectoryNotFoundException("No se encontró el juego original (carpeta Files)");
    public static void Set(string dir) => _dir = dir;
}
