namespace CoolSpotPort;

/// <summary>
/// Paso fijo de lógica a 23 1/3 pasos por segundo: cada frame avanza como mucho un paso
/// y el tiempo sobrante se conserva módulo la duración del paso.
/// </summary>
public sealed class FixedStepper
{
    /// <summary>
    /// This is 3/70 s, so 70 / 3 = 23.333 steps per second.
    /// </summary>
    public const double TickStep = 0.04285714285714286; // 0,04285714 s
    public double Accumulator;
    public long Steps;

    /// <summary>Devuelve true si este frame tiene que avanzar un paso de lógica.</summary>
    public bool Advance(double dt)
    {
        Accumulator += dt;
        if (Accumulator < TickStep) return false;
        // At most one step runs per frame and whole extra steps are dropped, so below 23.3 fps the
        // game slows instead of catching up. At 10 fps, 0.1 s gives one step and keeps 0.0143 s.
        Accumulator %= TickStep;
        Steps++;
        return true;
    }

    /// <summary>Fase del paso parcial pendiente (0,0 a 1,0), para interpolar el dibujado.</summary>
    public double Alpha => Accumulator / TickStep;

    public static int SelfTest()
    {
        int errors = 0;
        foreach (var fps in new[] { 60, 120, 30 })
        {
            var st = new FixedStepper();
            int frames = fps * 60;
            for (int i = 0; i < frames; i++) st.Advance(1.0 / fps);      // sesenta segundos de juego
            double perSecond = st.Steps / 60.0;
            bool ok = Math.Abs(perSecond - (23.0 + 1.0/3.0)) <= 0.1;
            if (!ok) errors++;
            Console.WriteLine($"timing {fps} fps: {perSecond:F3} pasos/s (esperado {23.0 + 1.0/3.0:F3} +-0.1) {(ok ? "OK" : "FALLO")}");
        }
        return errors;
    }
}
