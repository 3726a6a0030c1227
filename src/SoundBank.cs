using System.Text;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace CoolSpotPort;

/// <summary>
/// Efectos y música. Los efectos son los .xed (sonidos VOC de 8 bits) nombrados en nams.dat, uno
/// por línea, y se piden por su índice en esa lista; la música la genera MusDriver (mus.bum) y se
/// envía a un AudioStream de raylib.
/// </summary>
public static class SoundBank
{
    /// <summary>Efectos activos (off con --nosound).</summary>
    public static bool Enabled = true;
    /// <summary>Música activa (off con --nomusic); se mira al cargar y al pedir una canción.</summary>
    public static bool MusicEnabled = true;

    private static int _volume = 80;
    /// <summary>Volumen 0..100; con el dispositivo abierto se aplica en el acto.</summary>
    public static int Volume
    {
        get => _volume;
        set { _volume = value; if (_open) SetMasterVolume(value / 100f); }
    }

    private static bool _open;
    private static Sound[] _sounds = [];
    private static MusDriver? _mus;
    private static AudioStream _stream;
    private const int StreamFrames = 2048;
    private static readonly short[] _buf = new short[StreamFrames];

    public static int LoadedCount { get; private set; }

    /// <summary>Abre el dispositivo de audio y carga los efectos y mus.bum de dir. Sin tarjeta de sonido queda mudo.</summary>
    public static unsafe void Load(string dir)
    {
        InitAudioDevice();
        _open = IsAudioDeviceReady();
        if (!_open) return;
        SetMasterVolume(_volume / 100f);
        string[] names = ReadNames(dir);
        _sounds = new Sound[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            byte[]? pcm = ParseVoc(File.ReadAllBytes(Path.Combine(dir, names[i] + ".xed")), out int rate);
            if (pcm == null || pcm.Length == 0) continue;
            fixed (byte* p = pcm)
                _sounds[i] = LoadSoundFromWave(new Wave { SampleCount = (uint)pcm.Length, SampleRate = (uint)rate, SampleSize = 8, Channels = 1, Data = p });
            LoadedCount++;
        }
        if (!MusicEnabled) return;
        _mus = new MusDriver();
        if (!_mus.Load(Path.Combine(dir, "mus.bum"))) { _mus = null; return; }
        SetAudioStreamBufferSizeDefault(StreamFrames);
        _stream = LoadAudioStream(Opl2.Rate, 16, 1);
        PlayAudioStream(_stream);
    }

    public static void Unload()
    {
        foreach (Sound s in _sounds) UnloadSound(s);
        _sounds = [];
        LoadedCount = 0;
        if (_mus != null) { UnloadAudioStream(_stream); _mus = null; }
        if (_open) { CloseAudioDevice(); _open = false; }
    }

    /// <summary>Efecto por su índice en nams.dat.</summary>
    public static void Play(int id)
    {
        if (Enabled && (uint)id < (uint)_sounds.Length) PlaySound(_sounds[id]);
    }

    /// <summary>Canción para MusDriver (bit 7: reanudar la anterior al terminar).</summary>
    public static void PlayMusic(byte song)
    {
        if (MusicEnabled) _mus?.PlayMusic(song);
    }

    /// <summary>Cada frame: rellena con MusDriver.Render el buffer del stream ya consumido, uno por llamada.</summary>
    public static unsafe void UpdateMusic()
    {
        if (_mus == null) return;
        if (IsAudioStreamProcessed(_stream))
        {
            _mus.Render(_buf, StreamFrames);
            fixed (short* p = _buf) UpdateAudioStream(_stream, p, StreamFrames);
        }
    }

    /// <summary>nams.dat: un nombre de efecto (sin la extensión .xed) por línea.</summary>
    public static string[] ReadNames(string dir) =>
        File.ReadAllLines(Path.Combine(dir, "nams.dat")).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

    /// <summary>Muestras de 8 bits sin signo de un archivo VOC; null si no es un VOC.</summary>
    public static byte[]? ParseVoc(byte[] f) => ParseVoc(f, out _);

    // Cabecera "Creative Voice File" 1Ah, su tamaño en +20; luego bloques: tipo, largo de 24 bits,
    // datos. Tipo 1: divisor de frecuencia (1000000 / (256 - d)), códec, muestras; tipo 2: más
    // muestras; tipo 0: fin.
    private static byte[]? ParseVoc(byte[] f, out int rate)
    {
        rate = 0;
        if (f.Length < 26 || Encoding.ASCII.GetString(f, 0, 20) != "Creative Voice File\x1A") return null;
        var pcm = new List<byte>();
        int p = f[20] | f[21] << 8;
        while (p + 4 <= f.Length && f[p] != 0)
        {
            int len = f[p + 1] | f[p + 2] << 8 | f[p + 3] << 16, d = p + 4;
            if (f[p] == 1) { rate = 1000000 / (256 - f[d]); pcm.AddRange(f.AsSpan(d + 2, len - 2)); }
            else if (f[p] == 2) pcm.AddRange(f.AsSpan(d, len));
            p = d + len;
        }
        return pcm.ToArray();
    }
}
