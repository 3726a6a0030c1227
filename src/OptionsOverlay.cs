/*
 * Runs an in-game options panel as a small input state machine with an immediate-mode renderer on
 * top. Each frame the caller builds an In snapshot with Poll, from the keyboard and, when a
 * joystick is active, a gamepad with software repeat. Step routes that snapshot to tab and row
 * navigation, the filters submenu, or key and button capture, and writes changes straight into the
 * shared GameConfig and ControllerConfig, saving them and firing the On* callbacks. Draw paints
 * the panel from that same state. With a system TTF font, text is only queued, so DrawText must
 * follow Draw with the same layout rectangle.
 */
using Raylib_cs;
using System.Numerics;
using System.Text.RegularExpressions;

// Overlay de opciones in-game con cuatro pestanas: game, graphics, sound y
// controller. Actua sobre GameConfig y su propio ControllerConfig y expone
// Closed/Action para que el caller decida. Teclado: flechas navegan,
// Enter/Espacio activan, RePag/AvPag cambian pestana, Tab/Esc cierran.
// Joystick: cruz y stick izquierdo navegan con repeticion, Fire/Jump activan,
// LB/RB cambian pestana, Start cierra. La captura de teclas rechaza P, Tab y
// Esc; la de botones espera a que se suelte todo y rechaza la cruz direccional.
namespace CoolSpotPort;

public sealed class OptionsOverlay
{
    /// <summary>
    /// Tab indices match the positions in TabNames; ChangeTab wraps modulo TabNames.Length, so the
    /// two must stay in the same order and count.
    /// </summary>
    public const int TabGame = 0, TabGraphics = 1, TabSound = 2, TabController = 3;
    public static readonly string[] TabNames = { "game", "graphics", "sound", "controller" };
    /// <summary>
    /// Index i here is slot i of cc.Keys: 0 left, 1 right, 2 up, 3 down, 4 fire, 5 jump;
    /// KeyIndexOfRow and RowIcon rely on that slot order.
    /// </summary>
    private static readonly string[] KeyLabels = { "left", "right", "up", "down", "fire", "jump" };
    /// <summary>
    /// Must stay ascending and free of 0: Adjust finds the next preset with FirstOrDefault(p &gt;
    /// cur) and the previous one with LastOrDefault(p &lt; cur), and reads a result of 0 as "no
    /// preset in that direction".
    /// </summary>
    public static readonly int[] MaxFpsPresets = { 30, 60, 75, 90, 120, 144, 165, 240 };
    /// <summary>
    /// Order is tied to FilterGroupOf (indices 0-2, 3-4, 5-6) and to the group enums: a filter's
    /// enum value is its position inside its group plus one.
    /// </summary>
    public static readonly string[] FilterNames =
        { "bilinear", "sharp bilinear", "fsr", "xbr", "scale3x", "vibrance", "scanlines" };
    public static readonly string[] FilterGroups = { "scaling", "pixel art", "effects" };
    public const int VolumeStep = 5;
    /// <summary>
    /// Row index of the "filters" entry in the graphics tab; RowCount adds one to it to get the
    /// graphics row count of 5.
    /// </summary>
    public const int GraphicsFiltersRow = 4;

    // Paleta del overlay: azul noche, acento rojo y verde.
    static readonly Color ScrimTop = new(2, 5, 14, 150), ScrimBot = new(0, 0, 8, 220);
    static readonly Color PanelTop = new(15, 26, 56, 255), PanelBot = new(5, 9, 22, 255);
    static readonly Color PanelLine = new(74, 100, 158, 255);
    static readonly Color Accent = new(214, 32, 48, 255), AccentHi = new(244, 72, 84, 255);
    static readonly Color DarkRed = new(56, 8, 22, 255);
    static readonly Color Green = new(40, 190, 95, 255), GreenDark = new(10, 70, 40, 255);
    static readonly Color Amber = new(255, 190, 60, 255), Cyan = new(80, 195, 240, 255);
    static readonly Color Violet = new(175, 140, 255, 255);
    static readonly Color LimeEnd = new(175, 242, 100, 255);
    static readonly Color TextOn = new(255, 255, 255, 255), TextOff = new(176, 190, 220, 255);
    static readonly Color TextDim = new(125, 140, 175, 255), TextDark = new(4, 36, 18, 255);
    static readonly Color CardBg = new(20, 31, 62, 235), CardLine = new(46, 64, 112, 190);
    static readonly Color CardSel = new(66, 22, 46, 255);
    static readonly Color CardDanger = new(44, 16, 32, 235), CardDangerLine = new(120, 30, 50, 200);
    static readonly Color KeyCap = new(30, 45, 88, 255), KeyShadow = new(8, 13, 30, 255);
    static readonly Color SwOff = new(52, 64, 98, 255), CapBg = new(9, 15, 34, 255);
    static readonly Color SegOff = new(34, 46, 78, 255);

    // Fuente TTF del sistema (no viaja con el binario); sin ella se dibuja
    // con la fuente bitmap.
    static readonly string[] FontFiles = { "segoeui.ttf", "arial.ttf", "consola.ttf", "tahoma.ttf" };
    /// <summary>
    /// Set by FindFont to the first system font that exists; TryFont resets it to null when loading
    /// fails, which sends every later text call to the bitmap font.
    /// </summary>
    public static string? FontPath;
    static bool _fontSearched;
    /// <summary>
    /// Shared by all instances; each entry stays loaded until UnloadFonts.
    /// </summary>
    static readonly Dictionary<int, Font> Fonts = new(); // keyed by pixel size

    // Tamanos de texto en pixeles de render; la cola guarda los textos TTF
    // del cuadro para DrawText.
    const float TS = 9f, TitleSize = 14f;
    const float Spc = 0.3f; // letter spacing
    /// <summary>
    /// Set by every Draw call: _sx and _sy map render pixels to screen pixels in DrawText and W,
    /// and _scale, the smaller of the two, picks the TTF pixel size.
    /// </summary>
    float _sx = 3, _sy = 3, _scale = 3; // escala actual ventana/render
    /// <summary>
    /// Filled by Txt during Draw and emptied by DrawText; Draw also clears it first, so entries
    /// from a frame whose DrawText never ran do not pile up.
    /// </summary>
    readonly List<(float x, float y, string t, Color c, float size)> _textQueue = new();
    /// <summary>
    /// Entrance alpha factor (0..1) that A multiplies into every colour drawn.
    /// </summary>
    float _fade = 1;
    const double EnterSecs = 0.15;
    /// <summary>
    /// _t0 is when the entrance animation began, -1 before the first Draw; _lastNow is the previous
    /// Draw time, used to derive _dt.
    /// </summary>
    double _t0 = -1, _lastNow;
    /// <summary>
    /// Frame delta clamped to 0..0.1 s, so a long pause between frames moves the switch knobs by at
    /// most one 0.1 s step.
    /// </summary>
    float _dt;
    /// <summary>
    /// Vertical offset of the panel during the entrance, going from 12 down to 0.
    /// </summary>
    int _dy;
    /// <summary>
    /// InFilters as seen on the previous Draw; a change restarts the entrance animation, so opening
    /// or leaving the submenu fades in again.
    /// </summary>
    bool _lastFilters;
    /// <summary>
    /// Animated knob positions keyed by switch id: TabIndex*100+row for graphics toggles,
    /// 1000+filter row in the submenu.
    /// </summary>
    readonly Dictionary<int, float> _sw = new();

    readonly GameConfig gc;
    readonly ControllerConfig cc;
    // Sin animacion de entrada.
    public bool NoAnim;
    public int TabIndex = 0;   // pestana activa
    public int Row = -1;       // -1: foco en las pestanas; 0..: opciones
    public bool InFilters;     // submenu Graphics > Filters
    public int FRow;           // filtro enfocado
    /// <summary>
    /// While true, Step sends every snapshot to StepCapture and nothing else.
    /// </summary>
    public bool Capturing;
    /// <summary>
    /// Set when capture starts; joystick capture ignores input until no button is held, so the Fire
    /// or Jump press that opened capture is not bound straight away. Keyboard capture does not use
    /// it.
    /// </summary>
    bool waitRelease;
    /// <summary>
    /// One repeat timer per direction, so holding two directions keeps independent timing.
    /// </summary>
    readonly Rep rUp = new(), rDown = new(), rLeft = new(), rRight = new();
    /// <summary>
    /// Enumerates the connected pads as (raylib index, type, name) on every call; RowValue,
    /// DeviceText, CycleDevice and Draw call it again each time, and SelfTest swaps in a fixed
    /// list.
    /// </summary>
    public Func<List<(int index, PadType type, string name)>> Pads = ControllerConfig.DetectPads;

    /// <summary>
    /// Each callback fires only after the value has been stored in gc or cc and saved.
    /// </summary>
    public Action<FullscreenMode>? OnFullscreen;
    public Action? OnControllerChanged;
    public Action<int>? OnMaxFps;
    public Action<bool>? OnRemoveBorders;
    /// <summary>
    /// Invoked with a fixed argument whenever the volume changes.
    /// </summary>
    public Action<int>? OnSound;

    public OptionsOverlay(GameConfig gc, ControllerConfig cc)
    {
        this.gc = gc;
        this.cc = cc;
    }

    public enum OverlayAction { None, BackToMenu, ExitGame }
    /// <summary>
    /// Set only by the back and exit rows, always together with Closed = true; a plain close leaves
    /// it None.
    /// </summary>
    public OverlayAction Action;
    public bool Closed;

    // Grupo de exclusividad de cada filtro: 0 scaling, 1 pixel art,
    // 2 effects (un filtro por grupo).
    public static int FilterGroupOf(int r) => r < 3 ? 0 : r < 5 ? 1 : 2;

    /// <summary>
    /// Each group stores one enum value, with 0 meaning off; filter r is on when its group field
    /// equals its position in the group plus one, e.g. r = 6 is on when FilterEffects is
    /// (FilterEffects)2.
    /// </summary>
    public bool FilterOn(int r) => r switch
    {
        < 3 => gc.FilterScaling == (FilterScaling)(r + 1),
        < 5 => gc.FilterPixelArt == (FilterPixelArt)(r - 3 + 1),
        _ => gc.FilterEffects == (FilterEffects)(r - 5 + 1),
    };
    /// <summary>
    /// Writes the single field of r's group, so turning a filter on replaces whichever one was on
    /// in that group, and turning it off sets the group to 0.
    /// </summary>
    public void SetFilter(int r, bool on)
    {
        if (r < 3) gc.FilterScaling = (FilterScaling)(on ? r + 1 : 0);
        else if (r < 5) gc.FilterPixelArt = (FilterPixelArt)(on ? r - 3 + 1 : 0);
        else gc.FilterEffects = (FilterEffects)(on ? r - 5 + 1 : 0);
        gc.SaveOverlayKeys();
    }
    public string FilterValue(int r) => FilterOn(r) ? "on" : "off";
    /// <summary>
    /// Graphics 5, sound 1, game 3, controller 3 with a joystick or 7 with a keyboard; the count
    /// depends on the tab and the device, so ChangeTab and CycleDevice clamp Row again after a
    /// change.
    /// </summary>
    public int RowCount => TabIndex switch
    {
        TabGraphics => 1 + GraphicsFiltersRow,  // fullscreen/showfps/maxfps/border/filters
        TabSound => 1,
        TabGame => 3,                           // lives, back, exit
        _ => 1 + (cc.UseJoystick ? 2 : 6),      // device + teclas/botones
    };
    // Joystick: fila 1 fire, fila 2 jump; teclado: fila n = tecla n-1.
    int KeyIndexOfRow(int row) => cc.UseJoystick ? (row == 1 ? 4 : 5) : row - 1;
    /// <summary>
    /// Labels follow row order within each tab; RowIcon must keep the same order.
    /// </summary>
    public string RowLabel(int row) => TabIndex switch
    {
        TabGraphics => row switch
        {
            0 => "fullscreen",
            1 => "show fps",
            2 => "max fps",
            3 => "remove borders",
            _ => "filters",
        },
        TabSound => "sound volume",
        TabGame => row switch
        {
            0 => "lives at start",
            1 => "back to main menu",
            _ => "exit game",
        },
        _ => row == 0 ? "device" : KeyLabels[KeyIndexOfRow(row)],
    };
    /// <summary>
    /// Draw passes the result through Show. The filters row returns a placeholder that Draw does
    /// not print, the action rows return an empty string, the row being captured shows a prompt,
    /// and gamepad button names are lowercased.
    /// </summary>
    public string RowValue(int row) => TabIndex switch
    {
        TabGraphics => row switch
        {
            0 => gc.Fullscreen switch
            {
                FullscreenMode.Original => "original",
                FullscreenMode.Widescreen => "widescreen",
                _ => "no",
            },
            1 => gc.ShowFps ? "on" : "off",
            2 => gc.MaxFps.ToString(),
            3 => gc.RemoveBorders ? "on" : "off",
            _ => "...",
        },
        TabSound => gc.SoundVolume.ToString(),
        TabGame => row == 0 ? gc.LivesAtStart.ToString() : "",
        _ => row == 0 ? DeviceText()
                      : (Capturing && row == Row
                          ? (cc.UseJoystick ? "press a button" : "press a key")
                          : (cc.UseJoystick
                              ? ControllerConfig.ButtonName(CurrentPadType(), KeyIndexOfRow(row) == 4 ? cc.PadFire : cc.PadJump).ToLowerInvariant()
                              : KeyName(cc.Keys[KeyIndexOfRow(row)]))),
    };

    /// <summary>
    /// Falls back to Compatible when the chosen joystick index is not in the current pad list, so
    /// button names still resolve after a pad is unplugged.
    /// </summary>
    PadType CurrentPadType()
    {
        foreach (var m in Pads())
            if (m.index == cc.JoystickIndex) return m.type;
        return PadType.Compatible;
    }

    /// <summary>
    /// Returns the pad's own name, or "no joystick" when UseJoystick is set but its index is not
    /// among the connected pads.
    /// </summary>
    public string DeviceText()
    {
        if (!cc.UseJoystick) return "keyboard";
        foreach (var m in Pads())
            if (m.index == cc.JoystickIndex) return m.name;
        return "no joystick";
    }

    // '#' no se muestra en los valores.
    static string Show(string v) => v.Replace("#", "");

    // Digitos como cifra; el resto, el nombre de la tecla en minusculas
    // con las palabras separadas por espacios.
    public static string KeyName(KeyboardKey k)
    {
        // Example: LeftControl becomes "left control"; the regex puts a space before every capital
        // except the first and then lowercases everything.
        string s = k.ToString();
        if (k >= KeyboardKey.Zero && k <= KeyboardKey.Nine) return ((int)k - (int)KeyboardKey.Zero).ToString();
        return Regex.Replace(s, "(?<!^)([A-Z])", " $1").ToLowerInvariant();
    }

    // pulsado o pulsado+repetido
    internal static bool PressedOrRepeat(KeyboardKey k) => Raylib.IsKeyPressed(k) || Raylib.IsKeyPressedRepeat(k);

    /// <summary>
    /// One frame of input; Step reads nothing else, which lets SelfTest drive the overlay by
    /// building these by hand.
    /// </summary>
    public struct In
    {
        public bool Up, Down, Left, Right, Activate, Close, TabPrev, TabNext;
        /// <summary>
        /// First key taken from raylib's pressed-key queue this frame, Null when none; read only
        /// during keyboard capture.
        /// </summary>
        public KeyboardKey Key;
        public GamepadButton Pad;
        public bool PadAnyDown; // captura: hay algun boton aun pulsado
    }

    /// <summary>
    /// Single-field snapshots used by SelfTest.
    /// </summary>
    internal static In RightIn() => new() { Right = true };
    internal static In LeftIn() => new() { Left = true };
    internal static In DownIn() => new() { Down = true };
    internal static In UpIn() => new() { Up = true };
    internal static In ActivateIn() => new() { Activate = true };

    // Repeticion de navegacion con mando: dispara al pulsar, luego a los
    // 0.4 s y despues cada 0.07 s mientras siga pulsado.
    sealed class Rep
    {
        double next;
        bool held;

        /// <summary>
        /// Example with the input held from t = 0: it fires at 0, 0.4, 0.47, 0.54 and so on; a
        /// frame with down false clears held, so the next press fires at once.
        /// </summary>
        public bool Fire(bool down, double now)
        {
            if (!down) { held = false; return false; }
            if (!held) { held = true; next = now + 0.4; return true; }
            if (now >= next) { next = now + 0.07; return true; }
            return false;
        }
    }

    /// <summary>
    /// Priority is capture, then filters submenu, then close, then navigation, so Close inside
    /// capture or the submenu only backs out one level. TabPrev and TabNext are applied before the
    /// row input and do not consume the snapshot.
    /// </summary>
    public void Step(In i)
    {
        if (Capturing) StepCapture(i);
        else if (InFilters) StepFilters(i);
        else if (i.Close) Closed = true;
        else
        {
            if (i.TabPrev) ChangeTab(-1);
            if (i.TabNext) ChangeTab(1);
            // With focus on the tab strip, Left and Right change tab, and Down or Activate enter
            // row 0.
            if (Row < 0)
            {
                if (i.Left) ChangeTab(-1);
                else if (i.Right) ChangeTab(1);
                else if (i.Down || i.Activate) Row = 0;
            }
            else if (i.Up) Row--;
            else if (i.Down) Row = Math.Min(Row + 1, RowCount - 1);
            else if (i.Left) Adjust(-1, false);
            else if (i.Right) Adjust(1, false);
            else if (i.Activate) Activate();
        }
    }

    /// <summary>
    /// Close leaves the submenu with Row still on the filters row. FRow is clamped to 0..6, and
    /// Left, Right and Activate all flip the focused filter.
    /// </summary>
    void StepFilters(In i)
    {
        if (i.Close) InFilters = false;
        else if (i.Up) FRow = Math.Max(FRow - 1, 0);
        else if (i.Down) FRow = Math.Min(FRow + 1, FilterNames.Length - 1);
        else if (i.Left || i.Right || i.Activate) SetFilter(FRow, !FilterOn(FRow));
    }

    void ChangeTab(int d)
    {
        // Adding the tab count before the modulo keeps the result non-negative: from tab 0, d = -1
        // gives (0 - 1 + 4) % 4 = 3.
        TabIndex = (TabIndex + d + TabNames.Length) % TabNames.Length;
        // A Row of -1 stays -1, so the focus remains on the tabs while switching.
        Row = Math.Min(Row, RowCount - 1); // mantiene sub-fila si la pestana destino la tiene
    }

    // Filas de tecla/boton (controller) y de accion (game).
    bool IsBindingRow => TabIndex == TabController && Row >= 1;
    /// <summary>
    /// Row 1 is back to menu and row 2 is exit; the game tab has no rows beyond those.
    /// </summary>
    bool IsActionRow => TabIndex == TabGame && Row >= 1;

    /// <summary>
    /// Action rows close with their result, binding rows start capture, and any other row behaves
    /// like Right with wrapping.
    /// </summary>
    void Activate()
    {
        if (IsActionRow) { Action = Row == 1 ? OverlayAction.BackToMenu : OverlayAction.ExitGame; Closed = true; }
        else if (IsBindingRow) { Capturing = true; waitRelease = true; }
        else Adjust(1, true);
    }

    // left/right ajustan el valor sin envolver; Enter (wrap) avanza y
    // envuelve al pasar el tope. Vidas 1-6, volumen 0-100 de cinco en cinco.
    void Adjust(int d, bool wrap)
    {
        // Each case saves and notifies only for its own setting; the "when Row" guards pick the
        // graphics row before the catch-all graphics case.
        switch (TabIndex)
        {
            case TabGraphics when Row == 0:
            {
                // Cycles through values 0..2 and wraps both ways even without wrap, because +3
                // keeps the sum non-negative: from 0 with d = -1, (0 - 1 + 3) % 3 = 2.
                gc.Fullscreen = (FullscreenMode)(((int)gc.Fullscreen + d + 3) % 3);
                gc.SaveOverlayKeys();
                OnFullscreen?.Invoke(gc.Fullscreen);
                break;
            }
            case TabGraphics when Row == 1:
            {
                // Show FPS and remove borders flip on any direction, so Left, Right and Enter all
                // toggle them.
                gc.ShowFps = !gc.ShowFps;
                gc.SaveOverlayKeys();
                break;
            }
            case TabGraphics when Row == 2:
            {
                // Example: cur = 45 (not a preset) and d = +1 gives 60; cur = 30 and d = -1 finds
                // nothing and stays at 30; cur = 240 with Enter wraps to 30. Enter always passes d
                // = +1, so the backward wrap to the last preset is only a guard.
                int cur = gc.MaxFps;
                int v = cur;
                if (d > 0)
                {
                    v = MaxFpsPresets.FirstOrDefault(p => p > cur);
                    if (v == 0) v = wrap ? MaxFpsPresets[0] : cur;
                }
                else
                {
                    v = MaxFpsPresets.LastOrDefault(p => p < cur);
                    if (v == 0) v = wrap ? MaxFpsPresets[^1] : cur;
                }
                // Unchanged values, such as Left at the 30 floor, neither save nor fire OnMaxFps.
                if (v != cur)
                {
                    gc.MaxFps = v;
                    gc.SaveOverlayKeys();
                    OnMaxFps?.Invoke(v);
                }
                break;
            }
            case TabGraphics when Row == 3:
            {
                gc.RemoveBorders = !gc.RemoveBorders;
                gc.SaveOverlayKeys();
                OnRemoveBorders?.Invoke(gc.RemoveBorders);
                break;
            }
            case TabGraphics:
            {
                // La fila filters abre el submenu (no tiene valor que ajustar).
                if (d > 0 || wrap) { InFilters = true; FRow = 0; }
                break;
            }
            case TabSound:
            {
                // Example: 95 + 5 gives 100; at 100, Right clamps to 100 while Enter goes to 0. A
                // value off the 5-grid, such as 82, moves to 87 and still stops at 100.
                int v = gc.SoundVolume + d * VolumeStep;
                // tope 100 (left/right topean y no envuelven)
                v = (wrap && v > 100) ? 0 : Math.Clamp(v, 0, 100);
                if (v != gc.SoundVolume)
                {
                    gc.SoundVolume = v;
                    // The sound bank gets the new volume before the save, so the change is audible
                    // straight away.
                    SoundBank.Volume = v;
                    gc.SaveOverlayKeys();
                    OnSound?.Invoke(3);
                }
                break;
            }
            case TabGame:
            {
                // Only the lives row has a value; Left and Right on the action rows do nothing.
                if (Row != 0) break;
                int v = gc.LivesAtStart + d;
                // Example with MaxLives = 6: Right from 6 stays at 6 and Enter from 6 goes to 1;
                // Left never goes below 1.
                v = (wrap && v > GameConfig.MaxLives) ? 1 : Math.Clamp(v, 1, GameConfig.MaxLives);
                if (v != gc.LivesAtStart)
                {
                    gc.LivesAtStart = v;
                    gc.SaveOverlayKeys();
                }
                break;
            }
            default:
            {
                // On the controller tab only the device row reacts to Left and Right; binding rows
                // change only through Enter.
                if (Row == 0) CycleDevice(d);
                break;
            }
        }
    }

    /// <summary>
    /// Treats the devices as a ring: position 0 is the keyboard and positions 1..n are the pads in
    /// Pads order.
    /// </summary>
    void CycleDevice(int d)
    {
        var pads = Pads();
        // A joystick index missing from the list gives FindIndex -1, so cur becomes 0, the
        // keyboard position.
        int cur = !cc.UseJoystick ? 0 : pads.FindIndex(p => p.index == cc.JoystickIndex) + 1;
        int n = pads.Count + 1;
        // Double modulo keeps negative steps in range: with 3 pads, n = 4, and from the keyboard d
        // = -1 gives ((-1 % 4) + 4) % 4 = 3, the last pad.
        int next = ((cur + d) % n + n) % n;
        if (next == 0) cc.UseJoystick = false;
        else
        {
            // Pad buttons are reset only when moving from the keyboard or to a different pad
            // index; the keyboard keys in cc.Keys are never touched here.
            if (!cc.UseJoystick || cc.JoystickIndex != pads[next - 1].index)
                cc.ResetPadButtons();
            cc.UseJoystick = true;
            cc.JoystickIndex = pads[next - 1].index;
        }
        // Moving from keyboard to joystick shrinks RowCount from 7 to 3, so Row must be clamped
        // again.
        Row = Math.Min(Row, RowCount - 1);
        SaveController();
    }

    void SaveController()
    {
        // The file write is skipped when cc.Path is empty, but OnControllerChanged still fires so
        // the caller can apply the new bindings.
        if (cc.Path.Length > 0) cc.Save();
        OnControllerChanged?.Invoke();
    }

    void StepCapture(In i)
    {
        // Cancelling leaves the binding unchanged and Closed untouched, so Tab or Esc here never
        // closes the overlay.
        if (i.Close) { Capturing = false; return; } // Esc cancela la captura
        int idx = KeyIndexOfRow(Row);
        if (cc.UseJoystick)
        {
            // Returns on every frame until no button is held; the first frame with everything
            // released only clears the flag.
            if (waitRelease) { if (!i.PadAnyDown) waitRelease = false; return; }
            var pb = i.Pad;
            // sin boton o cruz direccional: rechazados
            if (pb == GamepadButton.Unknown || pb <= GamepadButton.LeftFaceLeft) return;
            if (idx == 4)
            {
                // Binding fire to jump's current button moves the old fire button into jump, so
                // both slots never share a button.
                if (pb == cc.PadJump) cc.PadJump = cc.PadFire; // cambio de slot
                cc.PadFire = pb;
            }
            else
            {
                if (pb == cc.PadFire) cc.PadFire = cc.PadJump; // cambio de slot
                cc.PadJump = pb;
            }
            Capturing = false;
            SaveController();
            return;
        }
        var k = i.Key;
        // Null means no key arrived this frame. P is kept free for pause. Tab and Esc are
        // refused so they can still cancel.
        if (k is KeyboardKey.Null or KeyboardKey.P or KeyboardKey.Tab or KeyboardKey.Escape) return;
        // Example: Fire = X and Jump = LeftAlt; capturing jump and pressing X finds X at slot 4,
        // moves LeftAlt into slot 4 and puts X in slot 5.
        int other = Array.IndexOf(cc.Keys, k);
        if (other >= 0 && other != idx) cc.Keys[other] = cc.Keys[idx]; // swap
        cc.Keys[idx] = k;
        Capturing = false;
        SaveController();
    }

    /// <summary>
    /// Keyboard navigation accepts the arrows and keypad 8/2/4/6 with key repeat; Activate, Close
    /// and tab changes fire only on the press itself.
    /// </summary>
    public In Poll(double now)
    {
        var s = new In
        {
            Up = PressedOrRepeat(KeyboardKey.Up) || PressedOrRepeat(KeyboardKey.Kp8),
            Down = PressedOrRepeat(KeyboardKey.Down) || PressedOrRepeat(KeyboardKey.Kp2),
            Left = PressedOrRepeat(KeyboardKey.Left) || PressedOrRepeat(KeyboardKey.Kp4),
            Right = PressedOrRepeat(KeyboardKey.Right) || PressedOrRepeat(KeyboardKey.Kp6),
            Activate = Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.Space) || Raylib.IsKeyPressed(KeyboardKey.KpEnter),
            Close = Raylib.IsKeyPressed(KeyboardKey.Tab) || Raylib.IsKeyPressed(KeyboardKey.Escape),
            TabPrev = Raylib.IsKeyPressed(KeyboardKey.PageUp),
            TabNext = Raylib.IsKeyPressed(KeyboardKey.PageDown),
        };
        int k;
        while ((k = Raylib.GetKeyPressed()) != 0) if (s.Key == KeyboardKey.Null) s.Key = (KeyboardKey)k;
        // Gamepad input is merged into the keyboard flags with |=, so either device can drive the
        // overlay in the same frame.
        if (cc.JoystickActive)
        {
            int gp = cc.JoystickIndex;
            float ax = Raylib.GetGamepadAxisMovement(gp, GamepadAxis.LeftX);
            float ay = Raylib.GetGamepadAxisMovement(gp, GamepadAxis.LeftY);
            // A stick deflection past 0.5 or a held d-pad direction counts as held for the Rep
            // timer.
            s.Up |= rUp.Fire(ay < -0.5f || Raylib.IsGamepadButtonDown(gp, GamepadButton.LeftFaceUp), now);
            s.Down |= rDown.Fire(ay > 0.5f || Raylib.IsGamepadButtonDown(gp, GamepadButton.LeftFaceDown), now);
            s.Left |= rLeft.Fire(ax < -0.5f || Raylib.IsGamepadButtonDown(gp, GamepadButton.LeftFaceLeft), now);
            s.Right |= rRight.Fire(ax > 0.5f || Raylib.IsGamepadButtonDown(gp, GamepadButton.LeftFaceRight), now);
            // Activate uses the player's bound fire and jump buttons instead of fixed face
            // buttons.
            s.Activate |= Raylib.IsGamepadButtonPressed(gp, cc.PadFire) || Raylib.IsGamepadButtonPressed(gp, cc.PadJump);
            s.Close |= Raylib.IsGamepadButtonPressed(gp, GamepadButton.MiddleRight);
            s.TabPrev |= Raylib.IsGamepadButtonPressed(gp, GamepadButton.LeftTrigger1);
            s.TabNext |= Raylib.IsGamepadButtonPressed(gp, GamepadButton.RightTrigger1);
            // StepCapture reads Pad only during joystick capture, after waitRelease has cleared.
            s.Pad = (GamepadButton)Raylib.GetGamepadButtonPressed();
            // PadAnyDown is what lets joystick capture wait until the activating button is
            // released.
            s.PadAnyDown = JoyRedefiner.AnyButtonDown(gp);
        }
        return s;
    }

    // Fuente del sistema que no viaja con el binario; tamanos a demanda.
    static void FindFont()
    {
        // The search runs once per process; if no listed file exists in the system fonts folder,
        // FontPath stays null and all text uses the bitmap font.
        if (_fontSearched) return;
        _fontSearched = true;
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (string f in FontFiles)
        {
            string p = Path.Combine(fonts, f);
            if (File.Exists(p)) { FontPath = p; break; }
        }
    }

    static bool TryFont(int px, out Font font)
    {
        font = default;
        FindFont();
        if (FontPath == null) return false;                 // sin fuente: bitmap
        // One load per pixel size; later calls at the same size reuse the cached font.
        if (Fonts.TryGetValue(px, out font)) return true;
        // 32..255: ANSI cubre acentos y eñe
        var cps = new int[224];
        // Loads codepoints 32 to 255 in order, so characters outside that range have no glyph.
        for (int i = 0; i < cps.Length; i++) cps[i] = 32 + i;
        var fo = Raylib.LoadFontEx(FontPath, px, cps, cps.Length);
        if (fo.Texture.Id == 0 || fo.GlyphCount == 0) { FontPath = null; return false; } // fuente ilegible: bitmap el resto de la sesion
        Raylib.SetTextureFilter(fo.Texture, TextureFilter.Bilinear);
        Fonts[px] = fo;
        font = fo;
        return true;
    }

    public static void UnloadFonts()
    {
        // FontPath stays set after this, so a later Draw loads the sizes again on demand.
        foreach (var f in Fonts.Values) Raylib.UnloadFont(f);
        Fonts.Clear();
    }

    static readonly Regex Acronyms = new Regex(@"\b(fps|fsr|xbr)\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Keyed only by pixel size and not cleared by UnloadFonts.
    /// </summary>
    static readonly Dictionary<int, (float offY, float height)> CapCache = new();
    // Con TTF: siglas (fps/fsr/xbr) en mayusculas y primera letra en mayuscula.
    static string Pretty(string s)
    {
        // Example: "max fps" becomes "Max FPS"; an acronym at the start is already upper-case when
        // the first letter is capitalised.
        s = Acronyms.Replace(s, m => m.Value.ToUpperInvariant());
        for (int i = 0; i < s.Length; i++)
            if (char.IsLetter(s[i]))
                return s[..i] + char.ToUpperInvariant(s[i]) + s[(i + 1)..];
        return s;
    }

    /// <summary>
    /// Example: TS = 9 at scale 3 asks for a 27 px font.
    /// </summary>
    bool Ttf(float size, out Font font)
        => TryFont((int)Math.Round(size * _scale), out font);

    /// <summary>
    /// Returns the width in render pixels: the TTF width is measured at screen size on the Pretty
    /// form that will be drawn, then divided by _sx.
    /// </summary>
    float W(string t, float size = TS)
    {
        if (Ttf(size, out Font fo))
            return Raylib.MeasureTextEx(fo, Pretty(t),
                (float)Math.Round(size * _scale), Spc * _scale).X / _sx;
        return MenuFont.Width(t, size >= TitleSize ? 2 : 1);
    }

    string Fit(string t, float maxW)
    {
        if (W(t) <= maxW) return t;
        while (t.Length > 1 && W(t + "...") > maxW) t = t[..^1];
        return t + "...";
    }

    // Desplazamiento y alto de la 'H' por tamano, cacheados.
    static (float offY, float height) Cap(int px, Font fo)
    {
        if (CapCache.TryGetValue(px, out var c)) return c;
        var g = Raylib.GetGlyphInfo(fo, 'H');
        // Falls back to 0.7 of the pixel size when the 'H' glyph has no image height.
        c = (g.OffsetY, g.Image.Height > 0 ? g.Image.Height : px * 0.7f);
        CapCache[px] = c;
        return c;
    }

    /// <summary>
    /// Half the line height in render pixels; Txt adds it to the top y, so queued entries carry the
    /// line's vertical centre.
    /// </summary>
    static float HalfH(float size) => size >= TitleSize ? 7f : 4f;

    // Con TTF encola el texto para DrawText; sin ella lo pinta con la
    // fuente bitmap.
    void Txt(MenuFont f, float x, float y, string t, Color c, float size = TS)
    {
        // Colour and Pretty casing are fixed at queue time, so the entrance fade of this frame is
        // already in the queued colour.
        if (Ttf(size, out _)) _textQueue.Add((x, y + HalfH(size), Pretty(t), A(c), size));
        else f.PrintPx((int)x, (int)y, t, 0, A(c), size >= TitleSize ? 2 : 1);
    }

    // Dibuja los textos TTF encolados en pantalla, dentro de dst.
    public void DrawText(Rectangle dst, (int x, int y, int w, int h) c)
    {
        foreach (var (x, y, t, c2, size) in _textQueue)
        {
            int px = (int)Math.Round(size * _scale);
            // An entry whose font cannot be loaded is skipped, not drawn with the bitmap font.
            if (!TryFont(px, out Font fo)) continue;
            var cap = Cap(px, fo);
            // centra verticalmente la mayuscula sobre y
            float by = dst.Y + (y - c.y) * _sy - (cap.offY + cap.height / 2f);
            Raylib.DrawTextEx(fo, t, new Vector2(dst.X + (x - c.x) * _sx, by), px, Spc * _scale, c2);
        }
        _textQueue.Clear();
    }

    /// <summary>
    /// Scales only alpha; at full fade the colour is returned unchanged.
    /// </summary>
    Color A(Color c) => _fade >= 1f ? c : new Color((int)c.R, (int)c.G, (int)c.B, (int)(c.A * _fade));
    /// <summary>
    /// Linear blend per channel: t = 0 gives a and t = 1 gives b.
    /// </summary>
    static Color Mix(Color a, Color b, float t) => new((int)(a.R + (b.R - a.R) * t),
        (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t), (int)(a.A + (b.A - a.A) * t));

    /// <summary>
    /// Raylib's roundness is a fraction of the shorter side, so 2*rad/min(w,h) converts a pixel
    /// radius, capped at 1; example w = 22, h = 9, rad = 4 gives 8/9.
    /// </summary>
    void RR(int x, int y, int w, int h, int rad, Color c)
        => Raylib.DrawRectangleRounded(new Rectangle(x, y, w, h),
            Math.Min(1f, 2f * rad / Math.Min(w, h)), 8, A(c));
    void RRLine(int x, int y, int w, int h, int rad, Color c)
        => Raylib.DrawRectangleRoundedLinesEx(new Rectangle(x, y, w, h),
            Math.Min(1f, 2f * rad / Math.Min(w, h)), 8, 1, A(c));
    void Rect(int x, int y, int w, int h, Color c) => Raylib.DrawRectangle(x, y, w, h, A(c));
    void Dot(int x, int y, float r, Color c) => Raylib.DrawCircle(x, y, r, A(c));

    /// <summary>
    /// Four columns of height 7, 5, 3 and 1 centred on cy form a small triangle pointing right or
    /// left.
    /// </summary>
    void Chev(int x, int cy, bool right, Color c)
    {
        for (int i = 0; i < 4; i++) Rect(right ? x + i : x + 3 - i, cy - 3 + i, 1, 7 - 2 * i, c);
    }

    // Mascara 7x7 con reflejo horizontal/vertical y transpuesta opcionales.
    void Glyph(string[] bm, int x, int y, Color col, bool fx = false, bool fy = false, bool tr = false)
    {
        for (int j = 0; j < 7; j++) for (int i = 0; i < 7; i++)
        {
            int cx = fx ? 6 - i : i, cy = fy ? 6 - j : j;
            char p = bm[tr ? cx : cy][tr ? cy : cx];
            if (p == '#') Rect(x + i, y + j, 1, 1, col);
            else if (p == 'k') Rect(x + i, y + j, 1, 1, Color.Black);
            else if (p == 'w') Rect(x + i, y + j, 1, 1, TextOn);
        }
    }

    // (mascara, tono, reflejo h, reflejo v, transpuesta)
    static (string[] bm, Color col, bool fx, bool fy, bool tr) Ic(string[] b, Color c, bool fx = false, bool fy = false, bool tr = false)
        => (b, c, fx, fy, tr);

    static readonly string[] BmSpot = { "..###..", ".#####.", "#kk#kk#", "#######", "#######", ".#www#.", "..###.." };
    static readonly string[] BmHome = { "...#...", "..###..", ".#####.", "#######", ".##.##.", ".##.##.", ".##.##." };
    static readonly string[] BmPower = { "...#...", ".#.#.#.", "#..#..#", "#.....#", "#.....#", ".#...#.", "..###.." };
    static readonly string[] BmFull = { "##...##", "#.....#", ".......", ".......", ".......", "#.....#", "##...##" };
    static readonly string[] BmBars = { ".......", "......#", "....#.#", "..#.#.#", "..#.#.#", "#.#.#.#", "#######" };
    static readonly string[] BmClock = { ".#####.", "#..#..#", "#..#..#", "#..####", "#.....#", "#.....#", ".#####." };
    static readonly string[] BmBorder = { "#######", "#.....#", "#.###.#", "#.#.#.#", "#.###.#", "#.....#", "#######" };
    static readonly string[] BmSpark = { "...#...", "...#...", "..###..", "#######", "..###..", "...#...", "...#..." };
    static readonly string[] BmSpeaker = { "...#..#", "..##.#.", "###.#.#", "###.#.#", "###.#.#", "..##.#.", "...#..#" };
    static readonly string[] BmPad = { ".......", ".#####.", "##.#.##", "#.###.#", "##.#.##", ".#####.", "......." };
    static readonly string[] BmArrow = { "...#...", "..##...", ".######", "#######", ".######", "..##...", "...#..." };
    static readonly string[] BmFire = { "..###..", ".#####.", "#######", "#######", "#######", ".#####.", "..###.." };
    static readonly string[] BmJump = { "...#...", "..###..", ".#####.", "...#...", "...#...", ".......", "#######" };
    static readonly string[] BmMonitor = { "#######", "#.....#", "#.....#", "#.....#", "#######", "..###..", ".#####." };

    // Badge por fila (orden de RowLabel).
    (string[] bm, Color col, bool fx, bool fy, bool tr) RowIcon(int r) => TabIndex switch
    {
        TabGraphics => r switch
        {
            0 => Ic(BmFull, Amber),
            1 => Ic(BmBars, Green),
            2 => Ic(BmClock, Cyan),
            3 => Ic(BmBorder, Amber),
            _ => Ic(BmSpark, Violet),
        },
        TabSound => Ic(BmSpeaker, Cyan),
        TabGame => r switch
        {
            0 => Ic(BmSpot, AccentHi),
            1 => Ic(BmHome, Cyan),
            _ => Ic(BmPower, AccentHi),
        },
        _ => r == 0 ? Ic(BmPad, Cyan) : KeyIndexOfRow(r) switch
        {
            0 => Ic(BmArrow, Violet),
            1 => Ic(BmArrow, Violet, fx: true),
            2 => Ic(BmArrow, Violet, tr: true),
            3 => Ic(BmArrow, Violet, fy: true, tr: true),
            4 => Ic(BmFire, AccentHi),
            _ => Ic(BmJump, Green),
        },
    };

    // Posicion animada (0..1) de la manija de cada switch: el valor cambia
    // al instante y la manija lo sigue en 0.12 s.
    float SwPos(int id, bool on)
    {
        float target = on ? 1f : 0f;
        if (!_sw.TryGetValue(id, out float p)) p = target;
        // Moves at most _dt/0.12 toward the target each frame, e.g. 0.016 s gives a step of about
        // 0.13. An id seen for the first time starts at its target, so nothing slides on the first
        // draw.
        p += Math.Sign(target - p) * Math.Min(Math.Abs(target - p), _dt / 0.12f);
        _sw[id] = p;
        return p;
    }

    // Switch (gris -> verde) + label on/off a la izquierda; re = borde derecho.
    void Switch(MenuFont f, int id, int re, int cy, bool on, bool sel)
    {
        float p = SwPos(id, on);
        int x = re - 22;
        // The knob centre moves from x + 5 at off to x + 17 at on, and the track colour blends
        // with the same p.
        int kx = x + 5 + (int)Math.Round(p * 12f);
        if (sel) RRLine(x - 1, cy - 5, 24, 11, 5, new Color(255, 255, 255, 80));
        RR(x, cy - 4, 22, 9, 4, Mix(SwOff, Green, p));
        Dot(kx, cy + 1, 3.5f, new Color(0, 0, 0, 70));
        Dot(kx, cy, 3.5f, Mix(TextOff, TextOn, p));
        string lbl = on ? "on" : "off";
        Txt(f, x - 5 - W(lbl), cy - 4, lbl, on ? Green : (sel ? TextOff : TextDim));
    }

    // Capsula de valor alineada a la derecha en re, con chevrones que pulsan
    // si esta seleccionada; devuelve su borde izquierdo.
    int Capsule(MenuFont f, int re, int cy, string v, float maxW, bool sel, double now)
    {
        // Text gets at most maxW - 22 (never below 10), leaving room for the chevrons; the capsule
        // is at least 36 wide.
        v = Fit(v, Math.Max(10, maxW - 22));
        float tw = W(v);
        int w = Math.Max((int)Math.Ceiling(tw) + 22, 36);
        int lx = re - w;
        // While selected, the chevrons move out by one pixel whenever sin(now*6) is positive, so
        // they pulse about once per second.
        int dA = sel && Math.Sin(now * 6) > 0 ? 1 : 0;
        RR(lx, cy - 4, w, 9, 4, CapBg);
        RRLine(lx, cy - 4, w, 9, 4, sel ? Accent : PanelLine);
        Color ch = sel ? TextOn : TextDim;
        Chev(lx + 4 - dA, cy, false, ch);
        Chev(lx + w - 8 + dA, cy, true, ch);
        if (v.Length > 0) Txt(f, lx + (w - tw) / 2, cy - 4, v, sel ? TextOn : TextOff);
        return lx;
    }

    // Tarjeta de fila: seleccionada con borde pulsante y degradado rojo;
    // sin seleccion azul, o rojo oscuro si es peligrosa.
    void Card(int x, int y, int w, int h, bool sel, bool danger, bool cap, float pulse)
    {
        // Selection wins over danger, so the danger colours show only on unselected rows; cap
        // switches the selected fill to a brighter red during capture.
        if (sel)
        {
            RRLine(x - 1, y - 1, w + 2, h + 2, 5, new Color(214, 32, 48, (int)(55 + 70 * pulse)));
            RR(x, y, w, h, 4, cap ? new Color(150, 24, 44, 255) : CardSel);
            Raylib.DrawRectangleGradientH(x + 4, y + 1, w * 2 / 3, h - 2,
                A(new Color(214, 32, 48, 120)), A(new Color(214, 32, 48, 0)));
            Rect(x + 5, y + 1, w - 10, 1, new Color(255, 255, 255, 50));
            RRLine(x, y, w, h, 4, AccentHi);
            RR(x, y + 2, 3, h - 4, 1, AccentHi);
        }
        else
        {
            RR(x, y, w, h, 4, danger ? CardDanger : CardBg);
            RRLine(x, y, w, h, 4, danger ? CardDangerLine : CardLine);
        }
    }

    // Icono de fila sobre un pill de su tono; aclarado si la fila esta seleccionada.
    void Badge(int x, int cy, (string[] bm, Color col, bool fx, bool fy, bool tr) ic, bool sel)
    {
        // The badge tone is lightened toward white when selected, and its pill alpha goes from 55
        // to 90.
        Color bc = sel ? Mix(ic.col, TextOn, 0.35f) : ic.col;
        RR(x, cy - 4, 9, 9, 3, new Color(ic.col.R, ic.col.G, ic.col.B, sel ? 90 : 55));
        Glyph(ic.bm, x + 1, cy - 3, bc, ic.fx, ic.fy, ic.tr);
    }

    // Panel con sombra, cabecera roja, icono, titulo y etiqueta.
    void Frame(MenuFont f, int px, int py, int pw, int ph, string tag)
    {
        // Six translucent layers, growing outward and moved down 3 px, build a soft drop shadow.
        for (int e = 6; e >= 1; e--)
            RR(px - e, py - e + 3, pw + 2 * e, ph + 2 * e, 8 + e, new Color(0, 0, 0, 18));
        RR(px, py, pw, 16, 8, PanelTop);
        RR(px, py + ph - 16, pw, 16, 8, PanelBot);
        Raylib.DrawRectangleGradientV(px, py + 8, pw, ph - 16, A(PanelTop), A(PanelBot));
        Dot(px + pw - 52, py + 122, 42, new Color(214, 32, 48, 16));
        Dot(px + pw - 52, py + 122, 36, new Color(15, 26, 56, 30));
        RRLine(px, py, pw, ph, 8, PanelLine);
        Rect(px + 8, py + 1, pw - 16, 1, new Color(255, 255, 255, 40));

        RR(px + 4, py + 4, pw - 8, 24, 6, Accent);
        RR(px + pw - 24, py + 4, 20, 24, 6, DarkRed);
        Raylib.DrawRectangleGradientH(px + 10, py + 4, pw - 20, 24, A(Accent), A(DarkRed));
        Rect(px + 10, py + 5, pw - 20, 1, new Color(255, 255, 255, 46));
        Dot(px + 150, py + 21, 3, new Color(255, 255, 255, 22));
        Dot(px + 163, py + 12, 2, new Color(255, 255, 255, 26));
        Dot(px + 178, py + 22, 2, new Color(255, 255, 255, 18));
        Dot(px + 191, py + 10, 3, new Color(255, 255, 255, 20));
        Dot(px + 205, py + 19, 1, new Color(255, 255, 255, 30));
        Raylib.DrawRectangleGradientH(px + 4, py + 29, pw - 8, 2, A(Green), A(new Color(40, 190, 95, 0)));

        // icono: cabeza de cool spot
        int ix = px + 19, iy = py + 16;
        Dot(ix + 1, iy + 2, 11, new Color(0, 0, 0, 90));
        Dot(ix, iy, 11, TextOn);
        Dot(ix, iy, 10, Accent);
        Dot(ix - 2, iy - 3, 6, new Color(244, 72, 84, 110));
        RR(ix - 9, iy - 4, 8, 5, 2, Color.Black);
        RR(ix + 1, iy - 4, 8, 5, 2, Color.Black);
        Rect(ix - 1, iy - 4, 2, 1, Color.Black);
        Rect(ix - 7, iy - 3, 2, 1, TextOn);
        Rect(ix + 3, iy - 3, 2, 1, TextOn);
        Rect(ix - 4, iy + 4, 8, 1, TextOn);
        Rect(ix - 5, iy + 3, 1, 1, TextOn);
        Rect(ix + 4, iy + 3, 1, 1, TextOn);

        // With TTF the title and tag are drawn in upper case; the bitmap font gets the lowercase
        // text unchanged.
        Txt(f, px + 36, py + 9, Ttf(TitleSize, out _) ? "COOL SPOT" : "cool spot", TextOn, TitleSize);
        string tagShow = Ttf(TS, out _) ? tag.ToUpperInvariant() : tag;
        // The tag pill width is the measured text plus 6 px padding on each side, right-aligned 12
        // px inside the panel.
        int bw = (int)Math.Ceiling(W(tagShow)) + 12;
        RR(px + pw - 12 - bw, py + 10, bw, 11, 5, Green);
        Txt(f, px + pw - 12 - bw + 6, py + 11, tagShow, TextDark);
    }

    // Chips de teclas del pie desde la izquierda; pad=true con tinte de
    // mando. Un hint que no entra completo se descarta.
    void Hints(MenuFont f, int x, int y, int maxX, bool pad,
        params (string k, string label)[] items)
    {
        // Chips are laid out left to right with 9 px gaps, and a chip with an empty label is drawn
        // as a plain red key.
        bool ttf = Ttf(TS, out _);
        foreach (var (k, lbl) in items)
        {
            string ks = ttf ? k.ToUpperInvariant() : k;
            int kw = (int)Math.Ceiling(W(ks)) + 8;
            int lw = lbl.Length > 0 ? (int)Math.Ceiling(W(lbl)) : 0;
            int total = kw + (lw > 0 ? 5 + lw : 0);
            int rad = pad ? 4 : 3;
            // Returning at the first chip that does not fit also drops every chip after it.
            if (x + total > maxX) return;
            if (lbl.Length == 0) RR(x, y - 1, kw, 9, 4, Accent); // sin label: chip rojo
            else
            {
                RR(x, y, kw, 9, rad, KeyShadow);
                RR(x, y - 1, kw, 9, rad, pad ? GreenDark : KeyCap);
                RRLine(x, y - 1, kw, 9, rad, pad ? Green : PanelLine);
            }
            Txt(f, x + 4, y - 1, ks, TextOn);
            if (lw > 0) Txt(f, x + kw + 5, y - 1, lbl, TextDim);
            x += total + 9;
        }
    }

    void Footer(MenuFont f, int px, int py, int pw, int ph, bool filters)
    {
        RR(px + 4, py + ph - 27, pw - 8, 23, 6, new Color(0, 0, 0, 70));
        int x = px + 12, maxX = px + pw - 10;
        int l1 = py + ph - 23, l2 = py + ph - 12;
        bool joy = cc.JoystickActive;
        string kf = cc.UseJoystick ? "press a button" : "press a key";
        if (filters)
        {
            Hints(f, x, l1, maxX, false, ("up/down", "move"), ("left/right", "change"));
            Hints(f, x, l2, maxX, false, ("esc", "back"));
            Txt(f, maxX - W("one filter per group"), l2 - 1, "one filter per group", TextDim);
            return;
        }
        if (Capturing) Hints(f, x, l1, maxX, false, (kf, ""));
        else if (Row < 0) Hints(f, x, l1, maxX, false, ("left/right", "tabs"), ("down", "options"));
        else if (IsBindingRow) Hints(f, x, l1, maxX, false, ("up/down", "move"), ("enter", "change key"));
        else if (IsActionRow) Hints(f, x, l1, maxX, false, ("up/down", "move"), ("enter", "select"));
        else Hints(f, x, l1, maxX, false, ("up/down", "move"), ("left/right", "change"));
        if (Capturing) Hints(f, x, l2, maxX, false, ("esc", "cancel"));
        else if (joy) Hints(f, x, l2, maxX, true, ("lb/rb", "tabs"), ("start", "close"));
        else Hints(f, x, l2, maxX, false, ("pgup/pgdn", "tabs"), ("tab/esc", "close"));
    }

    /// <summary>
    /// c is the render-space rectangle to cover and scale and scaleY map it to the screen.
    /// Everything is laid out from a fixed 296x192 panel centred in c, and queued TTF text is drawn
    /// later by DrawText.
    /// </summary>
    public void Draw(MenuFont f, (int x, int y, int w, int h) c, double now, float scale = 3f, float scaleY = 0)
    {
        _sx = scale;
        _sy = scaleY > 0 ? scaleY : scale; // 0 = misma escala que x
        _scale = Math.Min(_sx, _sy);
        _textQueue.Clear();
        // The entrance animation restarts on the first Draw and whenever InFilters changes.
        if (_t0 < 0 || InFilters != _lastFilters) { _t0 = now; _lastNow = now; _lastFilters = InFilters; }
        _dt = (float)Math.Clamp(now - _lastNow, 0, 0.1);
        _lastNow = now;
        float t = NoAnim ? 1f : (float)Math.Clamp((now - _t0) / EnterSecs, 0, 1); // animacion de entrada
        // Ease-out cubic: t = 0.5 gives e = 0.875 and _dy = round(0.125 * 12) = 2.
        float e = 1 - (1 - t) * (1 - t) * (1 - t);
        _fade = e;
        _dy = (int)Math.Round((1 - e) * 12);
        float pulse = 0.5f + 0.5f * (float)Math.Sin(now * 5);

        // The panel is centred in c and pushed down by _dy during the entrance.
        int px = c.x + (c.w - 296) / 2, py = c.y + (c.h - 192) / 2 + _dy;
        Raylib.DrawRectangleGradientV(c.x, c.y, c.w, c.h, A(ScrimTop), A(ScrimBot));
        Frame(f, px, py, 296, 192, InFilters ? "filters" : "options");

        if (InFilters) { DrawFilters(f, px, py, 296, 192, now, pulse); return; }

        // 4 pestanas de ancho fijo centradas sobre el panel.
        int tx = px + 8, tw = 280, X1 = tx + tw - 5;
        // With tw = 280, tileW = (280 - 9) / 4 = 67; four tiles with three 3 px gaps take 277, so
        // pad centres them 1 px in from tx.
        int tileW = (tw - 9) / 4;
        int pad = tx + (tw - (4 * tileW + 9)) / 2;
        var tileIcons = new[] { BmSpot, BmMonitor, BmSpeaker, BmPad };
        for (int ti = 0; ti < TabNames.Length; ti++)
        {
            int cx = pad + ti * (tileW + 3), cy = py + 33;
            bool sel = ti == TabIndex, onRow = sel && Row < 0;
            // The pulsing double outline appears only while the focus is on the tab strip; a
            // selected tab with focus in the rows gets the dimmer fill.
            if (onRow)
            {
                RRLine(cx - 1, cy - 1, tileW + 2, 17, 5, new Color(214, 32, 48, (int)(70 + 90 * pulse)));
                RRLine(cx - 2, cy - 2, tileW + 4, 19, 6, new Color(214, 32, 48, (int)(25 + 35 * pulse)));
            }
            if (sel)
            {
                RR(cx, cy, tileW, 15, 4, onRow ? Accent : CardSel);
                if (onRow) RR(cx + 1, cy + 1, tileW - 2, 6, 3, new Color(255, 255, 255, 36));
                RRLine(cx, cy, tileW, 15, 4, onRow ? AccentHi : Accent);
                RR(cx + tileW / 2 - 10, cy + 15 - 3, 20, 2, 1, Green); // subrayado activo
            }
            else { RR(cx, cy, tileW, 15, 4, CardBg); RRLine(cx, cy, tileW, 15, 4, CardLine); }
            // Icon (7 px plus gap, 12 in all) and label are centred together inside the tile.
            float gw = 12 + W(TabNames[ti]);
            float lx = cx + (tileW - gw) / 2; // icono + texto centrados
            Glyph(tileIcons[ti], (int)Math.Round(lx), cy + 3, sel ? TextOn : TextDim);
            Txt(f, lx + 12, cy + 2, TabNames[ti], sel ? TextOn : TextOff);
        }

        int rows = RowCount;
        for (int r = 0; r < rows; r++)
        {
            // Rows are 15 px apart starting 51 px below the panel top; iy is the row's vertical
            // centre, which the widgets align to.
            int ry = py + 51 + r * 15, iy = ry + 6;
            bool sel = r == Row;
            // action marks the game action rows. danger marks exit game, which gets danger styling
            // when not selected.
            bool action = TabIndex == TabGame && r >= 1;
            bool keys = TabIndex == TabController && r >= 1;
            bool filtersRow = TabIndex == TabGraphics && r == GraphicsFiltersRow;
            bool toggle = TabIndex == TabGraphics && (r == 1 || r == 3);
            bool danger = TabIndex == TabGame && r == 2;
            bool vol = TabIndex == TabSound;
            Card(tx, ry, tw, 13, sel, danger, Capturing && sel, pulse);
            Badge(tx + 3, iy, RowIcon(r), sel);
            string lbl = RowLabel(r);
            string val = Show(RowValue(r));
            int lx = tx + 16;
            Txt(f, lx, iy - 4, lbl, sel ? TextOn : TextOff);
            // Space left for the value between the label's end and the right edge X1, with a 10 px
            // gap.
            float maxW = X1 - (lx + W(lbl)) - 10;
            // Ids 101 and 103 for the graphics toggles stay apart from the submenu's 1000+ ids.
            if (toggle) Switch(f, TabIndex * 100 + r, X1, iy, val == "on", sel);
            else if (action)
            {
                Dot(X1 - 5, iy, 5, danger ? (sel ? AccentHi : Accent) : (sel ? new Color(60, 130, 190, 255) : new Color(36, 84, 130, 255)));
                Chev(X1 - 7, iy, true, TextOn);
            }
            else if (filtersRow)
            {
                int boxX = X1 - 32;
                RR(boxX, iy - 4, 32, 9, 4, CapBg);
                RRLine(boxX, iy - 4, 32, 9, 4, sel ? Accent : PanelLine);
                for (int i = 0; i < 3; i++) Rect(boxX + 6 + i * 4, iy, 2, 2, sel ? TextOn : TextDim);
                Chev(boxX + 22, iy, true, sel ? TextOn : TextDim);
            }
            else if (keys)
            {
                // The key cap is sized to the fitted text plus 10 px; during capture its fill
                // pulses and the text alternates colour every 0.25 s.
                val = Fit(val, maxW - 10);
                int kw = (int)Math.Ceiling(W(val)) + 10;
                int kx = X1 - kw;
                bool capturing = Capturing && sel;
                Color bg = capturing ? Mix(Accent, AccentHi, pulse) : (sel ? new Color(46, 64, 118, 255) : KeyCap);
                RR(kx, iy - 4, kw, 10, 3, KeyShadow);
                RR(kx, iy - 5, kw, 9, 3, bg);
                RRLine(kx, iy - 5, kw, 9, 3, capturing ? TextOn : (sel ? AccentHi : PanelLine));
                Txt(f, kx + 5, iy - 5, val, capturing && (int)(now * 4) % 2 == 0 ? TextOff : TextOn);
            }
            else if (vol)
            {
                int lx2 = Capsule(f, X1, iy, val, maxW, sel, now);
                // The 20-segment meter, 79 px wide at 4 px pitch, sits 7 px to the left of the
                // capsule.
                int listX = lx2 - 7 - 79;
                // Example: volume 85 gives 85 / 5 = 17 lit segments; the last lit one is lightened
                // when the row is selected.
                int segs = (int)Math.Round(gc.SoundVolume / (double)VolumeStep);
                for (int i = 0; i < 20; i++)
                {
                    // Integer math makes the bars grow from 3 px at i = 0 to 8 px at i = 19.
                    int seg = 3 + i * 5 / 19;
                    Color sc = i < segs ? Mix(Green, LimeEnd, i / 19f) : SegOff;
                    if (sel && i == segs - 1) sc = Mix(sc, TextOn, 0.35f);
                    Rect(listX + i * 4, iy + 5 - seg, 3, seg, sc);
                }
            }
            else Capsule(f, X1, iy, val, maxW, sel, now);
        }

        int foot = py + 51 + rows * 15 + 1;
        // The game tab note wins; on the controller tab the joystick note beats the "no joystick
        // detected" note.
        string? hint = TabIndex == TabGame ? "applies to a new game"
            : (TabIndex == TabController && cc.UseJoystick ? "d-pad / stick: left, right"
            : (TabIndex == TabController && Pads().Count == 0 ? "no joystick detected" : null));
        if (hint != null)
        {
            Dot(tx + 7, foot + 4, 2, Cyan);
            Txt(f, tx + 14, foot, hint, TextDim);
        }
        Footer(f, px, py, 296, 192, false);
    }

    /// <summary>
    /// Lays the seven filters out in their three groups; each group header takes 10 px and each
    /// filter 14 px, so 3*10 + 7*14 = 128 px from py + 33 ends at py + 161, just above the footer
    /// box at py + 165.
    /// </summary>
    void DrawFilters(MenuFont f, int px, int py, int pw, int ph, double now, float pulse)
    {
        int tx = px + 8, tw = pw - 16, X1 = tx + tw - 5;
        int d = py + 33;
        bool ttf = Ttf(TS, out _);
        for (int r = 0; r < FilterNames.Length; r++)
        {
            // A header is drawn before the first filter and wherever FilterGroupOf changes between
            // neighbours, so filters of one group must stay next to each other.
            if (r == 0 || FilterGroupOf(r) != FilterGroupOf(r - 1))
            {
                string g = FilterGroups[FilterGroupOf(r)];
                if (ttf) g = g.ToUpperInvariant();
                int gw = (int)Math.Ceiling(W(g));
                int sx = px + 21 + gw + 6;
                Dot(px + 15, d + 5, 2, Green);
                Txt(f, px + 21, d + 1, g, Green);
                Raylib.DrawRectangleGradientH(sx, d + 5, pw - 12 - (sx - px), 1,
                    A(new Color(40, 190, 95, 150)), A(new Color(40, 190, 95, 0)));
                d += 10;
            }
            int y = d, iy = y + 6;
            bool sel = r == FRow, on = FilterOn(r);
            Card(tx, y, tw, 12, sel, false, false, pulse);
            if (on) Dot(tx + 9, iy, 5, new Color(40, 190, 95, 45));
            Dot(tx + 9, iy, 3, on ? Green : SwOff);
            Txt(f, tx + 18, iy - 4, FilterNames[r], sel ? TextOn : TextOff);
            Switch(f, 1000 + r, X1, iy, on, sel);
            d += 14;
        }
        Footer(f, px, py, pw, ph, true);
    }

    // Self test sin dibujo: escribe los .cfg en dir, OK/FAIL por linea y
    // OVERLAY PASS/FAIL al final; devuelve el numero de fallos.
    public static int SelfTest(string dir)
    {
        // Checks run in sequence on one shared overlay, so each expectation depends on the state
        // left by the steps before it.
        int fails = 0; void Ok(string n, bool ok) { Console.WriteLine((ok ? "OK   " : "FAIL ") + n); if (!ok) fails++; }
        Directory.CreateDirectory(dir);
        string cfgPath = Path.Combine(dir, "Config_overlay.cfg"), ctlPath = Path.Combine(dir, "Controller_overlay.cfg");
        // Both files are deleted first, so every run starts from the config defaults plus the
        // three keys written below.
        File.Delete(cfgPath); File.Delete(ctlPath);
        // 45 is not one of the presets, which exercises the jump to the next preset. StartLevel is
        // written only to check that keys the overlay does not own survive its saves. Fullscreen
        // starts at NO (the default is ORIGINAL) so the cycle below begins there.
        File.WriteAllText(cfgPath, "MaxFps=45" + Environment.NewLine + "StartLevel=3" + Environment.NewLine + "Fullscreen=NO" + Environment.NewLine);
        var gc = GameConfig.LoadOrCreate(cfgPath);
        var cc = ControllerConfig.LoadOrCreate(ctlPath);
        FullscreenMode? fs = null; int ctl = 0, snd = 0;
        // Pad indices 0, 2 and 3 are not contiguous, so the checks prove that JoystickIndex stores
        // the raylib index and not the list position.
        var ov = new OptionsOverlay(gc, cc)
        {
            Pads = () => new() { (0, PadType.Sony, "Sony Joy #1"), (2, PadType.Microsoft, "Microsoft Joy #3"), (3, PadType.Compatible, "Compatible Joy #4") },
            OnFullscreen = m => fs = m, OnControllerChanged = () => ctl++, OnSound = _ => snd++
        };
        Ok("inicio: foco en pestanas, Game", ov.TabIndex == TabGame && ov.Row == -1);
        ov.Step(RightIn());                        // derecha en el foco de pestanas: Graphics
        Ok("derecha: Graphics", ov.TabIndex == TabGraphics);
        ov.Step(RightIn()); ov.Step(RightIn()); ov.Step(RightIn());
        Ok("derecha x3 mas: vuelve a Game (circular)", ov.TabIndex == TabGame);
        ov.Step(LeftIn());                        // hacia tras: Controller
        Ok("izquierda desde Game: Controller", ov.TabIndex == TabController);
        ov.Step(new() { TabNext = true }); ov.Step(new() { TabNext = true });    // pgdn x2: Game, Graphics
        Ok("TabNext: Graphics", ov.TabIndex == TabGraphics);
        ov.Step(DownIn());                        // abajo: fila 0 fullscreen
        Ok("abajo: fila 0", ov.Row == 0);
        ov.Step(RightIn());
        Ok("Fullscreen NO -> ORIGINAL (aplicado y guardado)",
            gc.Fullscreen == FullscreenMode.Original && fs == FullscreenMode.Original && File.ReadAllText(cfgPath).Contains("Fullscreen=ORIGINAL"));
        ov.Step(RightIn());
        Ok("-> WIDESCREEN", gc.Fullscreen == FullscreenMode.Widescreen && fs == FullscreenMode.Widescreen && File.ReadAllText(cfgPath).Contains("Fullscreen=WIDESCREEN"));
        ov.Step(ActivateIn());                        // Enter cicla de vuelta a NO
        Ok("Enter cicla -> NO", gc.Fullscreen == FullscreenMode.No && File.ReadAllText(cfgPath).Contains("Fullscreen=NO"));
        ov.Step(DownIn()); ov.Step(ActivateIn());         // fila 1 show fps
        Ok("Show FPS alterna a T", gc.ShowFps && File.ReadAllText(cfgPath).Contains("ShowFps=T"));
        // max fps + remove borders + submenu filters
        int fpsApplied = 0; bool? rbApplied = null;
        ov.OnMaxFps = v => fpsApplied = v;
        ov.OnRemoveBorders = v => rbApplied = v;
        // Down from show fps reaches row 2; the value 45 from the file exercises the next-preset
        // search.
        ov.Step(DownIn()); ov.Step(RightIn());         // fila 2: 45 -> siguiente preset 60
        Ok("Max FPS 45 -> 60 (siguiente preset, aplicado y guardado)",
            gc.MaxFps == 60 && fpsApplied == 60 && File.ReadAllText(cfgPath).Contains("MaxFps=60") && ov.RowLabel(2) == "max fps" && ov.RowValue(2) == "60");
        ov.Step(LeftIn()); ov.Step(LeftIn());         // 60 -> 30 y se queda en el piso
        Ok("Max FPS 60 -> 30 y se detiene en el piso", gc.MaxFps == 30 && fpsApplied == 30);
        ov.Step(ActivateIn());                        // enter cicla: 30 -> 60
        Ok("Enter cicla Max FPS (30 -> 60)", gc.MaxFps == 60);
        ov.Step(DownIn()); ov.Step(ActivateIn());         // fila 3 remove borders
        Ok("Remove borders alterna a T (aplicado y guardado)", gc.RemoveBorders && rbApplied == true && File.ReadAllText(cfgPath).Contains("RemoveBorders=T") && ov.RowValue(3) == "on");
        ov.Step(ActivateIn());
        Ok("Remove borders vuelve a F", !gc.RemoveBorders && rbApplied == false && File.ReadAllText(cfgPath).Contains("RemoveBorders=F"));
        ov.Step(DownIn());                        // fila 4: filters
        Ok("fila 4 = filters", ov.Row == 4 && ov.RowLabel(4) == "filters");
        ov.Step(DownIn()); Ok("abajo en la ultima fila se queda", ov.Row == 4);
        ov.Step(ActivateIn());                        // submenu filters
        Ok("Enter abre el submenu Filters", ov.InFilters && ov.FRow == 0);
        ov.Step(RightIn());                        // FilterScaling Bilinear
        Ok("Bilinear on (FilterScaling=Bilinear guardado)",
            gc.FilterScaling == FilterScaling.Bilinear && File.ReadAllText(cfgPath).Contains("FilterScaling=Bilinear") && ov.FilterValue(0) == "on");
        ov.Step(DownIn()); ov.Step(RightIn());         // fila 1 sharp bilinear sustituye a bilinear
        Ok("Sharp Bilinear on desactiva Bilinear (un filtro por grupo)",
            gc.FilterScaling == FilterScaling.SharpBilinear && !ov.FilterOn(0) && File.ReadAllText(cfgPath).Contains("FilterScaling=SharpBilinear"));
        ov.Step(RightIn()); Ok("Sharp Bilinear off -> Off", gc.FilterScaling == FilterScaling.Off && File.ReadAllText(cfgPath).Contains("FilterScaling=Off"));
        ov.Step(DownIn()); ov.Step(RightIn());         // fsr
        Ok("FSR seleccionable (on)", gc.FilterScaling == FilterScaling.FSR && ov.FilterValue(2) == "on");
        ov.Step(DownIn()); ov.Step(RightIn()); ov.Step(DownIn()); ov.Step(RightIn()); // xbr luego scale3x
        Ok("pixel art: XBR luego Scale3x (exclusivos)",
            gc.FilterPixelArt == FilterPixelArt.Scale3x && !ov.FilterOn(3) && File.ReadAllText(cfgPath).Contains("FilterPixelArt=Scale3x"));
        ov.Step(DownIn()); ov.Step(RightIn()); ov.Step(DownIn()); ov.Step(RightIn()); // vibrance luego scanlines
        Ok("effects: Vibrance luego Scanlines (exclusivos)",
            gc.FilterEffects == FilterEffects.Scanlines && !ov.FilterOn(5) && File.ReadAllText(cfgPath).Contains("FilterEffects=Scanlines"));
        ov.Step(DownIn()); Ok("abajo en la ultima fila del submenu se queda", ov.FRow == FilterNames.Length - 1);
        ov.Step(new() { Close = true });      // esc vuelve a Graphics del overlay, no lo cierra
        Ok("Esc vuelve a Graphics sin cerrar el overlay", !ov.InFilters && !ov.Closed && ov.Row == 4);
        // Filters are reset directly on gc, so the reload check reads back values the overlay did
        // not set itself.
        gc.FilterScaling = FilterScaling.Off; gc.FilterPixelArt = FilterPixelArt.Off; gc.FilterEffects = FilterEffects.Off; gc.SaveOverlayKeys();
        Ok("Config.cfg releido conserva filtros", GameConfig.LoadOrCreate(cfgPath).FilterScaling == FilterScaling.Off && File.ReadAllText(cfgPath).Contains("FilterEffects=Off"));
        // From row 4, four Ups reach row 0 and the fifth moves the focus to the tabs.
        for (int k = 0; k < 5; k++) ov.Step(UpIn());      // de la fila 4 a las pestanas
        Ok("arriba x5: foco en pestanas", ov.Row == -1);
        ov.Step(RightIn()); ov.Step(DownIn()); // tab Sound
        Ok("Sound fila 0", ov.TabIndex == TabSound && ov.Row == 0);
        // Relies on the file having no SoundVolume key, so the default volume of 80 applies.
        ov.Step(RightIn());                   // 80 -> 85
        Ok("volumen 80 -> 85 (SoundBank.Volume inmediato)", gc.SoundVolume == 85 && SoundBank.Volume == 85 && snd == 1);
        for (int k = 0; k < 10; k++) ov.Step(RightIn());   // topa en 100
        Ok("volumen tope 100", gc.SoundVolume == 100 && SoundBank.Volume == 100 && File.ReadAllText(cfgPath).Contains("SoundVolume=100"));
        for (int k = 0; k < 30; k++) ov.Step(LeftIn());   // piso en 0
        Ok("volumen piso 0", gc.SoundVolume == 0 && SoundBank.Volume == 0);
        // Game tab: lives + accion exit game
        ov.Step(UpIn()); ov.Step(LeftIn()); ov.Step(LeftIn()); ov.Step(DownIn());   // arriba a pestanas, izquierda x2, fila 0
        Ok("Game fila 0", ov.TabIndex == TabGame && ov.Row == 0);
        for (int k = 0; k < 9; k++) ov.Step(RightIn());    // sube hasta el tope 6
        Ok("vidas tope 6 (no mayor)", gc.LivesAtStart == 6 && File.ReadAllText(cfgPath).Contains("LivesAtStart=6"));
        for (int k = 0; k < 9; k++) ov.Step(LeftIn());    // baja hasta el piso 1
        Ok("vidas piso 1", gc.LivesAtStart == 1);
        Ok("otras claves intactas (MaxFps=60 elegido, StartLevel=3)", File.ReadAllText(cfgPath).Contains("MaxFps=60") && File.ReadAllText(cfgPath).Contains("StartLevel=3"));
        // Action rows close the overlay they run on, so separate overlays test them and ov stays
        // open.
        var ov0g = new OptionsOverlay(gc, cc) { TabIndex = TabGame, Row = 0 };
        Ok("Game: 3 filas (lives, back to main menu, exit game)", ov0g.RowCount == 3 && ov0g.RowLabel(1) == "back to main menu" && ov0g.RowLabel(2) == "exit game");
        ov0g.Step(DownIn()); ov0g.Step(RightIn()); ov0g.Step(LeftIn());   // fila accion: izquierda/derecha no hacen nada
        Ok("accion: izquierda/derecha no hacen nada", !ov0g.Closed && ov0g.Action == OptionsOverlay.OverlayAction.None && ov0g.Row == 1);
        ov0g.Step(ActivateIn());                      // Enter en back to the main menu
        Ok("Enter en back to main menu: cierra con BackToMenu", ov0g.Closed && ov0g.Action == OptionsOverlay.OverlayAction.BackToMenu);
        var ov0e = new OptionsOverlay(gc, cc) { TabIndex = TabGame, Row = 1 };
        ov0e.Step(DownIn()); ov0e.Step(DownIn()); ov0e.Step(ActivateIn());
        Ok("Enter en exit game: cierra con ExitGame", ov0e.Closed && ov0e.Action == OptionsOverlay.OverlayAction.ExitGame && ov0e.Row == 2);
        // From the game tab, Left wraps to the controller tab.
        ov.Step(UpIn()); ov.Step(LeftIn()); ov.Step(DownIn());   // arriba a pestanas, izquierda (circular): Controller, fila 0
        Ok("Controller fila 0 = device, teclado: 7 filas", ov.TabIndex == TabController && ov.Row == 0 && ov.RowCount == 7 && ov.RowValue(0) == "keyboard");
        ov.Step(RightIn());                               // device -> primer mando (Sony)
        Ok("device -> Sony Joy #1 (joystick, 3 filas)", cc.UseJoystick && cc.JoystickIndex == 0 && ov.RowValue(0) == "Sony Joy #1" && ov.RowCount == 3 && ctl == 1);
        ov.Step(RightIn());                               // ...Microsoft
        Ok("device -> Microsoft Joy #3 (indice raylib 2)", cc.JoystickIndex == 2 && ov.RowValue(0) == "Microsoft Joy #3");
        ov.Step(RightIn());                               // ...Compatible
        Ok("device -> Compatible Joy #4", cc.JoystickIndex == 3 && ov.RowValue(0) == "Compatible Joy #4");
        ov.Step(RightIn());                               // wrap: vuelve a keyboard
        Ok("device -> vuelve a keyboard", !cc.UseJoystick && ov.RowValue(0) == "keyboard");
        ov.Step(LeftIn());                               // hacia tras: ultimo mando
        Ok("izquierda desde keyboard -> ultimo mando", cc.UseJoystick && cc.JoystickIndex == 3);
        ov.Step(LeftIn()); ov.Step(LeftIn()); ov.Step(LeftIn()); // de vuelta -> keyboard
        Ok("izquierda x3 -> keyboard", !cc.UseJoystick);
        for (int k = 0; k < 5; k++) ov.Step(DownIn());   // fila 5 = fire
        // Expects the default fire key LeftControl from a fresh controller file.
        Ok("fila 5 = fire", ov.RowLabel(5) == "fire" && ov.RowValue(5) == "left control");
        ov.Step(ActivateIn());
        Ok("Enter inicia captura", ov.Capturing);
        ov.Step(new() { Key = KeyboardKey.P });
        Ok("P rechazada (pausa)", ov.Capturing);
        ov.Step(new() { Key = KeyboardKey.Tab, Close = true });
        Ok("Tab/Esc cancelan sin cerrar el overlay", !ov.Capturing && !ov.Closed && cc.Keys[4] == KeyboardKey.LeftControl);
        ov.Step(ActivateIn());
        ov.Step(new() { Key = KeyboardKey.X });
        Ok("Fire = X", !ov.Capturing && cc.Keys[4] == KeyboardKey.X && File.ReadAllText(ctlPath).Contains("Fire=X"));
        ov.Step(DownIn()); ov.Step(ActivateIn());                // captura Jump y le da X: intercambio
        ov.Step(new() { Key = KeyboardKey.X });
        Ok("Jump = X intercambia (Fire pasa a la tecla anterior de Jump)", cc.Keys[5] == KeyboardKey.X && cc.Keys[4] == KeyboardKey.LeftAlt);
        ov.Step(UpIn()); ov.Step(UpIn()); ov.Step(UpIn()); ov.Step(UpIn()); ov.Step(UpIn()); // fila 0 = device
        // Five Ups from the jump row (6) land on row 1, left, so this Enter starts capture there
        // and A becomes the left key.
        ov.Step(ActivateIn()); ov.Step(new() { Key = KeyboardKey.A }); // enter cicla el device
        Ok("Left = A", cc.Keys[0] == KeyboardKey.A && ov.RowLabel(1) == "left");
        // Right on the device row moves from keyboard to the first pad, whose buttons are then
        // reset, so fire reads as that pad type's default name.
        ov.Step(UpIn()); ov.Step(RightIn()); ov.Step(DownIn());
        Ok("joystick: fila 1 = fire, fila 2 = jump", ov.RowLabel(1) == "fire" && ov.RowLabel(2) == "jump" && ov.RowValue(1) == "square");
        ov.Step(ActivateIn());                               // captura Fire
        // The pad is still reported held, so this frame only waits for release and nothing is
        // bound.
        ov.Step(new() { Pad = GamepadButton.RightTrigger1, PadAnyDown = true }); // boton aun pulsado: espera a soltar
        Ok("captura de mando espera a soltar", ov.Capturing);
        ov.Step(new() { PadAnyDown = false });
        ov.Step(new() { Pad = GamepadButton.LeftFaceUp });
        Ok("cruz direccional rechazada", ov.Capturing);
        ov.Step(new() { Pad = GamepadButton.RightTrigger1 });
        Ok("Fire = boton 10 (RightTrigger1)", !ov.Capturing && cc.PadFire == GamepadButton.RightTrigger1 && File.ReadAllText(ctlPath).Contains("PadFire=RightTrigger1"));
        ov.Step(DownIn()); ov.Step(ActivateIn());                // captura Jump y le da el mismo boton: cambia de slot
        ov.Step(new() { PadAnyDown = false });
        ov.Step(new() { Pad = GamepadButton.RightTrigger1 });
        // Fire takes over the button jump held before the swap.
        Ok("Jump = mismo boton: intercambia", cc.PadJump == GamepadButton.RightTrigger1 && cc.PadFire == GamepadButton.RightFaceDown);
        // Outside capture and the submenu, Close shuts the overlay itself.
        ov.Step(new() { Close = true });
        Ok("Tab/Esc cierran", ov.Closed);
        var cc2 = ControllerConfig.LoadOrCreate(ctlPath);
        Ok("Controller.cfg releido", cc2.Keys[0] == KeyboardKey.A && cc2.Keys[5] == KeyboardKey.X && cc2.PadJump == GamepadButton.RightTrigger1);
        SoundBank.Volume = 80; // restaura el default; el self-test no deja volumen 0 silencioso
        Console.WriteLine(fails == 0 ? "OVERLAY PASS" : "OVERLAY FAIL " + fails);
        return fails;
    }
}
