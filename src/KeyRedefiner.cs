/*
 * Lets the player rebind the six prompted actions one row at a time. Press turns a Raylib key into
 * an AT scancode through KeyToScan, gets a display name from the Ascii table and ModNames, and
 * refuses keys with no name, scancode 25, or a scancode already taken by an earlier row. An
 * accepted key is written into the shared ControlMap's Primary array at Index, its name into
 * Shown, and the Raylib key into Cfg when one is set, and then Index moves to the next row.
 */
using Raylib_cs;

namespace CoolSpotPort;

/// <summary>Menú de opciones de CoolSpotPort.exe — la redefinición de teclas.</summary>
public sealed class KeyRedefiner
{
    public const string Title = "redefine keys";

    // Label and position of each prompt row
    public static readonly (string Label, int X, int Y)[] Prompts =
    {
        ("left:", 13, 60), ("right:", 12, 72), ("up:", 15, 84),
        ("down:", 13, 96), ("fire:", 13, 108), ("jump:", 13, 120),
    };
    /// <summary>
    /// Index is the row awaiting a key; Done turns true after all six prompts, so Primary entries 6
    /// and 7 are never rebound here.
    /// </summary>
    public int Index; public bool Done => Index >= Prompts.Length;
    private readonly ControlMap map;
    public bool Fresh = true;
    /// <summary>
    /// Display name for each row, null until that row has been assigned.
    /// </summary>
    public readonly string[] Shown = new string[6];

    /// <summary>True si el scancode se puede asignar a la fila actual.</summary>
    private bool Valid(byte sc)
    {
        if (sc == 25) return false;                 // scancode 25 (P) is never bindable
        // Only rows before Index are compared, so at Index 2 a scancode equal to Primary[0] or
        // Primary[1] is refused, while one matching a later row's old binding is still accepted.
        for (int i = 0; i < Index; i++) if (map.Primary[i] == sc) return false;
        return true;
    }

    private static string? NameOf(byte sc)
    {
        // Scancodes beyond the end of the table have no name, which makes Press refuse them.
        if (sc >= Ascii.Length) return null;
        byte a = Ascii[sc];
        // 0x80..0x84: SHIFT CTRL ALT CAPS NUMLOCK
        if (a >= 0x80 && a <= 0x84) return ModNames[a & 0x7F];
        // Arms are tried in order, so 0x20 is shown as "space" before the printable-character
        // range can match it; unlisted control codes and values of 0xC8 or more give null.
        return a switch
        {
            0x0D/* KEY_ENTER */ => "return",
            0x09/* TAB */      => "tab",
            0x20/* SPACE */    => "space",
            0x08/* BACKSPACE */ => "delete",
            >= 0x20 and < 0xC8 => ((char)a).ToString(),
            _ => null,
        };
    }

    private static readonly byte[] Ascii =
    {
        0x00, 0x1B, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0x2D, 0x3D, 0x08, 0x09,
        0x71, 0x77, 0x65, 0x72, 0x74, 0x79, 0x75, 0x69, 0x6F, 0x70, 0x5B, 0x5D, 0x0D, 0x81, 0x61, 0x73,
        0x64, 0x66, 0x67, 0x68, 0x6A, 0x6B, 0x6C, 0x3B, 0x27, 0x60, 0x80, 0x5C, 0x7A, 0x78, 0x63, 0x76,
        0x62, 0x6E, 0x6D, 0x2C, 0x2E, 0x2F, 0x80, 0x2A, 0x82, 0x20, 0x83, 0xC9, 0xCA, 0xCB, 0xCC, 0xCD,
        0xCE, 0xCF, 0xD0, 0xD1, 0xD2, 0x84, 0x00, 0x37, 0x38, 0x39, 0x2D, 0x34, 0x35, 0x36, 0x2B, 0x31,
        0x32, 0x33, 0x30, 0x2E, 0x00, 0x00, 0x5C,
    };
    private static readonly string[] ModNames = { "shift", "ctrl", "alt", "caps", "numlock" };
    public ControllerConfig? Cfg;   // where a redefined key is stored
    public KeyRedefiner(ControlMap map) { this.map = map; }

    /// <summary>
    /// Raylib's key code -> the AT scancode used by the key tables.
    /// </summary>
    private static Dictionary<KeyboardKey, byte> BuildKeyMap()
    {
        var m = new Dictionary<KeyboardKey, byte>();
        // Gives consecutive scancodes from start in array order, so the row starting at 0x10 maps
        // Q to 0x10, W to 0x11 and LeftControl to 0x1D.
        void Run(int start, KeyboardKey[] ks) { for (int i = 0; i < ks.Length; i++) m[ks[i]] = (byte)(start + i); }
        Run(0x02, new[] { KeyboardKey.One, KeyboardKey.Two, KeyboardKey.Three, KeyboardKey.Four, KeyboardKey.Five,
                          KeyboardKey.Six, KeyboardKey.Seven, KeyboardKey.Eight, KeyboardKey.Nine, KeyboardKey.Zero,
                          KeyboardKey.Minus, KeyboardKey.Equal, KeyboardKey.Backspace, KeyboardKey.Tab });
        Run(0x10, new[] { KeyboardKey.Q, KeyboardKey.W, KeyboardKey.E, KeyboardKey.R, KeyboardKey.T,
                          KeyboardKey.Y, KeyboardKey.U, KeyboardKey.I, KeyboardKey.O, KeyboardKey.P,
                          KeyboardKey.LeftBracket, KeyboardKey.RightBracket, KeyboardKey.Enter, KeyboardKey.LeftControl });
        Run(0x1E, new[] { KeyboardKey.A, KeyboardKey.S, KeyboardKey.D, KeyboardKey.F, KeyboardKey.G,
                          KeyboardKey.H, KeyboardKey.J, KeyboardKey.K, KeyboardKey.L,
                          KeyboardKey.Semicolon, KeyboardKey.Apostrophe, KeyboardKey.Grave,
                          KeyboardKey.LeftShift, KeyboardKey.Backslash });
        Run(0x2C, new[] { KeyboardKey.Z, KeyboardKey.X, KeyboardKey.C, KeyboardKey.V, KeyboardKey.B,
                          KeyboardKey.N, KeyboardKey.M, KeyboardKey.Comma, KeyboardKey.Period,
                          KeyboardKey.Slash, KeyboardKey.RightShift });
        m[KeyboardKey.LeftAlt]      = 0x38; m[KeyboardKey.Space]        = 0x39;
        m[KeyboardKey.CapsLock]     = 0x3A; m[KeyboardKey.NumLock]      = 0x45;
        // The right Control and Alt keys share the left keys' scancodes, so either key of a pair
        // produces the same binding.
        m[KeyboardKey.RightControl] = 0x1D; m[KeyboardKey.RightAlt]     = 0x38;
        m[KeyboardKey.Up]           = 0x48; m[KeyboardKey.Left]         = 0x4B;
        m[KeyboardKey.Right]        = 0x4D; m[KeyboardKey.Down]         = 0x50;
        return m;
    }
    private static readonly Dictionary<KeyboardKey, byte> KeyToScan = BuildKeyMap();
    /// <summary>AT scancode for this key, or 0 if unmapped.</summary>
    public static byte ScanOf(KeyboardKey k) => KeyToScan.TryGetValue(k, out byte s) ? s : (byte)0;

    /// Devuelve true cuando la tecla fue aceptada y el menú pasó a la fila siguiente.
    public bool Press(KeyboardKey key)
    {
        // Checking Done first keeps Index inside Prompts, which keeps the writes to Primary and
        // Shown in range.
        if (Done || !KeyToScan.TryGetValue(key, out byte sc)) return false;
        var name = NameOf(sc);
        if (name is null || !Valid(sc)) return false;
        // Primary belongs to the ControlMap passed in, so the next ControlMap.Step reads the new
        // key straight away.
        map.Primary[Index] = sc;
        Shown[Index] = name;
        if (Cfg is not null) Cfg.Keys[Index] = key;
        Index++;
        return true;
    }
}
