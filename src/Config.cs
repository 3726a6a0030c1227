/*
 * Loads and saves two plain key=value text files, one for game settings and one for controller
 * settings, and adds helpers for gamepad detection and per-frame input polling.
 * GameConfig.LoadOrCreate reads known keys case-insensitively, keeps defaults when a value does
 * not parse, and then appends any missing default keys. Set rewrites a single key in place, and
 * SaveOverlayKeys calls it once per setting. ControllerConfig rewrites its whole file through
 * Save, and its Keys array shares one index order with KeyNames, KeyDown and Save. Gamepad queries
 * go to Raylib on every call, so results follow what is connected at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Raylib_cs;

namespace CoolSpotPort
{
    /// <summary>
    /// Field initializers match the defaults table in LoadOrCreate for the keys it lists. A key
    /// absent from the file, or one whose value does not parse, leaves the field at its
    /// initializer.
    /// </summary>
    public sealed class GameConfig
    {
        public const int DefaultMaxFps = 60;
        /// <summary>
        /// Upper bound for LivesAtStart when read from file; for example 9 is clamped to 6.
        /// </summary>
        public const int MaxLives = 6;

        public int MaxFps = DefaultMaxFps;
        public bool RemoveBorders = false;
        public int StartLevel = 1;
        public bool Invincible = true;
        public int SpotPorcent = 70;
        public int LivesAtStart = 3;
        public FullscreenMode Fullscreen = FullscreenMode.Original;
        public bool ShowFps = false;
        public int SoundVolume = 80;
        public FilterScaling FilterScaling = FilterScaling.Off;
        public FilterPixelArt FilterPixelArt = FilterPixelArt.Off;
        public FilterEffects FilterEffects = FilterEffects.Off;
        /// <summary>
        /// An empty path makes Set a no-op, so an instance not produced by LoadOrCreate writes
        /// nothing to disk.
        /// </summary>
        public string FilePath = "";

        public GameConfig() { }

        /// <summary>
        /// Starts as a default instance with an empty FilePath, so Set on this initial instance
        /// does nothing.
        /// </summary>
        public static GameConfig Current = new GameConfig();

        /// <summary>Rectangulo del contenido: con borde -> recorta el marco; sin borde -> pantalla completa.</summary>
        public static (int x, int y, int w, int h) ContentRect(bool removeBorders) =>
            removeBorders ? (16, 0, 288, 192) : (0, 0, Program.ScreenWidth, Program.ScreenHeight);

        /// <summary>Lee la configuracion; si no existe, crea el archivo con los valores por defecto.</summary>
        public static GameConfig LoadOrCreate(string path)
        {
            // The result starts from the field initializers, and only lines that parse override a
            // field.
            var cfg = new GameConfig { FilePath = path };
            // Only these seven keys are written to a new file or appended when missing.
            // StartLevel, SpotPorcent and the three filter keys are read if present but never
            // added.
            var defaults = new (string key, string val)[]
            {
                ("MaxFps", DefaultMaxFps.ToString()),
                ("RemoveBorders", "F"),
                ("Invincible", "T"),
                ("LivesAtStart", "3"),
                ("ShowFps", "F"),
                ("SoundVolume", "80"),
                ("Fullscreen", "ORIGINAL"),
            };

            // A new file gets the defaults, and the method returns without parsing because the
            // fields already hold the same values.
            if (!File.Exists(path))
            {
                File.WriteAllText(path, string.Concat(defaults.Select(d => d.key + "=" + d.val + Environment.NewLine)));
                return cfg;
            }

            string[] lines = File.ReadAllLines(path);
            // Records every key seen, even one with a bad value, so that key is not appended a
            // second time. It is case-insensitive to match the key comparisons below.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                int eq = raw.IndexOf('=');
                // Skips lines without '=' and lines whose first non-space character is '#'. A
                // value may itself contain '=', because only the first one splits the line.
                if (eq < 0 || raw.TrimStart().StartsWith("#")) continue;
                string key = raw.Substring(0, eq).Trim();
                string val = raw.Substring(eq + 1).Trim();
                // When a key repeats, each later line overwrites the field again, so the last
                // valid occurrence wins.
                present.Add(key);
                if (key.Equals("MaxFps", StringComparison.OrdinalIgnoreCase))
                {
                    // A zero or negative MaxFps is ignored and the previous value is kept.
                    if (int.TryParse(val, out int m) && m > 0) cfg.MaxFps = m;
                }
                else if (key.Equals("RemoveBorders", StringComparison.OrdinalIgnoreCase))
                {
                    // Any value other than T or true (in any case) gives false, including typos.
                    // Numeric keys instead keep their value on bad input.
                    cfg.RemoveBorders = val.Equals("T", StringComparison.OrdinalIgnoreCase) || val.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                else if (key.Equals("StartLevel", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(val, out int n) && n >= 1) cfg.StartLevel = n;
                }
                else if (key.Equals("Invincible", StringComparison.OrdinalIgnoreCase))
                {
                    cfg.Invincible = val.Equals("T", StringComparison.OrdinalIgnoreCase) || val.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                else if (key.Equals("SpotPorcent", StringComparison.OrdinalIgnoreCase))
                {
                    // Rejected rather than clamped: 150 leaves SpotPorcent at its previous value,
                    // while LivesAtStart and SoundVolume below are clamped.
                    if (int.TryParse(val, out int p) && p >= 0 && p <= 100) cfg.SpotPorcent = p;
                }
                else if (key.Equals("LivesAtStart", StringComparison.OrdinalIgnoreCase))
                {
                    // Clamped into 1..MaxLives, so 0 becomes 1 and 9 becomes 6.
                    if (int.TryParse(val, out int l)) cfg.LivesAtStart = Math.Clamp(l, 1, MaxLives);
                }
                else if (key.Equals("Fullscreen", StringComparison.OrdinalIgnoreCase))
                {
                    // Compared upper-cased, so "widescreen" matches. Any unrecognised text,
                    // including an empty value, selects No rather than keeping the default.
                    switch (val.ToUpperInvariant())
                    {
                        case "ORIGINAL": cfg.Fullscreen = FullscreenMode.Original; break;
                        case "WIDESCREEN": cfg.Fullscreen = FullscreenMode.Widescreen; break;
                        default: cfg.Fullscreen = FullscreenMode.No; break;
                    }
                }
                else if (key.Equals("ShowFps", StringComparison.OrdinalIgnoreCase))
                {
                    cfg.ShowFps = val.Equals("T", StringComparison.OrdinalIgnoreCase) || val.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                else if (key.Equals("SoundVolume", StringComparison.OrdinalIgnoreCase))
                {
                    // Clamped to 0..100, so 250 becomes 100 and -5 becomes 0.
                    if (int.TryParse(val, out int v)) cfg.SoundVolume = Math.Clamp(v, 0, 100);
                }
                else if (key.Equals("FilterScaling", StringComparison.OrdinalIgnoreCase))
                    cfg.FilterScaling = ParseEnum(val, FilterScaling.Off);
                else if (key.Equals("FilterPixelArt", StringComparison.OrdinalIgnoreCase))
                    cfg.FilterPixelArt = ParseEnum(val, FilterPixelArt.Off);
                else if (key.Equals("FilterEffects", StringComparison.OrdinalIgnoreCase))
                    cfg.FilterEffects = ParseEnum(val, FilterEffects.Off);
            }

            // Anadir las que falten (conservando los valores actuales, al final del archivo).
            (string key, string val)[] missing = defaults.Where(d => !present.Contains(d.key)).ToArray();
            if (missing.Length != 0)
            {
                // The file is read again as raw text so existing lines, comments and line endings
                // stay untouched; new lines are only appended.
                string text = File.ReadAllText(path);
                // Makes the first appended key start on its own line when the file lacks a
                // trailing newline. An empty file gets no leading blank line.
                if (text.Length > 0 && !text.EndsWith("\n")) text += Environment.NewLine;
                text += string.Concat(missing.Select(d => d.key + "=" + d.val + Environment.NewLine));
                File.WriteAllText(path, text);
            }

            return cfg;
        }

        /// <summary>
        /// Strips spaces and ignores case, so "O ff" matches Off. IsDefined rejects numeric strings
        /// that name no member, which Enum.TryParse alone would accept.
        /// </summary>
        private static T ParseEnum<T>(string v, T def) where T : struct, System.Enum =>
            System.Enum.TryParse<T>(v.Replace(" ", ""), true, out T r) && System.Enum.IsDefined(r) ? r : def;

        /// <summary>Cambia/anade UNA clave en el archivo, sin tocar el resto (se usa al guardar y al salir).</summary>
        public void Set(string key, string value)
        {
            // With no path there is nowhere to write, so the call returns silently.
            if (FilePath.Length == 0) return;
            // A missing file is treated as empty, so the key becomes its only line.
            List<string> lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
            // Matches lines by the same rules as LoadOrCreate: skip comments and lines without
            // '=', trim the key, and compare case-insensitively. Only the first matching line is
            // replaced.
            int idx = lines.FindIndex(l => { int eq = l.IndexOf('='); return eq >= 0 && !l.TrimStart().StartsWith("#") && l.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase); });
            string line = key + "=" + value;
            if (idx >= 0) lines[idx] = line; else lines.Add(line);
            // Rewrites the whole file on every call, joining lines with the platform newline and
            // ending with one. SaveOverlayKeys therefore costs one read and one write per key.
            File.WriteAllText(FilePath, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }

        /// <summary>
        /// Produces exactly the strings LoadOrCreate recognises. "NO" loads back as No through the
        /// default branch there.
        /// </summary>
        public static string FullscreenText(FullscreenMode m) => m switch { FullscreenMode.Original => "ORIGINAL", FullscreenMode.Widescreen => "WIDESCREEN", _ => "NO" };
        /// <summary>Guarda las calidades/gráficos del overlay + los que vienen del juego, EN EL MISMO Config.cfg.</summary>
        public void SaveOverlayKeys()
        {
            // Each Set reads the file the previous Set wrote. Keys not yet present are appended in
            // this sequence.
            Set("LivesAtStart", LivesAtStart.ToString());
            Set("Fullscreen", FullscreenText(Fullscreen));
            Set("ShowFps", ShowFps ? "T" : "F");
            Set("SoundVolume", SoundVolume.ToString());
            Set("MaxFps", MaxFps.ToString());
            Set("RemoveBorders", RemoveBorders ? "T" : "F");
            // Filter enums are written by member name, which ParseEnum reads back.
            Set("FilterScaling", FilterScaling.ToString());
            Set("FilterPixelArt", FilterPixelArt.ToString());
            Set("FilterEffects", FilterEffects.ToString());
        }

        /// <summary>Test: crea/carga/guarda el Config.cfg con el que se trabaja en el juego. Devuelve 0 si todo OK.</summary>
        public static int SelfTest(string path)
        {
            // Removes any existing file so that LoadOrCreate takes its create branch.
            if (File.Exists(path)) File.Delete(path);

            GameConfig cfg = LoadOrCreate(path);
            int def = cfg.MaxFps;
            // The created file must contain the default MaxFps line.
            bool createdOk = File.Exists(path) && File.ReadAllText(path).Contains("MaxFps=60");

            // Edicion manual del archivo -> el juego relee el valor
            File.WriteAllText(path, "MaxFps=30" + Environment.NewLine);
            // Reloading a one-line file reads 30 and also appends the six missing default keys.
            GameConfig cfg2 = LoadOrCreate(path);
            int changed = cfg2.MaxFps;

            // RemoveBorders: por defecto = F, se anade al archivo, y al poner T recorta el marco.
            GameConfig gF = LoadOrCreate(path);
            // RemoveBorders=F was appended by the previous load, so finding it confirms that
            // missing keys are appended.
            bool borderAdded = !gF.RemoveBorders && File.ReadAllText(path).Contains("RemoveBorders=F");
            File.WriteAllText(path, "MaxFps=30" + Environment.NewLine + "RemoveBorders=T" + Environment.NewLine);
            // w1 and w2 come from ContentRect: 288 when borders are removed, Program.ScreenWidth
            // otherwise. The final check compares both after multiplying by Program.DisplayScale.
            GameConfig gT = LoadOrCreate(path);
            (int _, int _, int w1, int _) = ContentRect(gF.RemoveBorders);
            (int _, int _, int w2, int _) = ContentRect(gT.RemoveBorders);
            Console.WriteLine($"config: creado={createdOk} default={def} tras_cambio={changed} " +
                              $"RemoveBorders F={gF.RemoveBorders} anadida={borderAdded} T={gT.RemoveBorders}; " +
                              $"ventana F={w1 * Program.DisplayScale}x{ContentRect(gF.RemoveBorders).h * Program.DisplayScale} T={w2 * Program.DisplayScale}x{ContentRect(gT.RemoveBorders).h * Program.DisplayScale}");

            // Pestana Config: los extremos se respetan, las claves que faltan se anaden,
            // y "GUARDAR" persiste y se relee igual.
            File.WriteAllText(path, "StartLevel=2" + Environment.NewLine + "LivesAtStart=9" + Environment.NewLine +
                                    "Fullscreen=widescreen" + Environment.NewLine + "SoundVolume=250" + Environment.NewLine);
            // Expected results: LivesAtStart 9 clamps to 6, lower-case widescreen parses,
            // SoundVolume 250 clamps to 100, StartLevel 2 is kept, and the absent ShowFps stays
            // false.
            GameConfig gX = LoadOrCreate(path);
            bool clampOk = gX.LivesAtStart == MaxLives && gX.Fullscreen == FullscreenMode.Widescreen
                           && gX.SoundVolume == 100 && gX.StartLevel == 2 && gX.ShowFps == false;
            string afterX = File.ReadAllText(path);
            // The load must have appended ShowFps=F and MaxFps=60, since neither line was in the
            // written file.
            bool addedOk = afterX.Contains("ShowFps=F") && afterX.Contains("MaxFps=60");

            File.WriteAllText(path, "MaxFps=30" + Environment.NewLine); // pone los defectos
            GameConfig gD = LoadOrCreate(path);
            // Checks the defaults twice: once in the loaded fields and once as the lines appended
            // to the file.
            bool defaultsOk = gD.LivesAtStart == 3 && gD.Fullscreen == FullscreenMode.Original && gD.ShowFps == false
                              && gD.SoundVolume == 80 && File.ReadAllText(path).Contains("LivesAtStart=3")
                              && File.ReadAllText(path).Contains("Fullscreen=ORIGINAL") && File.ReadAllText(path).Contains("SoundVolume=80");

            gD.LivesAtStart = 5; gD.Fullscreen = FullscreenMode.Widescreen; gD.ShowFps = true; gD.SoundVolume = 35;
            // Writes nine keys. MaxFps stays 30 because gD read that value from the file.
            gD.SaveOverlayKeys();
            GameConfig gE = LoadOrCreate(path);
            // The line count confirms that Set replaced LivesAtStart in place instead of adding a
            // duplicate.
            bool saveOk = gE.LivesAtStart == 5 && gE.Fullscreen == FullscreenMode.Widescreen
                          && gE.ShowFps == true && gE.SoundVolume == 35 && gE.MaxFps == 30
                          && File.ReadAllLines(path).Count(l => l.StartsWith("LivesAtStart")) == 1;

            Console.WriteLine($"config tab: clamp/parse={clampOk} anadidas={addedOk} defectos={defaultsOk} guardar/releer={saveOk}");
            // restaura un archivo valido
            File.WriteAllText(path, "MaxFps=60" + Environment.NewLine + "RemoveBorders=F" + Environment.NewLine);
            // Returns 0 only when every check passes, and 1 on any failure; the two printed lines
            // show which values differed.
            return (createdOk && def == DefaultMaxFps && changed == 30 && gF.RemoveBorders == false && borderAdded
                    && gT.RemoveBorders == true && w1 * Program.DisplayScale == 960 && w2 * Program.DisplayScale == 864 && clampOk && addedOk && defaultsOk && saveOk) ? 0 : 1;
        }
    }

    /// <summary>
    /// Mando: teclado o JOYSTICK, elegido en el archivo de configuracion del mando.
    /// </summary>
    public sealed class ControllerConfig
    {
        /// <summary>
        /// Index order is Left, Right, Up, Down, Fire, Jump, the same as KeyNames; KeyDown and Save
        /// depend on this. The array reference is readonly, but LoadOrCreate replaces its elements.
        /// </summary>
        public readonly KeyboardKey[] Keys = Defaults();
        public bool UseJoystick = false;
        /// <summary>
        /// Kept within 0..3 on load, the same range that DetectPads scans.
        /// </summary>
        public int JoystickIndex = 0;
        public GamepadButton PadFire = GamepadButton.RightFaceLeft; // X (Xbox) / cuadrado (PS)
        public GamepadButton PadJump = GamepadButton.RightFaceDown; // A / cruz
        public string Path = "";

        /// <summary>
        /// These are also the key names in the file; position i here names Keys[i].
        /// </summary>
        private static readonly string[] KeyNames = { "Left", "Right", "Up", "Down", "Fire", "Jump" };
        /// <summary>
        /// Substrings matched against the lower-cased pad name. This list is checked before MsIds,
        /// so a name containing entries from both lists counts as Sony.
        /// </summary>
        private static readonly string[] SonyIds = { "wireless controller", "playstation", "dualshock", "dualsense", "ps3", "ps4", "ps5", "054c" };
        private static readonly string[] MsIds = { "xbox", "x-box", "xinput", "045e" };

        private static KeyboardKey[] Defaults() => new[]
        { KeyboardKey.Left, KeyboardKey.Right, KeyboardKey.Up, KeyboardKey.Down, KeyboardKey.LeftControl, KeyboardKey.LeftAlt };

        /// <summary>Al cambiar de mando: por defecto Xbox -> X=fire/A=jump, PS -> cuadrado=fire/cruz=jump.</summary>
        public void ResetPadButtons()
        {
            // Same values as the field initializers for every pad type, because raylib names face
            // buttons by their position.
            PadFire = GamepadButton.RightFaceLeft;
            PadJump = GamepadButton.RightFaceDown;
        }

        /// <summary>Todo lo que no es Sony/MS es Compatible.</summary>
        public static PadType Detect(string name)
        {
            // A null name is treated as empty and falls through to Compatible.
            string n = (name ?? "").ToLowerInvariant();
            foreach (string id in SonyIds) if (n.Contains(id)) return PadType.Sony;
            foreach (string id in MsIds) if (n.Contains(id)) return PadType.Microsoft;
            return PadType.Compatible;
        }
        public static string Label(PadType t) => t switch { PadType.Sony => "SONY", PadType.Microsoft => "MICROSOFT", _ => "COMPATIBLE" };

        /// <summary>Nombre del boton: Sony = cruz/circulo, Microsoft = A/B, compatible = numero.</summary>
        public static string ButtonName(PadType t, GamepadButton b)
        {
            if (t == PadType.Sony)
            {
                switch (b)
                {
                    case GamepadButton.RightFaceDown: return "CROSS";
                    case GamepadButton.RightFaceRight: return "CIRCLE";
                    case GamepadButton.RightFaceLeft: return "SQUARE";
                    case GamepadButton.RightFaceUp: return "TRIANGLE";
                }
            }
            else if (t == PadType.Microsoft)
            {
                switch (b)
                {
                    case GamepadButton.RightFaceDown: return "A";
                    case GamepadButton.RightFaceRight: return "B";
                    case GamepadButton.RightFaceLeft: return "X";
                    case GamepadButton.RightFaceUp: return "Y";
                }
            }
            // Buttons outside the four right-face buttons, and every button on a Compatible pad,
            // are shown by their numeric enum value.
            return "BTN " + ((int)b);
        }

        /// <summary>Lista de mandos conectados como (indice, tipo, "Sony Joy #1" etc.) para el ciclo del Config.</summary>
        public static List<(int idx, PadType type, string name)> DetectPads()
        {
            var list = new List<(int, PadType, string)>();
            // Scans raylib gamepad indices 0..3 and skips disconnected slots, so a list position
            // need not equal the pad index.
            for (int i = 0; i < 4; i++)
            {
                if (!Raylib.IsGamepadAvailable(i)) continue;
                PadType t = Detect(Raylib.GetGamepadName_(i));
                // Turns "SONY" into "Sony", which gives names such as "Sony Joy #1" for index 0.
                string l = Label(t); l = l[0] + l.Substring(1).ToLowerInvariant();
                list.Add((i, t, l + " Joy #" + (i + 1)));
            }
            return list;
        }

        /// <summary>Tipo del mando seleccionado (p.ej. Sony DualShock) para traducir "pulsa A o cruz".</summary>
        public PadType CurrentType => Raylib.IsGamepadAvailable(JoystickIndex) ? Detect(Raylib.GetGamepadName_(JoystickIndex)) : PadType.Sony;
        /// <summary>
        /// Requires the selected index to be connected right now, so unplugging the pad makes this
        /// false without changing UseJoystick.
        /// </summary>
        public bool JoystickActive => UseJoystick && Raylib.IsGamepadAvailable(JoystickIndex);

        /// <summary>Texto de la pestana Mando: "keyboard" o el nombre del pad activo.</summary>
        public string ModeText()
        {
            if (!UseJoystick) return "keyboard";
            foreach ((int idx, PadType _, string name) in DetectPads())
                if (idx == JoystickIndex) return name;
            // Reached when joystick mode is on but the selected index is not currently connected.
            return "no joystick";
        }

        /// <summary>Ciclo con la izquierda/derecha: Keyboard -> cada mando conectado -> Keyboard.</summary>
        public void CycleMode()
        {
            var pads = DetectPads();
            // pos is -1 in keyboard mode and also when the selected pad is no longer connected, so
            // both cases move to the first connected pad.
            int pos = UseJoystick ? pads.FindIndex(p => p.idx == JoystickIndex) : -1;
            // Example: with pads at indices 0 and 2 and index 0 selected, pos is 0 and the next
            // mode is index 2. From index 2, pos is 1 and 2 < 2 fails, so it returns to keyboard.
            // With no pads connected it stays on keyboard.
            if (pos + 1 < pads.Count)
            {
                UseJoystick = true;
                JoystickIndex = pads[pos + 1].idx;
                ResetPadButtons(); // al cambiar de mando, vuelven los botones por defecto
            }
            else UseJoystick = false;
        }

        public static ControllerConfig LoadOrCreate(string path)
        {
            var c = new ControllerConfig { Path = path };
            // A missing file is written with the defaults immediately, so the path exists after
            // the first load.
            if (!File.Exists(path)) { c.Save(); return c; }
            foreach (string raw in File.ReadAllLines(path))
            {
                int eq = raw.IndexOf('=');
                if (eq < 0 || raw.TrimStart().StartsWith("#")) continue;
                string key = raw.Substring(0, eq).Trim();
                string val = raw.Substring(eq + 1).Trim();
                // The six key names match case-insensitively, so "fire" sets Keys[4].
                int i = Array.FindIndex(KeyNames, k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    // Rejects Null so a binding cannot become "no key"; an unparsable name keeps
                    // the default.
                    if (Enum.TryParse(val, true, out KeyboardKey k) && k != KeyboardKey.Null) c.Keys[i] = k;
                }
                else if (key.Equals("Mode", StringComparison.OrdinalIgnoreCase))
                    c.UseJoystick = val.Equals("Joystick", StringComparison.OrdinalIgnoreCase);
                else if (key.Equals("Joystick", StringComparison.OrdinalIgnoreCase))
                {
                    // Indices outside 0..3 are ignored and the previous value is kept.
                    if (int.TryParse(val, out int idx) && idx >= 0 && idx < 4) c.JoystickIndex = idx;
                }
                else if (key.Equals("PadFire", StringComparison.OrdinalIgnoreCase))
                {
                    // Enum.TryParse also accepts numeric text, so a value such as "7" binds that
                    // button number.
                    if (Enum.TryParse(val, true, out GamepadButton gf)) c.PadFire = gf;
                }
                else if (key.Equals("PadJump", StringComparison.OrdinalIgnoreCase))
                {
                    if (Enum.TryParse(val, true, out GamepadButton gj)) c.PadJump = gj;
                }
            }
            return c;
        }

        /// <summary>
        /// Rewrites the whole file from the fields, so any other comments or unknown keys in it are
        /// not carried over; only the fixed header line is written back.
        /// </summary>
        public void Save()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# CoolSpot controller configuration. Mode = Keyboard | Joystick");
            sb.AppendLine("Mode=" + (UseJoystick ? "Joystick" : "Keyboard"));
            // Writes keys by enum name, which LoadOrCreate parses back case-insensitively.
            for (int i = 0; i < 6; i++) sb.AppendLine(KeyNames[i] + "=" + Keys[i]);
            sb.AppendLine("Joystick=" + JoystickIndex);
            sb.AppendLine("PadFire=" + PadFire);
            sb.AppendLine("PadJump=" + PadJump);
            File.WriteAllText(Path, sb.ToString());
        }

        /// <summary>
        /// i indexes Keys in KeyNames order; for example 4 is Fire.
        /// </summary>
        public bool KeyDown(int i) => Raylib.IsKeyDown(Keys[i]);

        /// <summary>Bits active-low de fire/jump y el eje X/Y del mando elegido, leidos cada frame.</summary>
        public (byte p0, bool active, ushort jx, ushort jy, ushort centerX, ushort centerY) PollHook()
        {
            // Starts with all bits set, so a 0 bit means pressed. It queries the selected index
            // without checking JoystickActive.
            int g = JoystickIndex; byte p0 = 0xFF;
            // Fire clears bit 4, so 0xFF becomes 0xEF. If jump is also down, bit 5 clears as well,
            // giving 0xCF.
            if (Raylib.IsGamepadButtonDown(g, PadFire)) p0 &= unchecked((byte)~0x10);
            if (Raylib.IsGamepadButtonDown(g, PadJump)) p0 &= unchecked((byte)~0x20);
            float ax = Raylib.GetGamepadAxisMovement(g, GamepadAxis.LeftX), ay = Raylib.GetGamepadAxisMovement(g, GamepadAxis.LeftY);
            // Maps the clamped stick range -1..1 onto 0..256 around the centre 128: -1 gives 0,
            // 0.5 gives 192 and 1 gives 256.
            ushort jx = (ushort)(128 + System.Math.Clamp(ax, -1f, 1f) * 128);
            ushort jy = (ushort)(128 + System.Math.Clamp(ay, -1f, 1f) * 128);
            // active is always true here, and the centre is fixed at 128 on both axes.
            return (p0, true, jx, jy, 128, 128);
        }

        // Navegacion de las pestanas (SOUND/Config) con el mando: stick/D-pad arriba-abajo, fire/jump = derecha.
        private bool prevUp, prevDown;
        /// <summary>(arriba, abajo, derecha) pulsados de este frame en el mando seleccionado.</summary>
        public (bool u, bool d, bool right) NavPoll()
        {
            // Returns early without updating prevUp and prevDown.
            if (!JoystickActive) return (false, false, false);
            int g = JoystickIndex;
            float ay = Raylib.GetGamepadAxisMovement(g, GamepadAxis.LeftY);
            // The stick past half deflection, or the D-pad, counts as held. prevUp and prevDown
            // turn this into one event per press.
            bool up = ay < -0.5f || Raylib.IsGamepadButtonDown(g, GamepadButton.LeftFaceUp);
            bool dn = ay > 0.5f || Raylib.IsGamepadButtonDown(g, GamepadButton.LeftFaceDown);
            // IsGamepadButtonPressed already reports only the frame the button goes down, so no
            // previous-state field is needed.
            bool fireOrJump = Raylib.IsGamepadButtonPressed(g, PadFire) || Raylib.IsGamepadButtonPressed(g, PadJump);
            var r = (up && !prevUp, dn && !prevDown, fireOrJump);
            // Updated after the result is built so that the next frame compares against this one.
            prevUp = up; prevDown = dn;
            return r;
        }

        /// <summary>Algun boton del mando pulsado (para "pulsa CROSS o CIRCLE").</summary>
        public bool AnyPadPressed() => JoystickActive && Raylib.GetGamepadButtonPressed() != 0;
    }
}
