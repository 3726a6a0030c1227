namespace CoolSpotPort;

/// <summary>
/// Driver OPL2 de la música (.MUS) y de los efectos de sonido de Cool Spot.
/// El estado del driver vive en una imagen plana de 64 KB cargada desde el archivo.
/// </summary>
public sealed class MusDriver
{
    /// <summary>
    /// Every address below is an offset in this image; image offset = file offset - 0x200.
    /// </summary>
    private readonly byte[] m = new byte[0x10000]; // imagen del .MUS sin cabecera
    public readonly Opl2 Opl = new();

    /// <summary>Número total de escrituras OPL2.</summary>
    public long OplWrites;
    public Action<byte, byte>? Trace;

    public bool Loaded { get; private set; }
    /// <summary>Canción actual; 0x7F = silencio.</summary>
    public int  Song => m[0x89E];
    /// <summary>True cuando la música terminó en silencio.</summary>
    public bool Silent => m[0x89E] == 0x7F;

    // El .MUS se carga entero salvo su cabecera de 0x200 bytes.

    public bool Load(string musPath)
    {
        if (!File.Exists(musPath)) return false;
        var file = File.ReadAllBytes(musPath);
        if (file.Length <= 0x200) return false;
        Array.Clear(m);
        Array.Copy(file, 0x200, m, 0x000, Math.Min(file.Length - 0x200, m.Length));
        Loaded = true;
        _toNextTick = 0;
        SetDriver(0);
        return true;
    }

    // ------------------------------------------------------------ bus OPL

    /// <summary>Escribe un registro OPL2 y lo cuenta.</summary>
    private byte OplWrite(byte reg, byte val)
    {
        OplWrites++;
        Trace?.Invoke(reg, val);
        Opl.Write(reg, val);
        return 0;
    }

    private ushort Rd16(int off) => (ushort)(m[off & 0xFFFF] | (m[(off + 1) & 0xFFFF] << 8));
    // base + canal, truncado a 16 bits
    private static ushort Ix(int b, int di) => (ushort)(b + di);

    // ------------------------------------------------------------ control

    /// <summary>0 = driver OPL2 activo; inicializa el chip.</summary>
    public void SetDriver(byte al)
    {
        m[0x198] = al;
        // Any nonzero value leaves the chip alone and makes PlayMusic and PlayEffect return early.
        if (m[0x198] == 0) OplInit();
    }

    /// <summary>Arranca la canción al &amp; 0x7F; con el bit 7, al terminar se reanuda la canción anterior.</summary>
    public void PlayMusic(byte al)
    {
        if (!Loaded || m[0x198] != 0) return;
        // Bit 7 saves the playing song (m[0xFD]) for resuming unless a resume is already pending,
        // so nested calls keep the first saved song. StartOpl overwrites m[0xFD], so this must
        // come first.
        if ((al & 0x80) != 0x80) m[0xFB] = 0;
        else if (m[0xFB] != 1) { m[0xFB] = 1; m[0xFC] = m[0xFD]; }
        StartOpl((byte)(al & 0x7F));
        TickEnabled = true;
    }

    public void PlayEffect(byte al)
    {
        if (!Loaded || m[0x198] != 0) return;
        // Any value other than 0xFF or 0x7F is read as an effect number on the next tick.
        m[0x3558] = al;
    }

    /// <summary>Estado del efecto: 0xFF suena, 0x7F libre, otro valor = efecto pendiente de arrancar.</summary>
    public int EffectState => m[0x3558];

    // ------------------------------------------------------------ EFECTOS

    private void EffW(byte reg, byte val) { OplWrite(reg, val); EffectWrites++; }
    public long EffectWrites;

    /// <summary>
    /// Avanza el efecto: al dispararse carga sus 16 bytes y programa el canal 0,
    /// después desliza el tono y lo apaga cuando se agota la duración.
    /// </summary>
    private void OplEffectStep()
    {
        byte st = m[0x3558];
        if (st != 255)
        {
            if (st == 127) return;
            EffW(0xB0, 0);
            // Effect n's record starts at 0x35C9 + 16n; for example, effect 3 starts at 0x35F9.
            int p = (st << 4) & 0xFFFF;                     // 16 bytes por efecto
            // Byte b goes to 0x3559 + 7b. Bytes 0-4 and 5-9 are the two operators' groups, 10 is
            // pitch (0x359F), 11 the B0h value, 12 feedback, 13 duration, 14 flags and 15 the
            // slide step (0x35C2).
            for (int b = 0; b < 16; b++) m[0x3559 + 7 * b] = m[(0x35C9 + p + b) & 0xFFFF];
            // The effect is marked playing before programming, so UpdateVoice and OplKeyOff leave
            // channel 0 alone from here on.
            m[0x3558] = 0xFF;
            EffectProgram();
        }
        if ((m[0x35BB] & 0x01) != 0) m[0x359F] += m[0x35C2];
        // A duration of n ends the effect on the (n+1)th tick, counting the trigger tick; that
        // last tick writes no pitch.
        if (m[0x35B4] == 0) { m[0x3558] = 0x7F; EffW(0xB0, 0); }
        else m[0x35B4]--;
        if (m[0x3558] == 0xFF) EffW(0xA0, m[0x359F]);       // pitch
    }

    private static readonly byte[] Grp = { 0x20, 0x40, 0x60, 0x80, 0xE0 };
    private static readonly int[] Op1 = { 0x8B7, 0x8C2, 0x8CD, 0x8D8, 0x8E3 };
    private static readonly int[] Op2 = { 0x8EE, 0x8F9, 0x904, 0x90F, 0x91A };
    private static readonly byte[] RhOr  = { 0, 0, 0, 0, 0, 0, 0x10, 0x08, 0x01, 0x04, 0x02 };
    private static readonly byte[] RhAnd = { 0, 0, 0, 0, 0, 0, 0xEF, 0xF7, 0xFE, 0xFB, 0xFD };

    private void EffectProgram()
    {
        byte rg = m[0x3546], rr = m[0x354F];                // offsets de los dos operadores
        for (int o = 0; o < 5; o++) EffW((byte)(rg + Grp[o]), m[0x3559 + 7 * o]);
        for (int r = 0; r < 5; r++) EffW((byte)(rr + Grp[r]), m[0x357C + 7 * r]);
        EffW(0xA0, m[0x359F]);                                 // low frequency bits
        EffW(0xC0, m[0x35AD]);                                 // feedback
        EffW(0xB0, (byte)(m[0x35A6] | 0x20));                  // key on
    }

    // ------------------------------------------------------------ TICK

    public void Tick() { SequencerStep(); OplEffectStep(); }

    /// <summary>Inicializa el chip.</summary>
    private void OplInit()
    {
        // habilita la selección de forma de onda
        OplWrite(0x01, 0x20);
        OplWrite(0x08, 0x00);
        OplClearRegs();
        // This is the shadow of register BDh. RhythmTrigger changes bits in this copy and rewrites
        // it, so it must match the chip.
        m[0xA31] = 0x60;
        OplWrite(0xBD, 0x60);
    }

    /// <summary>Escribe 0x80..0x94 (el primero a 0x0F) y hace key off de 0xB0..0xB8.</summary>
    private void OplClearRegs()
    {
        byte v = 0x0F;
        for (byte br = 0x80; br != 0x95; br++) { OplWrite(br, v); v = 0; }
        v = 0;
        for (byte br = 0xB0; br != 0xB9; br++) OplWrite(br, v);
    }

    private void StartOpl(byte id)
    {
        m[0x89E] = id;
        m[0xFD]  = id;
        // For ids below 32 this equals 11 * id (rotate left 3, then add 3 * id). For example, song
        // 14 gives 154, its first channel-list slot.
        byte slot = (byte)((id << 3) | (id >> 5));
        slot = (byte)(slot + id + id + id);
        m[0xA30] = slot;
        m[0x89F] = m[0x17F + id];   // ticks por paso de la canción
        // The value 1 makes the first SequencerStep skip reading; the counter then reaches 0 and
        // the second step reads.
        m[0x8A0] = 1;
        for (int c = 0; c < 9; c++)
        {
            m[0x968 + c] = 0;
            m[0x973 + c] = 0;
            m[0x97E + c] = 0;
        }
    }

    public bool TickEnabled;

    public MusDriver() { }

    private double _toNextTick;
    /// <summary>
    /// At 49716 samples per second this gives 70 ticks per second; the fraction carries over in
    /// _toNextTick.
    /// </summary>
    private const double SamplesPerTick = 710.2285714285714; // 49716 / 70

    public void Render(short[] buf, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            if (Loaded && TickEnabled)
            {
                _toNextTick--;
                if (_toNextTick <= 0) { _toNextTick += SamplesPerTick; Tick(); }
            }
            buf[i] = Opl.Sample();
        }
    }

    // --- key off --------------------------------------------------------

    /// <summary>Key off del canal; el canal 0 se respeta mientras suena un efecto.</summary>
    private void OplKeyOff(int di)
    {
        if (di == 0 && m[0x3558] == 0xFF) return;
        OplWrite((byte)(0xB0 + di), 0x00);
    }

    // --- instrumento → registros del canal -------------------------------

    /// <summary>
    /// Copia el instrumento (16 bytes) a los registros y parámetros del canal.
    /// </summary>
    private void LoadInstrument(int di)
    {
        // Instrument n is the 16 bytes at 0x2D82 + 16n. Instrument 16 makes UpdateVoice and
        // RhythmTrigger write nothing.
        int insBase = m[Ix(0x989, di)] << 4;
        // 10 registros de operador (Op1 + Op2)
        int[] opRegs = { 0x8B7, 0x8C2, 0x8CD, 0x8D8, 0x8E3, 0x8EE, 0x8F9, 0x904, 0x90F, 0x91A };
        for (int k = 0; k < 10; k++) m[Ix(opRegs[k], di)] = m[insBase + 0x2D82 + k];

        byte v = m[insBase + 0x2D8C];                    // inst[10]: inicio del arpegio
        m[Ix(0x93B, di)] = v;
        m[Ix(0x9E1, di)] = v;
        v = m[insBase + 0x2D8D];                         // inst[11]: ritmo de los slides
        m[Ix(0x946, di)] = v;
        m[Ix(0x9D6, di)] = v;
        m[Ix(0x925, di)] = m[insBase + 0x2D8E];          // inst[12]: feedback (C0h)
        v = m[insBase + 0x2D8F];                         // inst[13]: retardo del vibrato
        m[Ix(0x951, di)] = v;
        m[Ix(0x9F7, di)] = v;
        m[Ix(0xA02, di)] = v;
        m[Ix(0x930, di)] = m[insBase + 0x2D90];          // inst[14]: flags de efecto
        m[Ix(0x95C, di)] = m[insBase + 0x2D91];          // inst[15]
    }

    // --- registros del canal ---------------------------------------------

    /// <summary>Escribe los operadores del canal y, en los canales melódicos, frecuencia, feedback y key on.</summary>
    private void UpdateVoice(int di)
    {
        if (di == 0 && m[0x3558] == 0xFF) return;           // no machacar la voz del efecto
        if (m[Ix(0x989, di)] == 16) return;
        // grupos de operador del canal
        byte x = m[Ix(0x8A1, di)];
        if (x != 0xFF)
        {
            for (int k = 0; k < 5; k++)
                OplWrite((byte)(x + Grp[k]), m[Ix(Op1[k], di)]);
        }
        x = m[Ix(0x8AC, di)];
        if (x != 0xFF)
        {
            for (int k = 0; k < 5; k++)
                OplWrite((byte)(x + Grp[k]), m[Ix(Op2[k], di)]);
        }
        // freq/key/feedback del propio canal (reg A0h+ch, B0h+ch, C0h+ch)
        if (di >= 6) return;    // los 3 canales de ritmo NO tienen frecuencia propia
        OplWrite((byte)(0xA0 + di), m[Ix(0x9B5, di)]);
        OplWrite((byte)(0xC0 + di), m[Ix(0x925, di)]); // feedback del canal
        OplWrite((byte)(0xB0 + di),
            (byte)(m[Ix(0x9C0, di)] | m[Ix(0x9CB, di)] | 0x20));   // block | hi freq, key on
    }

    /// <summary>Dispara un instrumento de ritmo del canal 6, 7 u 8.</summary>
    private void RhythmTrigger(int di)
    {
        // Writing BDh with the bit cleared and then set gives the chip an off-to-on change even if
        // the drum was already on.
        m[0xA31] &= RhAnd[di];
        OplWrite(0xBD, m[0xA31]);                          // se re-dispara apagando el bit
        if (m[Ix(0x989, di)] == 16) return;

        byte reg;
        switch (di) { case 6: reg = 0xA6; break; case 9: reg = 0xA8; break; default: reg = 0xA7; break; }
        byte fnum;
        switch (di) { case 6: fnum = 9; break; case 9: fnum = 2; break; default: fnum = 1; break; }
        byte feedback = di == 6 ? (byte)6 : (byte)0;
        OplWrite(reg, 0x80);
        OplWrite((byte)(reg + 0x10), fnum);
        OplWrite((byte)(reg + 0x20), feedback);
        m[0xA31] |= RhOr[di];
        OplWrite(0xBD, m[0xA31]);                          // bit del instrumento de ritmo
    }

    // --- frecuencia desde la tabla de notas ------------------------------

    /// <summary>Tabla de frecuencias + bloque de la nota.</summary>
    private void SetNoteFreq(int di, byte idx)
    {
        byte n = m[0x83E + idx];
        ushort t = Rd16(0x77E + 2 * idx);
        // Rotating left by 2 puts the block number in bits 2-4 of B0h; for example, block 4 gives
        // 0x10.
        m[Ix(0x9CB, di)] = (byte)((n << 2) | (n >> 6));
        m[Ix(0x9B5, di)] = (byte)t;
        m[Ix(0x9C0, di)] = (byte)(t >> 8);
    }

    // --- lectura de comandos ---------------------------------------------

    /// <summary>Lee los comandos del canal. True = la canción cambió o terminó y el paso se corta.</summary>
    private bool ReadChannel(int di)
    {
        byte de = (byte)(m[Ix(0xA02, di)] - 1);     // retardo del vibrato
        m[Ix(0xA02, di)] = de;
        if (de == 0) m[Ix(0x9EC, di)] = 1;           // vibrato activo
        for (;;)
        {
            if (m[Ix(0x973, di)] == 0)               // inicio de patrón: leer la lista del canal
            {
                // The channel list pointer is the word at 0xA43 + 2 * (channel + m[0xA30]); for
                // song 14, channel 2 this is 0xB7B.
                int channelList = Rd16((0xA43 + ((di + m[0xA30]) << 1)) & 0xFFFF);
                int off = m[Ix(0x968, di)];
                byte cmd = m[(channelList + off) & 0xFFFF];
                m[Ix(0x97E, di)] = cmd;
                // Returning true stops the remaining channels and skips the step counter update
                // this tick.
                if (cmd == 0xFC) { PlayMusic(m[(channelList + off + 1) & 0xFFFF]); return true; }   // saltar a otra canción
                if (cmd == 0xFF) { m[Ix(0x973, di)] = 0; m[Ix(0x968, di)] = 0; continue; }     // fin de lista: repetir
                if (cmd == 0xFE) {  // fin de canción
                    // Without a pending resume the song ends silent; otherwise the saved song
                    // restarts and the resume flag is cleared.
                    if (m[0xFB] != 1) { m[0x89E] = 0x7F; return true; }
                    StartOpl(m[0xFC]); m[0xFB] = 0; return true;
                }
            }
            else if (m[Ix(0x99F, di)] != 0)          // espera pendiente
            {
                m[Ix(0x99F, di)]--;
                return false;
            }

            int commands = Rd16(0xC3D + 2 * m[Ix(0x97E, di)]);
            for (;;)
            {
                int pos = m[Ix(0x973, di)];
                byte op = m[(commands + pos) & 0xFFFF];
                if (op == 0xFF) {            // fin de patrón
                    m[Ix(0x968, di)]++;
                    m[Ix(0x973, di)] = 0;
                    break;
                }
                // Opcodes: 0x90 and above select instrument op - 0x90, 0x50..0x8F wait op - 0x50,
                // and anything below 0x50 is a note.
                if (op >= 0x90) {            // instrumento
                    m[Ix(0x989, di)] = (byte)(op - 0x90);
                    m[Ix(0x973, di)] = (byte)(pos + 1);
                    LoadInstrument(di);
                }
                else if (op >= 0x50) {       // espera
                    op -= 0x50;
                    m[Ix(0x994, di)] = op;
                    m[Ix(0x99F, di)] = op;
                    m[Ix(0x973, di)] = (byte)(pos + 1);
                }
                else {                       // nota
                    m[Ix(0x9AA, di)] = op;
                    m[Ix(0x99F, di)] = m[Ix(0x994, di)];
                    m[Ix(0x973, di)] = (byte)(pos + 1);
                    m[Ix(0x9EC, di)] = 0;
                    m[Ix(0xA02, di)] = m[Ix(0x9F7, di)];
                    // Returning after one note means a channel reads at most one note per read
                    // step. Channels 6 and up trigger a drum; the rest set the frequency and key
                    // off, and UpdateVoice keys on later in this step, restarting the note.
                    if (di >= 6 && di <= 9) {
                        RhythmTrigger(di);
                    } else {
                        SetNoteFreq(di, op);
                        OplKeyOff(di);
                    }
                    return false;
                }
            }
        }
    }

    // --- secuenciador: un paso por tick ------------------------------------

    public void SequencerStep()
    {
        if (m[0x89E] == 0x7F)            // estado final silencioso
        {
            // Channel 0 is left alone while an effect plays, as OplKeyOff does.
            if (m[0x3558] != 0xFF) OplClearRegs();
            return;
        }
        for (int di = 0; di != 9; di++)
        {
            if (m[0x8A0] == 0 && ReadChannel(di)) return;

            byte fl = m[Ix(0x930, di)];

            // Slides up and down share counter 0x9D6. Level 0x8C2 is an attenuation, so sliding
            // down raises it toward 0x3F.
            if ((fl & 1) != 0) {          // volume slide down
                byte b = m[Ix(0x9D6, di)];
                if (b != 0) m[Ix(0x9D6, di)] = (byte)(b - 1);
                else {
                    m[Ix(0x9D6, di)] = m[Ix(0x946, di)];
                    if (m[Ix(0x8C2, di)] != 0x3F) m[Ix(0x8C2, di)]++;
                }
            }
            if ((fl & 2) != 0) {          // volume slide up
                byte b = m[Ix(0x9D6, di)];
                if (b != 0) m[Ix(0x9D6, di)] = (byte)(b - 1);
                else {
                    m[Ix(0x9D6, di)] = m[Ix(0x946, di)];
                    if (m[Ix(0x8C2, di)] != 0) m[Ix(0x8C2, di)]--;
                }
            }
            // The arpeggio table at 0xA32 holds offsets added to the note; 0xFF wraps back to the
            // start offset taken from 0x93B.
            if ((fl & 4) != 0) {          // arpegio
                byte arp;
                for (;;) {
                    arp = m[0xA32 + m[Ix(0x9E1, di)]];
                    if (arp != 0xFF) break;
                    m[Ix(0x9E1, di)] = m[Ix(0x93B, di)];
                }
                arp += m[Ix(0x9AA, di)];
                SetNoteFreq(di, arp);
                m[Ix(0x9E1, di)]++;
            }
            // Depth 0xA2E and half-period 0xA2F are shared by all channels; 0xA0D holds each
            // channel's direction.
            if ((fl & 8) != 0 && m[Ix(0x9EC, di)] == 1) {     // vibrato
                for (;;) {
                    byte depth = m[0xA2E];
                    byte lowpart = m[Ix(0x9B5, di)];
                    if (m[Ix(0xA0D, di)] != 0) {
                        // sube
                        int sum = lowpart + depth;
                        m[Ix(0x9B5, di)] = (byte)sum;
                        if (sum > 0xFF) {                       // acarreo a la parte alta
                            byte hi = (byte)(m[Ix(0x9C0, di)] + 1);
                            if (hi == 4) { hi = 0; m[Ix(0x9CB, di)]++; }   // block
                            m[Ix(0x9C0, di)] = hi;
                        }
                        m[Ix(0xA23, di)]++;
                        if ((sbyte)m[Ix(0xA23, di)] >= (sbyte)m[0xA2F])
                        {
                            m[Ix(0xA0D, di)] ^= 1;
                            m[Ix(0xA23, di)] = 0;
                        }
                        break;
                    }
                    // baja
                    m[Ix(0x9B5, di)] = (byte)(lowpart - depth);
                    if (lowpart < depth) {
                        byte hi = (byte)(m[Ix(0x9C0, di)] - 1);
                        if (hi == 0xFF) { hi = 3; m[Ix(0x9CB, di)]--; }
                        m[Ix(0x9C0, di)] = hi;
                    }
                    m[Ix(0xA23, di)]++;
                    if ((sbyte)m[Ix(0xA23, di)] < (sbyte)m[0xA2F]) break;
                    // After turning at the bottom the loop runs again, so that tick also applies
                    // one upward step.
                    m[Ix(0xA0D, di)] ^= 1;
                    m[Ix(0xA23, di)] = 0;
                }
            }
            if ((fl & 0x10) != 0) {       // volume slide down del operador 2
                byte b = m[Ix(0x9D6, di)];
                if (b != 0) m[Ix(0x9D6, di)] = (byte)(b - 1);
                else {
                    m[Ix(0x9D6, di)] = m[Ix(0x946, di)];
                    if (m[Ix(0x8F9, di)] != 0x3F) m[Ix(0x8F9, di)]++;
                }
            }
            UpdateVoice(di);
        }
        // The counter reloads on a read step; 0 gives 256, and 3 reads every third step.
        if (m[0x8A0] == 0) m[0x8A0] = m[0x89F];
        m[0x8A0]--;
    }
}
