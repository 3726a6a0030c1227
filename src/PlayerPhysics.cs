using System;
using Raylib_cs;
using Math = System.Math;

namespace CoolSpotPort;

/// <summary>
/// Salto de Spot manejado por JumpIndex sobre la tabla JumpDy.
/// Y es top-left del sprite; el pie queda en Y + FootOffset.
/// </summary>
public sealed class PlayerPhysics
{
    /// <summary>Entradas + sentinela; el sentinela mantiene el índice en el aire.</summary>
    public const int JumpTableLength = 26;
    private const int JumpSentinel = JumpTableLength - 1; // Sentinela
    public const int WalkSpeed = 4;
    public const int RunSpeed = 8; // Sin uso
    public const int StartX = 124;
    public const int StartY = 751;
    public const int BoxY18 = -1;
    public const int BoxY1C = 32;
    public const int FootOffset = BoxY1C + BoxY18; // 31
    
    #region --------- Constantes y Variables ---------

    private static bool[] BuildFlagNeg()
    {
        var f = new bool[JumpTableLength];
        f[2] = true; // Se salta al soltar el boton de saltar
        // Index 3 and indices 12 onward are never skipped. An immediate release still keeps one
        // -12 step and the -6, -4, -2, -1 taper.
        for (int i = 4; i <= 11; i++) f[i] = true; // Resto de la subida
        return f;
    }

    /// <summary>Tabla de desplazamiento vertical por paso del salto (26 entradas):
    /// sube, se aplana en el apogeo y cae.</summary>
    public static readonly int[] JumpDy =
    {
        0, 0, -12, -12, -12, -12, -12, -12, -12, -12, -12,
        -9, -6, -4, -2, -1, 0, // Se aplana en el apogeo
        1, 2, 4, 6, 8, 10, 12, 14, 14, // Caida; la ultima entrada es el sentinela
    };

    /// <summary>
    /// Pasos de subida que se saltan cuando el boton de saltar no esta mantenido.
    /// </summary>
    internal static readonly bool[] JumpFlagNeg = BuildFlagNeg();
    /// <summary>
    /// Mapa de colision del primer nivel, cargado bajo demanda.
    /// </summary>
    private static LevelCollision? _level;
    public static LevelCollision Level => _level ??= LevelCollision.LoadLevel1();
    
    public int X = StartX;
    public int Y = StartY; // Y inicial (pie-31 con k1c=32)
    public int JumpIndex;
    public bool InAir => JumpIndex != 0;
    
    #endregion
    
    #region --------- Paso de salto ---------

    /// <summary>Un paso de fisica: avance horizontal y salto segun la tabla.</summary>
    /// <param name="moveDir">-1/0/1 izq/quieto/der.</param>
    /// <param name="jumpPressed">Boton de saltar recien pulsado.</param>
    /// <param name="jumpHeld">Boton de saltar mantenido (si no, se corta la subida).</param>
    public void Step(int moveDir, bool jumpPressed, bool jumpHeld)
    {
        X += moveDir * WalkSpeed;

        if (JumpIndex == 0)
        {
            // Y never changes while JumpIndex is 0 and no jump is pressed. Ground support is not
            // checked here.
            if (jumpPressed) JumpIndex = 1; else return; // En el suelo sin saltar
        }
        if (!jumpHeld)
        {
            while (JumpIndex < JumpSentinel && JumpFlagNeg[JumpIndex]) JumpIndex++; // Corta la subida
        }

        int dy = JumpDy[JumpIndex];
        // At the sentinel the index stays put, so the fall continues at 14 px per step until
        // landing.
        if (JumpIndex < JumpSentinel) JumpIndex++;

        // X e Y son top-left; sumando FootOffset se obtiene el pie de Spot,
        // que es lo que usa el mapa de formas de colision.
        if (dy > 0 && Level.TryLand(X, Y + FootOffset, Y + dy + FootOffset, 
                out int yNext, out _, out _))
        {
            // Snaps the foot onto the found surface. JumpIndex 0 ends the jump.
            Y = yNext - FootOffset;
            JumpIndex = 0;
        }
        else Y += dy;
    }
    
    #endregion
    

    // ----------------- Comprobación -----------------
    
    /// <summary>
    /// Imprime por consola la prueba de aterrizaje y las simulaciones de salto.
    /// </summary>
    public static void RunTest()
    {
        RunLandingTest();
        Console.WriteLine("-- salto con boton mantenido --");
        int apogee = Simulate(int.MaxValue, print: true);
        // 130 is the sum of the negative JumpDy entries: nine -12 steps plus -9, -6, -4, -2 and
        // -1.
        Console.WriteLine($"Apogeo (subida total): {apogee} px (esperado 130)");
        
        foreach (int k in new[] { 2, 4 })
        {
            Console.WriteLine($"-- salto con boton soltado en paso {k} --");
            int up = Simulate(k, print: false);
            Console.WriteLine($"Subida con soltado en paso {k}: {up} px");
            var phys = new PlayerPhysics();
            // Replays the held steps before k to get the index the release will cut from. k=4
            // reaches index 4, which is cut to 12.
            for (int s = 1; s < k; s++) phys.Step(0, s == 1, true);
            int idx = phys.JumpIndex;
            int q = idx;
            while (q < JumpSentinel && JumpFlagNeg[q]) q++;
            Console.WriteLine($"  corte: JumpIndex {idx} -> {q}");
        }
    }
    
    /// <summary>Simula el salto; si el botón se suelta en el paso k, se corta la subida.</summary>
    private static int Simulate(int releaseAtStep, bool print)
    {
        var p = new PlayerPhysics();
        
        var peakY = p.Y;
        for (int s = 1; s <= 100; s++)
        {
            // The button counts as held on steps before releaseAtStep. int.MaxValue keeps it held
            // for the whole run.
            p.Step(0, s == 1, s < releaseAtStep);
            if (p.Y < peakY) peakY = p.Y;
            if (print) Console.WriteLine($"paso {s,3}: Y={p.Y} idx={p.JumpIndex}");
        }
        
        // Y grows downward, so the peak is the smallest Y and the rise comes out positive.
        return StartY - peakY;
    }

    private static void RunLandingTest()
    {
        const int X = 124, startIdx = 17;

        var level = Level;
        var phys = new PlayerPhysics { X = X, Y = 700 };
        phys.JumpIndex = startIdx;
        Console.WriteLine($"-- aterrizaje real: X={X} col={X >> 4} Y0={phys.Y} pie0={phys.Y + FootOffset} --");
        for (int s = 1; s <= 60 && phys.InAir; s++)
        {
            int yBefore = phys.Y;
            phys.Step(0, false, false);
            // Recomputes the dy used on step s from the start index, capped at the sentinel.
            int dy = JumpDy[Math.Min(JumpSentinel, startIdx + s - 1)];
            if (!phys.InAir)
            {
                int foot = phys.Y + FootOffset, shape = level.GetShape(X >> 4, foot >> 4);
                int h = shape == 0 ? 0 : level.Heights[(shape - 1) * 16 + (X & 15)];
                Console.WriteLine($"aterriza paso {s}: Y {yBefore} -> {phys.Y} (dy={dy}) " +
                    $"pie={foot} fila={foot >> 4} forma={shape} h={h} superficie={(foot & ~15) + h - 1}");
            }
        }
        if (phys.InAir) Console.WriteLine("no aterrizo en 60 pasos");
    }
}
