// Stand-in for the OPL2 FM sound chip (a device the port can't have): a small two-operator FM
// synthesis computed from the register writes MusDriver makes (operator multiple, level,
// attack/decay/sustain/release, waveform; channel frequency, block, key-on, feedback and
// connection; the rhythm bits of BDh), one 16-bit sample per call at 49716 Hz. It leaves out the
// chip's LFO, key scaling and exact tables.
namespace CoolSpotPort;

public sealed class Opl2
{
    public const int Rate = 49716;
    private readonly byte[] r = new byte[256];
    private readonly Op[] ops = new Op[18];             // canal * 2 + operador (0 modulador, 1 portadora)
    private uint noise = 1;
    private static readonly double[] Mult = { 0.5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 10, 12, 12, 15, 15 };

    private sealed class Op { public double Phase, Env = 96, Fb0, Fb1; public int Stage; public bool Key; }
    private const int Attack = 0, Decay = 1, Sustain = 2, Release = 3, Off = 4;

    public Opl2() { for (int i = 0; i < 18; i++) ops[i] = new Op { Stage = Off }; }

    // Registro de operador del operador n del canal ch (0x00..0x15 sin los huecos 6, 7, 0x0E, 0x0F).
    private static int Slot(int ch, int n) => ch / 3 * 8 + ch % 3 + 3 * n;

    public void Write(byte reg, byte val)
    {
        r[reg] = val;
        if (reg < 0xB0 || (reg > 0xB8 && reg != 0xBD)) return;
        // Key-on: el bit 5 de B0h+canal o, en modo ritmo, el bit de BDh del instrumento.
        bool rhythm = (r[0xBD] & 0x20) != 0;
        for (int ch = 0; ch < 9; ch++)
            for (int n = 0; n < 2; n++)
            {
                int bit = !rhythm ? 0 : ch == 6 ? 0x10 : ch == 7 ? (n == 0 ? 0x01 : 0x08) : ch == 8 ? (n == 0 ? 0x04 : 0x02) : 0;
                bool key = (r[0xB0 + ch] & 0x20) != 0 || (r[0xBD] & bit) != 0;
                Op o = ops[ch * 2 + n];
                if (key && !o.Key) { o.Stage = Attack; o.Phase = 0; }
                else if (!key && o.Key && o.Stage != Off) o.Stage = Release;
                o.Key = key;
            }
    }

    public short Sample()
    {
        bool rhythm = (r[0xBD] & 0x20) != 0;
        noise = (noise >> 1) ^ ((noise & 1) != 0 ? 0x400181u : 0);   // LFSR de 23 bits de la percusion
        double sum = 0;
        for (int ch = 0; ch < 9; ch++)
        {
            int fnum = r[0xA0 + ch] | (r[0xB0 + ch] & 3) << 8, block = (r[0xB0 + ch] >> 2) & 7;
            double inc = fnum * (double)(1 << block) / (1 << 20);   // ciclos por muestra con multiplo 1
            Op m = ops[ch * 2], c = ops[ch * 2 + 1];
            if (rhythm && ch >= 7)
            {
                // HH, SD y CY suenan con ruido; TT es el operador solo.
                sum += Out(m, Slot(ch, 0), inc, 0, ch == 7) + Out(c, Slot(ch, 1), inc, 0, true);
                continue;
            }
            int fb = (r[0xC0 + ch] >> 1) & 7;
            double mo = Out(m, Slot(ch, 0), inc, fb == 0 ? 0 : (m.Fb0 + m.Fb1) * (1 << fb) / 128, false);
            m.Fb1 = m.Fb0; m.Fb0 = mo;
            // Conexion 1: suma de los dos operadores; 0: el modulador desplaza la fase de la portadora.
            sum += (r[0xC0 + ch] & 1) != 0 ? mo + Out(c, Slot(ch, 1), inc, 0, false) : Out(c, Slot(ch, 1), inc, mo * 4, false);
        }
        return (short)Math.Clamp(sum * 4096, short.MinValue, short.MaxValue);
    }

    // Un operador: avanza la envolvente y la fase y da su salida en -1..1.
    private double Out(Op o, int s, double inc, double pm, bool noisy)
    {
        if (o.Stage == Off) return 0;
        Envelope(o, s);
        o.Phase = (o.Phase + inc * Mult[r[0x20 + s] & 15]) % 1.0;
        double db = o.Env + (r[0x40 + s] & 0x3F) * 0.75;
        if (db >= 96) return 0;
        double p = o.Phase + pm, f = p - Math.Floor(p), w;
        if (noisy) w = (noise & 1) != 0 ? 1 : -1;
        else
        {
            w = Math.Sin(2 * Math.PI * f);
            // Formas de onda (con el bit 5 de 01h): 1 media seno, 2 seno rectificado, 3 cuartos.
            switch ((r[0x01] & 0x20) != 0 ? r[0xE0 + s] & 3 : 0)
            {
                case 1: if (f >= 0.5) w = 0; break;
                case 2: w = Math.Abs(w); break;
                case 3: w = f % 0.5 < 0.25 ? Math.Abs(w) : 0; break;
            }
        }
        return w * Math.Pow(10, -db / 20);
    }

    // Atenuacion en dB (0 maximo, 96 silencio); tasa 0 no avanza, cada tasa dobla la anterior.
    private void Envelope(Op o, int s)
    {
        int ar = r[0x60 + s] >> 4, dr = r[0x60 + s] & 15, sl = r[0x80 + s] >> 4, rr = r[0x80 + s] & 15;
        double sus = sl == 15 ? 93 : sl * 3;
        switch (o.Stage)
        {
            case Attack:
                o.Env = ar == 15 ? 0 : o.Env - (ar == 0 ? 0 : 96 / (2.826 * Rate) * (1 << (ar - 1)));
                if (o.Env <= 0) { o.Env = 0; o.Stage = Decay; }
                break;
            case Decay:
                o.Env += Step(dr);
                // Sin el bit EG-TYP (20h bit 5) la nota pasa a release al llegar al nivel de sustain.
                if (o.Env >= sus) { o.Env = sus; o.Stage = (r[0x20 + s] & 0x20) != 0 ? Sustain : Release; }
                break;
            case Release:
                o.Env += Step(rr);
                if (o.Env >= 96) { o.Env = 96; o.Stage = Off; }
                break;
        }
    }

    private static double Step(int rate) => rate == 0 ? 0 : 96 / (39.28 * Rate) * (1 << (rate - 1));
}
