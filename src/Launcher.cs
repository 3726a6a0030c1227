// Lanzador: la ventana que se abre cuando no se encuentran los archivos del juego. Muestra el
// diagnostico de GameFiles.Check y vuelve a mirar la carpeta mientras esta abierta.
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;
using Color = Raylib_cs.Color;

namespace CoolSpotPort;

public static class Launcher
{
    // Ventana del triple del fondo sky (288x192); glifos de 8x8 dibujados a 16x16.
    private const int W = 864, H = 576, Cols = (W - 64) / 16;

    /// <summary>
    /// true once GameFiles.Check passes for filesDir (the window is closed first); false when the
    /// window is closed, or after --launcher-shot=FILE has saved the first frame.
    /// </summary>
    public static bool Run(string filesDir, string[] args)
    {
        string? shot = args.FirstOrDefault(x => x.StartsWith("--launcher-shot=", StringComparison.Ordinal))?[16..];
        InitWindow(W, H, "Archivos del juego");
        SetTargetFPS(30);
        // Las imagenes de --gen-launcher-assets, que la compilacion copia a Assets junto al
        // ejecutable; sin ellas, fondo liso y la fuente de raylib.
        string assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        Texture2D? sky = LoadIf(Path.Combine(assets, "launcher_sky.png"));
        Texture2D? font = LoadIf(Path.Combine(assets, "launcher_font.png"));
        string diag = "";
        double next = 0;
        while (!WindowShouldClose())
        {
            // Se vuelve a mirar la carpeta cada segundo y al pulsar cualquier tecla.
            if (GetKeyPressed() != 0 || GetTime() >= next) { diag = GameFiles.Check(filesDir); next = GetTime() + 1; }
            if (diag.Length == 0) break;
            BeginDrawing();
            ClearBackground(new Color(16, 24, 64, 255));
            if (sky is Texture2D s) DrawTextureEx(s, Vector2.Zero, 0, 3, Color.White);
            DrawRectangle(16, 16, W - 32, H - 32, new Color(0, 0, 0, 170));
            int y = 40;
            foreach (string line in new[] { "Faltan archivos del juego", "", diag, "",
                "Copia los archivos del juego original en:", filesDir, "",
                "Cualquier tecla: comprobar de nuevo", "Esc: salir" })
                // Las lineas largas (la ruta) se parten cada Cols caracteres.
                for (int i = 0; i == 0 || i < line.Length; i += Cols, y += 24)
                    Print(font, 32, y, line.Substring(i, Math.Min(Cols, line.Length - i)));
            if (shot is not null)
            {
                // Se lee el fotograma antes de EndDrawing, que cambia de buffer; antes se vacia el
                // lote de dibujo pendiente.
                Rlgl.DrawRenderBatchActive();
                Image img = LoadImageFromScreen();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(shot))!);
                ExportImage(img, shot);
                UnloadImage(img);
            }
            EndDrawing();
            if (shot is not null) break;
        }
        if (sky is Texture2D s2) UnloadTexture(s2);
        if (font is Texture2D f2) UnloadTexture(f2);
        CloseWindow();
        return diag.Length == 0;
    }

    private static Texture2D? LoadIf(string path) => File.Exists(path) ? LoadTexture(path) : null;

    // Glifo g del atlas en x = g*8, en el orden de MenuFont.Table; lo que no esta en el atlas
    // (espacio aparte, p. ej. '_' de los nombres) va con la fuente de raylib.
    private static void Print(Texture2D? font, int x, int y, string text)
    {
        foreach (char ch in text)
        {
            int g = MenuFont.Table.IndexOf(char.ToLowerInvariant(ch));
            if (font is Texture2D f && g >= 0 && g * 8 < f.Width)
                DrawTexturePro(f, new Rectangle(g * 8, 0, 8, 8), new Rectangle(x, y, 16, 16), Vector2.Zero, 0, Color.White);
            else if (ch != ' ')
                DrawText(ch.ToString(), x + 3, y - 2, 20, Color.White);
            x += 16;
        }
    }

    /// <summary>
    /// Diagnostic of an empty folder and of gameDir, and a capture of the launcher in tmpDir.
    /// Returns the number of failed checks.
    /// </summary>
    public static int SelfTest(string gameDir, string tmpDir)
    {
        int fails = 0;
        void Check(bool ok, string what)
        {
            if (!ok) fails++;
            Console.WriteLine((ok ? "OK    " : "FALLO ") + what);
        }
        string empty = Path.Combine(tmpDir, "launcher_vacia"), shot = Path.Combine(tmpDir, "launcher.png");
        if (Directory.Exists(empty)) Directory.Delete(empty, true);
        Directory.CreateDirectory(empty);
        File.Delete(shot);
        string d = GameFiles.Check(empty);
        Check(d.Contains("zx.bum"), $"carpeta vacia: \"{d}\"");
        d = GameFiles.Check(gameDir);
        Check(d.Length == 0, $"{gameDir}: \"{d}\"");
        bool ran = Run(empty, new[] { "--launcher-shot=" + shot });
        Check(!ran && File.Exists(shot), "captura " + shot);
        Console.WriteLine(fails == 0 ? "SELFTEST launcher: OK" : $"SELFTEST launcher: {fails} FALLOS");
        return fails;
    }
}
