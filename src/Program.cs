/*
 * Runs the raylib window and the whole program. Main either runs one of many command-line
 * self-tests or calls RunGame. RunGame loads the config, window, sound and sprites, plays the
 * intro text and the logo, then loops with one of three states per frame: the menu (menu set), a
 * map or folder scene (mapScene set) or the game. Local functions share the loop's locals to move
 * between these states. Game logic advances in fixed steps through FixedStepper, and drawing
 * blends positions by its Alpha. Every frame is drawn into a 320x200 or wide render texture and
 * sent to the screen by Present, which adds scaling shaders, vibrance and scanlines. Static fields
 * hold the content rectangle, the fullscreen mode and the wide target, and the game and menu
 * render files read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace CoolSpotPort;

/// Raylib window over GameState: logical 320x200 frames scaled x3, menus, scenes and the game loop.
public static partial class Program
{
    /// <summary>
    /// Logical frame size and the windowed scale: the window is the content rectangle times 3,
    /// 960x600 for the full frame.
    /// </summary>
    public const int ScreenWidth = 320, ScreenHeight = 200, DisplayScale = 3;

    /// <summary>
    /// Part of the 320x200 frame that is shown; RunGame and ApplyRemoveBorders set it from
    /// GameConfig.ContentRect, and all source and destination rectangles are derived from it.
    /// </summary>
    private static (int X0, int Y0, int W, int H) _content = (0, 0, ScreenWidth, ScreenHeight);
    /// <summary>
    /// Selects between the windowed destination, the centred 4:3 destination and the widescreen
    /// extension.
    /// </summary>
    private static FullscreenMode _fs = FullscreenMode.No;
    private static string _originalDir = "";

    public const float VibranceAmount = 0.6f;
    /// <summary>
    /// 3/70 s, about 42.9 ms, so 23.33 scene steps per second, the rate the perf report prints as
    /// expected.
    /// </summary>
    public const double TickStep = 3.0 / 70;
    public static bool DumpEntries;
    /// <summary>
    /// Fixed camera positions for the level sweep tests and for --camx/--camy; the tests reset them
    /// to null in finally blocks.
    /// </summary>
    public static int? CamOverrideX, CamOverrideY;
    public static bool DemoEntities;
    public const int CameraX = 0x0000, CameraY = 0x028B;
    /// <summary>
    /// Difficulty 0..2 given to the menu; the menu loop writes the current choice back to it.
    /// </summary>
    public static int InitialDifficulty = 1;

    private static MenuFont menuFont;
    private static MenuBackground menuBg;
    private static string menuLayers = "";
    /// <summary>
    /// Built by Render on first use and set to null on each level change so it is rebuilt for the
    /// new level.
    /// </summary>
    private static ParallaxBg parallax;

    /// <summary>
    /// Frames per second, measured over windows of at least half a second and shown in the title
    /// bar and by DrawFpsCounter.
    /// </summary>
    private static int _fpsShown;
    private static string _presentShot;
    /// <summary>
    /// Set when the window was created hidden; RevealWindow shows it once the first frame has been
    /// drawn.
    /// </summary>
    private static bool _hiddenPending;

    private static RenderTexture2D _wideTarget;
    private static int _wideE;
    /// <summary>
    /// Whether the last Present showed the wide target; FadeOut and RunTransition use it to choose
    /// the texture to fade or to start from.
    /// </summary>
    private static bool _lastPresentedWide;

    /// <summary>
    /// Maps raylib keys to the PC set-1 make codes that ControlMap reads. Both Control keys share
    /// 0x1D and both Alt keys share 0x38, so either side acts as the same key.
    /// </summary>
    private static readonly (KeyboardKey Key, byte Scan)[] ScanMap = {
        (KeyboardKey.Left, 0x4B), (KeyboardKey.Right, 0x4D), (KeyboardKey.Up, 0x48), (KeyboardKey.Down, 0x50),
        (KeyboardKey.LeftControl, 0x1D), (KeyboardKey.RightControl, 0x1D), (KeyboardKey.LeftAlt, 0x38), (KeyboardKey.RightAlt, 0x38),
        (KeyboardKey.C, 0x2E), (KeyboardKey.V, 0x2F), (KeyboardKey.Q, 0x10), (KeyboardKey.A, 0x1E),
        (KeyboardKey.Space, 0x39), (KeyboardKey.Enter, 0x1C) };

    /// <summary>
    /// Win32 ids for standard output and standard error.
    /// </summary>
    private const int StdOutputHandle = -11, StdErrorHandle = -12;

    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int pid);
    [DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
    private static extern bool AllocConsole();
    [DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
    private static extern nint GetStdHandle(int n);
    [DllImport("kernel32.dll", EntryPoint = "SetStdHandle")]
    private static extern bool SetStdHandle(int n, nint h);
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode)]
    private static extern nint CreateFile(string name, uint access, uint share, nint sec, uint disp, uint flags, nint tmpl);

    /// <summary>
    /// The source rectangle flips the render texture vertically (y = 200 - Y0 - H, negative
    /// height); for content (0, 0, 320, 200) it is (0, 0, 320, -200).
    /// </summary>
    private static Rectangle SrcRect => new(_content.X0, ScreenHeight - _content.Y0 - _content.H, _content.W, -_content.H);

    private static Rectangle DstRect
    {
        get
        {
            int w = _content.W * DisplayScale, h = _content.H * DisplayScale;
            // Windowed, the content is drawn at scale 3 from the top-left corner of the window.
            if (_fs == FullscreenMode.No) return new(0, 0, w, h);
            float sw = GetScreenWidth(), sh = GetScreenHeight();
            // Fullscreen uses the largest 4:3 rectangle, centred: on 1920x1080, dw is min(1920,
            // 1440) = 1440, dh is 1080, and it is placed at x 240, y 0.
            float dw = MathF.Min(sw, sh * 4f / 3f), dh = dw * 3f / 4f;
            return new((int)((sw - dw) / 2), (int)((sh - dh) / 2), (int)dw, (int)dh);
        }
    }

    private static float SideBarScreen()
        => (GetScreenWidth() - DstRect.Width) / 2;

    private static float SideBarVirtual()
        => SideBarScreen() / (DstRect.Width / _content.W);

    /// <summary>Extra virtual columns per side bar in widescreen mode; 0 otherwise.</summary>
    internal static int WideExtra()
    {
        if (_fs != FullscreenMode.Widescreen) return 0;
        // The 0.001 keeps an exact value from rounding up: 53.33 gives 54 columns, while exactly
        // 40.0 stays 40.
        return Math.Max(0, (int)MathF.Ceiling(SideBarVirtual() - 0.001f));
    }

    private static bool IsWide(Texture2D tex)
        => _wideE > 0 && _fs == FullscreenMode.Widescreen && _wideTarget.Texture.Id != 0
            && tex.Id == _wideTarget.Texture.Id;

    private static void EnsureWideTarget(int e)
    {
        // A new render texture is made only when the width changes; the old one is unloaded first.
        if (_wideTarget.Texture.Id != 0 && _wideE == e) return;
        if (_wideTarget.Texture.Id != 0) UnloadRenderTexture(_wideTarget);
        _wideTarget = LoadRenderTexture(ScreenWidth + 2 * e, ScreenHeight);
        // Point filtering keeps the pixels sharp when the texture is drawn straight to the screen.
        _wideE = e; SetTextureFilter(_wideTarget.Texture, TextureFilter.Point);
    }

    private static Rectangle WideSrc(int e)
        => new(_content.X0, ScreenHeight - _content.Y0 - _content.H, _content.W + 2 * e, -_content.H);

    private static Rectangle WideDst(int e)
    {
        Rectangle d = DstRect;
        float s = d.Width / _content.W;
        // The wide destination starts at screen column 0 and uses the same scale as the 4:3
        // rectangle. With e 54 and scale 4.5, (320 + 108) * 4.5 = 1926 pixels, slightly wider than
        // a 1920 screen.
        return new(0, d.Y, (float)Math.Round((_content.W + 2 * e) * s), d.Height);
    }

    // --- image filters (Present) -----------------------
    private const string PostFs = @"#version 330
in vec2 fragTexCoord; in vec4 fragColor;
uniform sampler2D texture0; uniform vec4 colDiffuse;
uniform vec2 texSize; uniform float sharpScale; uniform float vibrance;
out vec4 finalColor;
void main()
{
    vec2 uv = fragTexCoord;
    if (sharpScale > 0.0)
    {
        vec2 texel = uv * texSize;
        float s = max(sharpScale, 1.0);
        float rr = 0.5 - 0.5 / s;
        vec2 cd = fract(texel) - 0.5;
        vec2 f = (cd - clamp(cd, -rr, rr)) * s + 0.5;
        uv = (floor(texel) + f) / texSize;
    }
    vec4 c = texture(texture0, uv) * colDiffuse * fragColor;
    if (vibrance > 0.0)
    {
        float mx = max(c.r, max(c.g, c.b)), mn = min(c.r, min(c.g, c.b));
        float l = dot(c.rgb, vec3(0.299, 0.587, 0.114));
        c.rgb = clamp(mix(vec3(l), c.rgb, 1.0 + vibrance * (1.0 - (mx - mn))), 0.0, 1.0);
    }
    finalColor = c;
}";

    /// <summary>xBR lv2, Scale3x and FSR 1.0 (EASU+RCAS) in GLSL over the virtual texture.</summary>
    private const string ScalerFs = @"#version 330
in vec2 fragTexCoord; in vec4 fragColor;
uniform sampler2D texture0; uniform vec4 colDiffuse;
uniform vec2 texSize; uniform vec4 bounds; uniform vec2 outScale; uniform int mode; uniform float vibrance;
out vec4 finalColor;
vec3 T(ivec2 q)
{
    q = clamp(q, ivec2(bounds.xy), ivec2(bounds.zw) - 1);
    return texelFetch(texture0, ivec2(q.x, int(texSize.y) - 1 - q.y), 0).rgb;
}
// ---- xBR lv2 ----
float LUM(vec3 c) { return dot(c, vec3(14.352, 28.176, 5.472)); }
ivec2 rot(ivec2 o, int k) { for (int i = 0; i < k; i++) o = ivec2(o.y, -o.x); return o; }
float WD(float a, float b, float c, float d, float e, float f, float g, float h)
{ return abs(a - b) + abs(a - c) + abs(d - e) + abs(d - f) + 4.0 * abs(g - h); }
vec3 xbr(ivec2 ip, vec2 fp)
{
    const vec4 Ao = vec4(1.0, -1.0, -1.0, 1.0), Bo = vec4(1.0, 1.0, -1.0, -1.0), Co = vec4(1.5, 0.5, -0.5, 0.5);
    const vec4 Ax = vec4(1.0, -1.0, -1.0, 1.0), Bx = vec4(0.5, 2.0, -0.5, -2.0), Cx = vec4(1.0, 1.0, -0.5, 0.0);
    const vec4 Ay = vec4(1.0, -1.0, -1.0, 1.0), By = vec4(2.0, 0.5, -2.0, -0.5), Cy = vec4(2.0, 0.0, -1.0, 0.5);
    const float coef = 2.0;
    vec3 E = T(ip); float e = LUM(E);
    vec3 res = E;
    for (int k = 0; k < 4; k++)
    {
        vec3 Fc = T(ip + rot(ivec2(1, 0), k)), Hc = T(ip + rot(ivec2(0, 1), k));
        float b = LUM(T(ip + rot(ivec2(0, -1), k))), c = LUM(T(ip + rot(ivec2(1, -1), k))), d = LUM(T(ip + rot(ivec2(-1, 0), k)));
        float f = LUM(Fc), g = LUM(T(ip + rot(ivec2(-1, 1), k))), h = LUM(Hc), i = LUM(T(ip + rot(ivec2(1, 1), k)));
        float i4 = LUM(T(ip + rot(ivec2(2, 1), k))), i5 = LUM(T(ip + rot(ivec2(1, 2), k)));
        float h5 = LUM(T(ip + rot(ivec2(0, 2), k))), f4 = LUM(T(ip + rot(ivec2(2, 0), k)));
        bool fx      = Ao[k] * fp.y + Bo[k] * fp.x > Co[k];
        bool fx_left = Ax[k] * fp.y + Bx[k] * fp.x > Cx[k];
        bool fx_up   = Ay[k] * fp.y + By[k] * fp.x > Cy[k];
        bool lv1 = (e != f) && (e != h);
        bool lv2l = (e != g) && (d != g);
        bool lv2u = (e != c) && (b != c);
        bool edr = (WD(e, c, g, i, h5, f4, h, f) < WD(h, d, i5, e, i4, b, f, i)) && lv1;
        bool edr_left = (coef * abs(f - g) <= abs(h - c)) && lv2l;
        bool edr_up = (abs(f - g) >= coef * abs(h - c)) && lv2u;
        bool nc = edr && (fx || (edr_left && fx_left) || (edr_up && fx_up));
        bool px = abs(e - f) <= abs(e - h);
        if (nc) res = px ? Fc : Hc;
    }
    return res;
}
// ---- Scale3x (AdvMAME3x) ----
bool eq(vec3 a, vec3 b) { return all(equal(a, b)); }
vec3 scale3x(ivec2 ip, vec2 fp)
{
    vec3 A = T(ip + ivec2(-1, -1)), B = T(ip + ivec2(0, -1)), C = T(ip + ivec2(1, -1));
    vec3 D = T(ip + ivec2(-1, 0)),  E = T(ip),                F = T(ip + ivec2(1, 0));
    vec3 G = T(ip + ivec2(-1, 1)),  H = T(ip + ivec2(0, 1)), I = T(ip + ivec2(1, 1));
    bool bd = eq(B, D), bf = eq(B, F), dh = eq(D, H), hf = eq(H, F);
    bool c0 = bd && !bf && !dh, c2 = bf && !bd && !hf, c6 = dh && !bd && !hf, c8 = hf && !dh && !bf;
    ivec2 s = ivec2(min(floor(fp * 3.0), vec2(2.0)));
    int n = s.y * 3 + s.x;
    if (n == 0) return c0 ? D : E;
    if (n == 1) return ((c0 && !eq(E, C)) || (c2 && !eq(E, A))) ? B : E;
    if (n == 2) return c2 ? F : E;
    if (n == 3) return ((c0 && !eq(E, G)) || (c6 && !eq(E, A))) ? D : E;
    if (n == 4) return E;
    if (n == 5) return ((c2 && !eq(E, I)) || (c8 && !eq(E, C))) ? F : E;
    if (n == 6) return c6 ? D : E;
    if (n == 7) return ((c6 && !eq(E, I)) || (c8 && !eq(E, G))) ? H : E;
    return c8 ? F : E;
}
// ---- FSR 1.0: EASU + RCAS ----
float Lm(vec3 c) { return c.b * 0.5 + (c.r * 0.5 + c.g); }
void easuTap(inout vec3 aC, inout float aW, vec2 off, vec2 dir, vec2 len, float lob, float clp, vec3 c)
{
    vec2 v = vec2(off.x * dir.x + off.y * dir.y, off.x * (-dir.y) + off.y * dir.x) * len;
    float d2 = min(v.x * v.x + v.y * v.y, clp);
    float wB = 0.4 * d2 - 1.0, wA = lob * d2 - 1.0;
    wB *= wB; wA *= wA;
    wB = 1.5625 * wB - 0.5625;
    float w = wB * wA;
    aC += c * w; aW += w;
}
void easuSet(inout vec2 dir, inout float len, float w, float lA, float lB, float lC, float lD, float lE)
{
    float lenX = max(abs(lD - lC), abs(lC - lB)), dirX = lD - lB;
    dir.x += dirX * w;
    lenX = clamp(abs(dirX) / max(lenX, 1e-6), 0.0, 1.0); lenX *= lenX; len += lenX * w;
    float lenY = max(abs(lE - lC), abs(lC - lA)), dirY = lE - lA;
    dir.y += dirY * w;
    lenY = clamp(abs(dirY) / max(lenY, 1e-6), 0.0, 1.0); lenY *= lenY; len += lenY * w;
}
vec3 easu(vec2 p)
{
    vec2 pp = p - 0.5; vec2 fl = floor(pp); pp -= fl; ivec2 q = ivec2(fl);
    vec3 b = T(q + ivec2(0, -1)), c = T(q + ivec2(1, -1)), e = T(q + ivec2(-1, 0)), f = T(q), g = T(q + ivec2(1, 0)), h = T(q + ivec2(2, 0));
    vec3 i = T(q + ivec2(-1, 1)), j = T(q + ivec2(0, 1)), k = T(q + ivec2(1, 1)), l = T(q + ivec2(2, 1)), n = T(q + ivec2(0, 2)), o = T(q + ivec2(1, 2));
    float bL = Lm(b), cL = Lm(c), eL = Lm(e), fL = Lm(f), gL = Lm(g), hL = Lm(h), iL = Lm(i), jL = Lm(j), kL = Lm(k), lL = Lm(l), nL = Lm(n), oL = Lm(o);
    vec2 dir = vec2(0.0); float len = 0.0;
    easuSet(dir, len, (1.0 - pp.x) * (1.0 - pp.y), bL, eL, fL, gL, jL);
    easuSet(dir, len, pp.x * (1.0 - pp.y), cL, fL, gL, hL, kL);
    easuSet(dir, len, (1.0 - pp.x) * pp.y, fL, iL, jL, kL, nL);
    easuSet(dir, len, pp.x * pp.y, gL, jL, kL, lL, oL);
    vec2 dir2 = dir * dir; float dirR = dir2.x + dir2.y;
    bool zro = dirR < (1.0 / 32768.0);
    dirR = inversesqrt(max(dirR, 1e-9)); dirR = zro ? 1.0 : dirR; dir.x = zro ? 1.0 : dir.x; dir *= vec2(dirR);
    len = len * 0.5; len *= len;
    float stretch = (dir.x * dir.x + dir.y * dir.y) / max(abs(dir.x), abs(dir.y));
    vec2 len2 = vec2(1.0 + (stretch - 1.0) * len, 1.0 - 0.5 * len);
    float lob = 0.5 + ((0.25 - 0.04) - 0.5) * len, clp = 1.0 / lob;
    vec3 min4 = min(min(f, g), min(j, k)), max4 = max(max(f, g), max(j, k));
    vec3 aC = vec3(0.0); float aW = 0.0;
    easuTap(aC, aW, vec2( 0.0, -1.0) - pp, dir, len2, lob, clp, b);
    easuTap(aC, aW, vec2( 1.0, -1.0) - pp, dir, len2, lob, clp, c);
    easuTap(aC, aW, vec2(-1.0,  1.0) - pp, dir, len2, lob, clp, i);
    easuTap(aC, aW, vec2( 0.0,  1.0) - pp, dir, len2, lob, clp, j);
    easuTap(aC, aW, vec2( 0.0,  0.0) - pp, dir, len2, lob, clp, f);
    easuTap(aC, aW, vec2(-1.0,  0.0) - pp, dir, len2, lob, clp, e);
    easuTap(aC, aW, vec2( 1.0,  1.0) - pp, dir, len2, lob, clp, k);
    easuTap(aC, aW, vec2( 2.0,  1.0) - pp, dir, len2, lob, clp, l);
    easuTap(aC, aW, vec2( 2.0,  0.0) - pp, dir, len2, lob, clp, h);
    easuTap(aC, aW, vec2( 1.0,  0.0) - pp, dir, len2, lob, clp, g);
    easuTap(aC, aW, vec2( 1.0,  2.0) - pp, dir, len2, lob, clp, o);
    easuTap(aC, aW, vec2( 0.0,  2.0) - pp, dir, len2, lob, clp, n);
    return min(max4, max(min4, aC / aW));
}
vec3 fsr(vec2 p)
{
    vec2 s = 1.0 / outScale;
    vec3 e = easu(p), b = easu(p + vec2(0.0, -s.y)), d = easu(p + vec2(-s.x, 0.0)), f = easu(p + vec2(s.x, 0.0)), h = easu(p + vec2(0.0, s.y));
    vec3 mn4 = min(min(b, d), min(f, h)), mx4 = max(max(b, d), max(f, h));
    vec3 hitMin = min(mn4, e) / (4.0 * max(mx4, vec3(1e-4)));
    vec3 hitMax = (vec3(1.0) - max(mx4, e)) / min(4.0 * mn4 - vec3(4.0), vec3(-1e-4));
    vec3 lobeRGB = max(-hitMin, hitMax);
    float lobe = max(-0.1875, min(min(lobeRGB.r, min(lobeRGB.g, lobeRGB.b)), 0.0)) * exp2(-0.2);
    return clamp((lobe * (b + d + f + h) + e) / (4.0 * lobe + 1.0), 0.0, 1.0);
}
void main()
{
    vec2 p = vec2(fragTexCoord.x * texSize.x, (1.0 - fragTexCoord.y) * texSize.y);
    p = clamp(p, bounds.xy, bounds.zw - 0.001);
    ivec2 ip = ivec2(floor(p)); vec2 fp = p - floor(p);
    vec3 rgb;
    if (mode == 1) rgb = xbr(ip, fp);
    else if (mode == 2) rgb = scale3x(ip, fp);
    else rgb = fsr(p);
    vec4 c = vec4(rgb, 1.0) * colDiffuse * fragColor;
    if (vibrance > 0.0)
    {
        float mx = max(c.r, max(c.g, c.b)), mn = min(c.r, min(c.g, c.b));
        float l = dot(c.rgb, vec3(0.299, 0.587, 0.114));
        c.rgb = clamp(mix(vec3(l), c.rgb, 1.0 + vibrance * (1.0 - (mx - mn))), 0.0, 1.0);
    }
    finalColor = c;
}";
    /// <summary>
    /// The scaler shader is compiled at most once (_scalerTried); if compiling fails, the pixel-art
    /// and FSR modes fall back to the plain path.
    /// </summary>
    private static Shader _scaler;
    private static bool _scalerTried, _scalerOk;
    private static int _slTexSize, _slBounds, _slOutScale, _slMode, _slVib;

    private static void PresentScanlines(GameConfig gc, Rectangle d)
    {
        if (gc.FilterEffects == FilterEffects.Scanlines)
        {
            float ps = d.Height / _content.H;
            for (int line = 0; line < _content.H; line++)
            {
                int fr = (int)Math.Round(line * ps + ps * 0.6f);
                int to = (int)Math.Round((line + 1) * ps);
                if (to > fr) DrawRectangle((int)d.X, (int)d.Y + fr, (int)d.Width, to - fr, new(0, 0, 0, 110));
            }
        }
    }

    /// <summary>Render texture -> screen: nearest-neighbour or bilinear scaling plus the optional
    /// pixel-art scalers, sharp bilinear, vibrance and scanlines.</summary>
    private static unsafe void Present(Texture2D tex, Color tint)
    {
        GameConfig gc = GameConfig.Current;
        // Widescreen presentation is chosen by the texture passed in, so a 4:3 texture is still
        // shown as 4:3 while widescreen mode is on.
        bool wide = IsWide(tex); int e = wide ? _wideE : 0;
        _lastPresentedWide = wide;
        Rectangle d = wide ? WideDst(e) : DstRect, s = wide ? WideSrc(e) : SrcRect;
        // Virtual width of the source, including both side extensions, used to work out screen
        // pixels per virtual pixel.
        int vw = _content.W + 2 * e;
        bool sharp = gc.FilterScaling == FilterScaling.SharpBilinear;
        bool vib = gc.FilterEffects == FilterEffects.Vibrance;
        // A pixel-art filter takes precedence over FSR: 1 is xBR, 2 is Scale3x, 3 is FSR and 0 is
        // none.
        int mode = gc.FilterPixelArt == FilterPixelArt.XBR ? 1 : gc.FilterPixelArt == FilterPixelArt.Scale3x ? 2
                 : gc.FilterScaling == FilterScaling.FSR ? 3 : 0;
        if (mode > 0 && !_scalerTried)
        {
            _scalerTried = true;
            _scaler = LoadShaderFromMemory(null, ScalerFs);
            _scalerOk = IsShaderValid(_scaler);
            // Without a valid shader the flags stay set, and each frame falls through to the
            // bilinear or point path below.
            if (!_scalerOk) Console.WriteLine("ERROR: ScalerFs (XBR/Scale3x/FSR) no compilo; filtros de escalado sin efecto");
            else
            {
                _slTexSize = GetShaderLocation(_scaler, "texSize"); _slBounds = GetShaderLocation(_scaler, "bounds");
                _slOutScale = GetShaderLocation(_scaler, "outScale"); _slMode = GetShaderLocation(_scaler, "mode");
                _slVib = GetShaderLocation(_scaler, "vibrance");
            }
        }
        if (mode > 0 && _scalerOk)
        {
            // The scaler shader reads exact texels itself, so the texture is switched back to
            // point filtering whatever an earlier frame set.
            SetTextureFilter(tex, TextureFilter.Point);
            float* tsz = stackalloc float[] { tex.Width, tex.Height };
            // bounds = source rect in virtual coords (x0, y0, x1, y1 with y0 top).
            float* bnd = stackalloc float[] { _content.X0, _content.Y0, _content.X0 + vw, _content.Y0 + _content.H };
            // Screen pixels per virtual pixel on each axis; the FSR sharpening pass samples its
            // neighbours 1 / outScale apart.
            float* osc = stackalloc float[] { d.Width / vw, d.Height / _content.H };
            float v = vib ? VibranceAmount : 0f;
            SetShaderValue(_scaler, _slTexSize, tsz, ShaderUniformDataType.Vec2);
            SetShaderValue(_scaler, _slBounds, bnd, ShaderUniformDataType.Vec4);
            SetShaderValue(_scaler, _slOutScale, osc, ShaderUniformDataType.Vec2);
            SetShaderValue(_scaler, _slMode, &mode, ShaderUniformDataType.Int);
            SetShaderValue(_scaler, _slVib, &v, ShaderUniformDataType.Float);
            BeginShaderMode(_scaler);
            DrawTexturePro(tex, s, d, Vector2.Zero, 0, tint);
            EndShaderMode();
            // Scanlines go over the scaled image after the shader has ended, on both paths.
            PresentScanlines(gc, d);
            return;
        }
        // Sharp bilinear also needs bilinear sampling: its shader moves the coordinates so that
        // hardware blending covers only about one screen pixel at each texel edge.
        SetTextureFilter(tex, gc.FilterScaling == FilterScaling.Bilinear || sharp ? TextureFilter.Bilinear : TextureFilter.Point);
        bool fx = sharp || vib;
        if (fx && !_postLoaded)
        {
            // Loaded once; if it fails to compile, IsShaderValid stays false and frames are drawn
            // without the effect.
            _post = LoadShaderFromMemory(null, PostFs); _postLoaded = true;
            _locTexSize = GetShaderLocation(_post, "texSize"); _locSharp = GetShaderLocation(_post, "sharpScale");
            _locVib = GetShaderLocation(_post, "vibrance");
        }
        if (fx && IsShaderValid(_post))
        {
            float* tsz = stackalloc float[] { tex.Width, tex.Height };
            // sharpScale is screen pixels per virtual pixel. The shader keeps each texel flat
            // except for a border of 0.5 / s, where it blends.
            float sharpScale = sharp ? d.Width / vw : 0f;
            float vibrance = vib ? VibranceAmount : 0f;
            SetShaderValue(_post, _locTexSize, tsz, ShaderUniformDataType.Vec2);
            SetShaderValue(_post, _locSharp, &sharpScale, ShaderUniformDataType.Float);
            SetShaderValue(_post, _locVib, &vibrance, ShaderUniformDataType.Float);
            BeginShaderMode(_post);
            DrawTexturePro(tex, s, d, Vector2.Zero, 0, tint);
            EndShaderMode();
        }
        else DrawTexturePro(tex, s, d, Vector2.Zero, 0, tint);
        PresentScanlines(gc, d);
    }

    /// <summary>Three states: windowed, fullscreen 4:3 with black bars, widescreen 16:9.</summary>
    private static void ApplyFullscreen(FullscreenMode m)
    {
        // Both fullscreen modes are borderless windowed; the window state is toggled only when it
        // differs from what is wanted.
        bool want = m != FullscreenMode.No, borderless = IsWindowState(ConfigFlags.BorderlessWindowMode);
        if (want != borderless) ToggleBorderlessWindowed();
        _fs = m;
        // Leaving fullscreen restores the window to content size times 3.
        if (!want) SetWindowSize(_content.W * DisplayScale, _content.H * DisplayScale);
    }

    private static void ApplyRemoveBorders(bool on)
    {
        // Changes the shown part of the frame; in fullscreen the window keeps its size, and
        // DstRect rescales the new content into it.
        _content = GameConfig.ContentRect(on);
        if (_fs == FullscreenMode.No)
            SetWindowSize(_content.W * DisplayScale, _content.H * DisplayScale);
    }

    private static void EnsureMenuFont()
    {
        menuBg ??= new MenuBackground(_originalDir);
        // The font is built with the background's palette, so the background has to exist first.
        menuFont ??= new MenuFont(_originalDir, menuBg.Palette);
    }

    private static void DrawFpsCounter()
    {
        if (!GameConfig.Current.ShowFps || _fpsShown <= 0) return;
        EnsureMenuFont();
        Rectangle d = DstRect;
        // Text scale grows with the display: at scale 3 it is 960 / 960 * 2 = 2, and in a
        // 1440-wide fullscreen rectangle it is 3.
        int step = Math.Max(1, (int)Math.Round(d.Width / (_content.W * DisplayScale) * 2f));
        string s = _fpsShown.ToString();
        // In widescreen the wide image starts at screen column 0, so the counter is placed there
        // rather than at the 4:3 rectangle's left edge.
        int x = _fs == FullscreenMode.Widescreen ? 0 : (int)d.X, y = (int)d.Y + 4 * step;
        // A black copy offset by one step to the right and down acts as a shadow under the white
        // text.
        menuFont.PrintPx(x + step, y + step, s, 0, Color.Black, step);
        menuFont.PrintPx(x, y, s, 0, Color.White, step);
    }

    private static unsafe Color[] ImagePixels(Image img)
    {
        Color* p = LoadImageColors(img);
        var c = new Color[img.Width * img.Height];
        // Copies the colours into a managed array so the raylib buffer can be freed straight away.
        for (int i = 0; i < c.Length; i++) c[i] = p[i];
        UnloadImageColors(p);
        return c;
    }

    private static unsafe void UpdateTextureColors(Texture2D tex, Color[] px)
    {
        // The array is pinned for the upload; its length has to match the texture's pixel count.
        fixed (Color* p = px) UpdateTexture(tex, p);
    }

    internal static void RevealWindow()
    {
        // Shows the window only once, the first time it is called after a hidden start.
        if (!_hiddenPending) return;
        _hiddenPending = false;
        ClearWindowState(ConfigFlags.HiddenWindow);
    }

    /// <summary>Saves the screen to PNG just before the present (flushes the batch first).</summary>
    private static void PresentShot()
    {
        if (_presentShot == null) return;
        // The batch is flushed so that everything drawn so far is in the framebuffer before it is
        // read.
        Rlgl.DrawRenderBatchActive();
        Image cap = LoadImageFromScreen();
        ExportImage(cap, _presentShot);
        UnloadImage(cap);
    }

    private static void FinishCapture(ref Image cap)
    {
        // Crops to the shown content and scales it by 3 with nearest neighbour, so captures match
        // the windowed size whatever the display mode.
        ImageCrop(ref cap, new(_content.X0, _content.Y0, _content.W, _content.H));
        ImageResizeNN(ref cap, _content.W * DisplayScale, _content.H * DisplayScale);
    }

    private static void ExportCapture(Texture2D tex, string path)
    {
        Image shot = LoadImageFromTexture(tex);
        // Render textures come back upside down, so the image is flipped before cropping.
        ImageFlipVertical(ref shot);
        FinishCapture(ref shot);
        ExportImage(shot, path);
        UnloadImage(shot);
    }

    /// <summary>
    /// Self-test of Menu navigation and of JoyRedefiner; prints a line per check and returns the
    /// failure count, which Main uses as the exit code.
    /// </summary>
    private static int TestMenuNav()
    {
        int fails = 0;
        void OK(string n, bool ok) { Console.WriteLine((ok ? "OK   " : "FAIL ") + n); if (!ok) fails++; }
        var m = new Menu(0);
        OK("inicio Main fila 0", m.Current == Menu.Screen.Main && m.Row == 0);
        // Nav takes (up, down, activate); down stops at the last main row (2) rather than
        // wrapping.
        m.Nav(false, true, false); OK("abajo -> fila 1", m.Row == 1);
        m.Nav(false, true, false); OK("abajo -> fila 2", m.Row == 2);
        m.Nav(false, true, false); OK("abajo en ultima fila se queda en 2", m.Row == 2);
        m.Nav(true, false, false); OK("arriba -> fila 1", m.Row == 1);
        m.Nav(false, false, true);
        OK("activar fila 1 -> Options fila 0",
           m.Current == Menu.Screen.Options && m.Row == 0
           && !m.StartGame);
        // Options shows four rows, the ids 1, 3, 4 and 5 (difficulty, music, sfx and exit).
        OK("Options: filas visibles (redefine keys y controls ocultas)",
           m.Rows == 4 && Menu.VisibleOptionRows.SequenceEqual(new[] { 1, 3, 4, 5 }));
        for (int i = 0; i < 7; i++) m.Nav(false, true, false);
        OK("abajo x7 en Options -> ultima fila (3 = exit)", m.Row == 3);
        m.Nav(false, false, true);
        OK("activar exit -> Main fila 0", m.Current == Menu.Screen.Main && m.Row == 0);
        m.Nav(false, false, true);
        OK("activar fila 0 -> StartGame", m.StartGame);
        var m2 = new Menu(0); m2.Nav(false, true, false); m2.Nav(false, true, false); m2.Nav(false, false, true);
        OK("activar fila 2 -> ExitToDos", m2.ExitToDos);
        var m3 = new Menu(0); m3.Nav(false, true, false);
        // When activate arrives in the same frame as up and down, it wins and Nav returns true;
        // without an activation Nav returns false.
        bool switched = m3.Nav(true, true, true);
        OK("activar consume up/down del mismo fotograma (Main f1 -> Options f0)",
           switched && m3.Current == Menu.Screen.Options && m3.Row == 0);
        OK("sin activar no consume", !m3.Nav(true, false, false));
        // On Options, activating rows 0..2 changes difficulty (mod 3), music or sfx once, without
        // moving the selected row.
        m3.Row = 0; int d0 = m3.Difficulty; m3.Nav(false, true, true);
        OK("difficulty: cambia 1 vez, fila no se mueve", m3.Difficulty == (d0 + 1) % 3 && m3.Row == 0);
        m3.Row = 1; bool mu0 = m3.MusicOn; m3.Nav(false, true, true);
        OK("music: alterna 1 vez, fila no se mueve", m3.MusicOn != mu0 && m3.Row == 1);
        m3.Row = 2; bool sf0 = m3.SfxOn; m3.Nav(false, true, true);
        OK("sfx: alterna 1 vez, fila no se mueve", m3.SfxOn != sf0 && m3.Row == 2);
        // Option id 0 is hidden in the list but can still be activated directly, which opens
        // keyboard redefinition.
        m3.ActivateOption(0);
        OK("redefine keys (oculta; codigo conservado, sin mando): abre Redef", m3.Redef != null && m3.JoyRedef == null);
        var jcfg = new ControllerConfig(); var jr = new JoyRedefiner(jcfg);
        // The redefiner ignores the first frame and any held button; a press counts only after it
        // has seen no button down. Button numbers follow raylib's GamepadButton, so 7 is
        // RightFaceDown and 8 is RightFaceLeft.
        OK("jr: fotograma de apertura con boton 7 ignorado", !jr.Tick(true, 7) && jr.Index == 0);
        OK("jr: boton aun mantenido -> ignorado", !jr.Tick(true, 0) && !jr.Tick(true, 7) && jr.Index == 0);
        OK("jr: soltado (sin boton) no registra", !jr.Tick(false, 0) && jr.Index == 0);
        OK("jr: boton 7 -> fire", jr.Tick(false, 7) && jr.Index == 1 && jcfg.PadFire == GamepadButton.RightFaceDown);
        // A button already given to fire is rejected for jump, and Index stays at 1.
        OK("jr: mismo boton rechazado en jump", !jr.Tick(true, 7) && jr.Index == 1);
        OK("jr: boton 8 -> jump, Done", jr.Tick(true, 8) && jr.Done && jcfg.PadJump == GamepadButton.RightFaceLeft);
        Console.WriteLine(fails == 0 ? "MENU-NAV PASS" : "MENU-NAV FAIL " + fails);
        return fails;
    }

    private static void TestController()
    {
        int bad = 0;
        static void T(string name, PadType exp, ref int bad)
        {
            // Detect maps device names, including vendor:product ids, to a pad type; an unknown or
            // empty name gives Compatible.
            var r = ControllerConfig.Detect(name);
            if (r != exp) bad++;
            Console.WriteLine($"{(r == exp ? "ok " : "FAIL")} \"{name}\" -> {ControllerConfig.Label(r)}");
        }
        T("Sony Interactive Entertainment Wireless Controller", PadType.Sony, ref bad);
        T("PS4 Controller", PadType.Sony, ref bad);
        T("DualSense", PadType.Sony, ref bad);
        T("054c:09cc", PadType.Sony, ref bad);
        T("Xbox 360 Controller", PadType.Microsoft, ref bad);
        T("Microsoft X-Box One pad", PadType.Microsoft, ref bad);
        T("XInput Gamepad", PadType.Microsoft, ref bad);
        T("Generic USB Joystick", PadType.Compatible, ref bad);
        T("", PadType.Compatible, ref bad);
        // Round trip of the file + button actions against GamepadButton.
        string dir = System.IO.Path.Combine(FindProjectRoot(), "TMP");
        System.IO.Directory.CreateDirectory(dir);
        string p = System.IO.Path.Combine(dir, "Controller_test.cfg");
        // The file is deleted first so that LoadOrCreate has to write the defaults, which are then
        // checked.
        System.IO.File.Delete(p);
        var c = ControllerConfig.LoadOrCreate(p);
        Console.WriteLine($"creado={System.IO.File.Exists(p)} defaults={string.Join(",", c.Keys)} fire={c.PadFire} jump={c.PadJump} joy={c.UseJoystick}");
        if (!(System.IO.File.Exists(p) && c.Keys[0] == KeyboardKey.Left && c.Keys[4] == KeyboardKey.LeftControl
              && c.Keys[5] == KeyboardKey.LeftAlt && c.PadFire == GamepadButton.RightFaceLeft
              && c.PadJump == GamepadButton.RightFaceDown)) bad++;
        c.Keys[4] = KeyboardKey.X;      // fire = X
        c.UseJoystick = true; c.JoystickIndex = 2;
        c.PadFire = GamepadButton.RightFaceUp;
        c.Save();
        var r2 = ControllerConfig.LoadOrCreate(p);
        Console.WriteLine($"releido fire={r2.Keys[4]} joy={r2.UseJoystick} idx={r2.JoystickIndex} padFire={r2.PadFire}");
        if (!(r2.Keys[4] == KeyboardKey.X && r2.UseJoystick && r2.JoystickIndex == 2
              && r2.PadFire == GamepadButton.RightFaceUp)) bad++;
        Console.WriteLine($"nombres: {ControllerConfig.ButtonName(PadType.Sony, GamepadButton.RightFaceLeft)}/{ControllerConfig.ButtonName(PadType.Sony, GamepadButton.RightFaceDown)} {ControllerConfig.ButtonName(PadType.Microsoft, GamepadButton.RightFaceLeft)}/{ControllerConfig.ButtonName(PadType.Microsoft, GamepadButton.RightFaceDown)} {ControllerConfig.ButtonName(PadType.Compatible, GamepadButton.RightFaceLeft)}");
        // The hook returns a fixed reading, so one Step produces a known set of flags and an edge
        // count.
        var cm = new ControlMap { UseJoystick = true,
            JoystickHook = () => (239, true, 10, 128, 128, 128) };
        cm.Step();
        Console.WriteLine($"controlmap: izq={cm.Flags[0]} der={cm.Flags[2]} disparo={cm.Flags[8]} salto={cm.Flags[10]} flanco={cm.Edge}");
        if (!(cm.Flags[0] == 1 && cm.Flags[2] == 0 && cm.Flags[8] == 1 && cm.Flags[10] == 0 && cm.Edge == 1)) bad++;
        Console.WriteLine(bad == 0 ? "TEST OK" : $"TEST FALLO ({bad})");
    }

    public static string FindProjectRoot()
    {
        // Walks up from the program folder to the first ancestor that has an Original subfolder,
        // and throws when the root is reached without one.
        for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(Path.Combine(dir, "Original"))) return dir;
        throw new DirectoryNotFoundException("No se encontró la carpeta Original");
    }

    /// <summary>
    /// COOLSPOT_ROOT, when set, takes precedence over searching.
    /// </summary>
    private static string RootDir() => Environment.GetEnvironmentVariable("COOLSPOT_ROOT") ?? FindProjectRoot();

    private static string ZxBum() => Path.Combine(RootDir(), "Original", "zx.bum");

    /// <summary>Feeds the keyboard state into the scan bytes the original key handler reads.</summary>
    private static void FeedScanBytes(ControlMap cm, HashSet<byte> held)
    {
        // Each distinct scan code is handled once, so keys that share a code, such as the two
        // Control keys, produce a single press.
        foreach (byte sc in ScanMap.Select(m => m.Scan).Distinct())
        {
            // A shared code stays down while any of its keys is held.
            bool down = ScanMap.Any(m => m.Scan == sc && IsKeyDown(m.Key));
            // held ensures exactly one make code per press and one break code (bit 7 set, for
            // example 0x9D for Control) per release.
            if (down && held.Add(sc)) cm.OnScanByte(sc);
            else if (!down && held.Remove(sc)) cm.OnScanByte((byte)(sc | 0x80));
        }
    }

    private static bool ValidHandle(nint h) => h != IntPtr.Zero && h != new IntPtr(-1);

    private static void EnsureConsole(string[] args)
    {
        // Only with arguments on Windows, where tests print to the console.
        if (args.Length == 0 || !OperatingSystem.IsWindows()) return;
        if (ValidHandle(GetStdHandle(StdOutputHandle)) && ValidHandle(GetStdHandle(StdErrorHandle))) return;
        // Attaches to the parent's console when there is one, otherwise creates a new one.
        if (!AttachConsole(-1)) AllocConsole();
        foreach (int std in new[] { StdOutputHandle, StdErrorHandle })
        {
            if (ValidHandle(GetStdHandle(std))) continue;
            // Opens the console output device with read/write access, shared read and write, and
            // open-existing, for whichever standard handle is still missing.
            var stream = new FileStream(new SafeFileHandle(CreateFile("CONOUT$", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero), true), FileAccess.Write);
            // AutoFlush makes each line appear at once, even if the process later ends through
            // Environment.Exit.
            var writer = new StreamWriter(stream) { AutoFlush = true };
            if (std == StdOutputHandle) Console.SetOut(writer); else Console.SetError(writer);
        }
    }

    public static void Main(string[] args)
    {
        EnsureConsole(args);
        bool seeded = false;
        // --seed is read before dispatch, so self-tests and the game both use the fixed seed;
        // without it RunGame seeds from the clock.
        int seedArg = Array.IndexOf(args, "--seed");
        if (seedArg >= 0 && seedArg + 1 < args.Length && uint.TryParse(args[seedArg + 1], out uint seed))
        {
            EntityUpdater.SeedFixed(seed);
            seeded = true;
        }
        // Returns the argument that follows flag.
        string ArgAfter(string flag) => args[Array.IndexOf(args, flag) + 1];

        // Only the first matching switch runs; tests that return a failure count pass it to
        // Environment.Exit, and any other argument list starts the game.
        if (args.Contains("--test-config"))
            Environment.Exit(GameConfig.SelfTest(Path.Combine(AppContext.BaseDirectory, "Config.cfg")));
        else if (args.Contains("--test-interp"))
            Environment.Exit(Interp.SelfTest());
        else if (args.Contains("--test-timing"))
            Environment.Exit(FixedStepper.SelfTest());
        else if (args.Contains("--test-controller"))
            TestController();
        else if (args.Contains("--test-menu-interp"))
            Environment.Exit(MenuScene.SelfTestInterp(Path.Combine(RootDir(), "Original")));
        else if (args.Contains("--test-overlay"))
            Environment.Exit(OptionsOverlay.SelfTest(Path.Combine(FindProjectRoot(), "TMP")));
        else if (args.Contains("--test-launcher"))
            Environment.Exit(Launcher.SelfTest(GameFiles.Dir, Path.Combine(FindProjectRoot(), "TMP")));
        else if (args.Contains("--gen-launcher-assets"))
            Environment.Exit(LauncherAssets.Generate(GameFiles.Dir, Path.Combine(FindProjectRoot(), "CoolSpotPort", "Assets")));
        else if (args.Contains("--test-menu-nav"))
            Environment.Exit(TestMenuNav());
        else if (args.Contains("--test-shothit"))
            new EntityUpdater(File.ReadAllBytes(ArgAfter("--test-shothit")), new EntityHeap()).SelfTestShotHit();
        else if (args.Contains("--test-pending-types"))
        {
            new EntityUpdater(File.ReadAllBytes(ArgAfter("--test-pending-types")), new EntityHeap()).SelfTestPendingTypes();
            var g = new GameState(ArgAfter("--test-pending-types"), 0, -1);
            g.Logic.SelfTestHit935B_934E(g.PlayerOff);
        }
        else if (args.Contains("--test-hit915b"))
            new EntityUpdater(File.ReadAllBytes(ArgAfter("--test-hit915b")), new EntityHeap()).SelfTestHit915B();
        else if (args.Contains("--test-hit91bf"))
            new EntityUpdater(File.ReadAllBytes(ArgAfter("--test-hit91bf")), new EntityHeap()).SelfTestHit91BF();
        else if (args.Contains("--test-hit9620"))
        {
            var g = new GameState(ArgAfter("--test-hit9620"), 0, -1);
            g.Logic.SelfTestHit9620(g.PlayerOff);
        }
        else if (args.Contains("--test-contact-level0"))
        {
            var g = new GameState(ZxBum(), 0, -1);
            g.Updater.SelfTestContactLevel0(g.PlayerOff);
        }
        else if (args.Contains("--test-live-contact"))
            TestLiveContact();
        else if (args.Contains("--test-score92e8"))
        {
            var g = new GameState(ArgAfter("--test-score92e8"), 0, -1);
            g.Logic.SelfTestScore92E8(g.PlayerOff);
        }
        else if (args.Contains("--test-death"))
            TestDeath();
        else if (args.Contains("--test-pause-transition"))
            TestPauseTransition();
        else if (args.Contains("--test-levelend"))
            TestLevelEnd();
        else if (args.Contains("--test-sprites-levels"))
            TestSpritesLevels();
        else if (args.Contains("--test-handlers-levels"))
            TestHandlersLevels();
        else if (args.Contains("--test-bonus-levels"))
            TestBonusLevels();
        else if (args.Contains("--test-kill-level0"))
            new GameState(ZxBum(), 0, -1).Updater.SelfTestKillLevel0();
        else if (args.Contains("--test-inputmask"))
            new GameState(ZxBum(), 0, -1).Logic.SelfTestInputMask();
        else if (args.Contains("--test-sound"))
            TestSound();
        else if (args.Contains("--test-music"))
            TestMusic();
        else if (args.Contains("--test-physics"))
            PlayerPhysics.RunTest();
        else if (args.Contains("--test-entities"))
            Entities.RunTest(ZxBum());
        else if (args.Contains("--inventory-handlers"))
            Inventory.Run(ZxBum());
        else if (args.Contains("--test-obt"))
            ObjectTable.RunTest(RootDir());
        else if (args.Contains("--test-debris"))
            Entities.RunDebrisTest(ZxBum());
        else if (args.Contains("--test-scroll"))
            Entities.RunScrollTest(ZxBum());
        else if (args.Contains("--test-cam99e7"))
            Entities.RunCam99E7Test(ZxBum());
        else if (args.Contains("--test-update"))
        {
            int idx = Array.IndexOf(args, "--test-update");
            // The step count defaults to 10 when no number follows the switch.
            int steps = idx + 1 < args.Length && int.TryParse(args[idx + 1], out int n) ? n : 10;
            Entities.RunUpdateTest(ZxBum(), steps, 0, 0);
        }
        else if (args.Contains("--test-tiles"))
            TestTiles();
        else if (args.Contains("--test-player"))
            TestPlayer(args);
        else
            RunGame(args, seeded);
    }

    /// <summary>
    /// Spawns object 86 at the player's position and prints the player's state and every matching
    /// block for 14 idle steps.
    /// </summary>
    private static void TestLiveContact()
    {
        var g = new GameState(ZxBum(), 0, -1);
        g.Updater.Difficulty41D7 = 1;
        g.Logic.Reset_140A();
        ushort pOff = g.PlayerOff;
        ushort px = g.Heap.Rd16(pOff + 14), py = g.Heap.Rd16(pOff + 16);
        var entry = new byte[8];
        // The spawn entry is an 8-byte zeroed buffer.
        g.Updater.SpawnObjectEntry(entry, 0, 86, px, py);
        for (int step = 0; step < 14; step++)
        {
            g.Step(false, false, false, false, false, false, null);
            Console.WriteLine($"paso {step}: vidas={g.Updater.RdCs(16891)} +46={g.Heap.Rd16(pOff + 70):X} jug box +16..1C={g.Heap.Rd16(pOff + 22):X4},{g.Heap.Rd16(pOff + 24):X4},{g.Heap.Rd16(pOff + 26):X4},{g.Heap.Rd16(pOff + 28):X4} pos=({g.Heap.Rd16(pOff + 14)},{g.Heap.Rd16(pOff + 16)})");
            // Blocks are walked from the offset in the low 11 bits of word 0; each header's low 11
            // bits give the block size, and bit 15 is tested before printing.
            ushort blk = (ushort)(g.Heap.Rd16(0) & 0x7FF);
            for (int n = 1; n < g.Heap.NUsed; n++)
            {
                ushort hdr = g.Heap.Rd16(blk);
                if ((hdr & 0x8000) != 0 && g.Heap.Rd16(blk + 8) == 0x9649)
                    Console.WriteLine($"   blk@{blk:X3} +6={g.Heap.Rd16(blk + 6):X4} +8={g.Heap.Rd16(blk + 8):X4} +C={g.Heap.Rd16(blk + 12):X4} +1E={g.Heap.Rd16(blk + 30):X4} pos=({g.Heap.Rd16(blk + 14)},{g.Heap.Rd16(blk + 16)}) box={g.Heap.Rd16(blk + 22):X4},{g.Heap.Rd16(blk + 24):X4},{g.Heap.Rd16(blk + 26):X4},{g.Heap.Rd16(blk + 28):X4} f28={g.Heap.Rd16(blk + 40):X4}");
                blk = (ushort)(blk + (hdr & 0x7FF));
            }
        }
        foreach (string stub in g.Logic.Stubs) Console.WriteLine("stub: " + stub);
    }

    /// <summary>
    /// Checks three death paths (energy, time, and out of lives with and without a continue),
    /// including their exact step counts.
    /// </summary>
    private static void TestDeath()
    {
        int ok = 0, fail = 0;
        void Check(string n, bool c)
        {
            Console.WriteLine((c ? "OK   " : "FALLO ") + n);
            if (c) ok++; else fail++;
        }
        GameState NewGame()
        {
            var ng = new GameState(ZxBum(), 0, -1);
            ng.Hud = new Hud(ng.Updater, null, Path.Combine(RootDir(), "Original"), 3);
            return ng;
        }
        void Idle(GameState s) => s.Step(false, false, false, false, false, false, null);

        GameState g = NewGame();
        // Twenty steps with the second input flag held, to move the player away from the start
        // point read at 16867 and 16869.
        for (int i = 0; i < 20; i++) g.Step(false, true, false, false, false, false, null);
        ushort startX = g.Updater.RdCs(16867), startY = g.Updater.RdCs(16869);
        Check("el jugador se ha movido del inicio", (ushort)g.CurrentX != startX);
        ushort lives = g.Updater.RdCs(16889);
        // Writing 0xFFFF at 16895 starts the death sequence on the next step.
        g.Updater.WrCs(16895, 0xFFFF);
        Idle(g);
        Check("muerte: estado Dying (9F12), jugador con handler 9FE2 en (0x90,0x58), cam 0",
            g.Dying && g.DyingTimeout && g.Heap.Rd16(g.PlayerOff + 6) == 0x9FE2 && g.Heap.Rd16(g.PlayerOff + 14) == 0x90
            && g.Heap.Rd16(g.PlayerOff + 16) == 0x58 && g.Updater.Cam744 == 0);
        Check("muerte por energia ([41DB]!=0): anim del jugador = 4D36 (9DE6) y vidas sin cambio hasta el fin",
            g.Heap.Rd16(g.PlayerOff + 38) == 0x4D36 && g.Updater.RdCs(16889) == lives);
        int steps = 0;
        ushort frame0 = g.Heap.Rd16(g.PlayerOff + 40);
        bool advanced = false;
        // The cap of 2000 steps keeps a sequence that never ends from hanging the test.
        while (g.Dying && steps < 2000)
        {
            Idle(g);
            steps++;
            if (g.Heap.Rd16(g.PlayerOff + 40) != frame0) advanced = true;
        }
        Console.WriteLine($"  animacion de muerte: {steps} pasos logicos ({steps * 3 / 70d:F2} s), frame inicial 0x{frame0:X}");
        Check("muerte: la animacion dura >1 paso y termina por [41D5]!=0 (589A op19)", steps > 1 && steps < 2000 && !g.Dying);
        Check("muerte: frames de la animacion avanzan", advanced);
        // The energy death with lives left is expected to last exactly 103 logic steps (about 4.4
        // s at 70/3 per second).
        Check($"muerte por energia con vidas (4D36): 103 pasos logicos (real {steps})", steps == 103);
        Check($"vidas {lives} -> {g.Updater.RdCs(16889)}", g.Updater.RdCs(16889) == lives - 1);
        Check($"reaparece en el inicio ({g.CurrentX},{g.CurrentY}) esperado ({startX},{startY})",
            (ushort)g.CurrentX == startX && (ushort)g.CurrentY == startY);
        Check("[41FF]=0, energia 7, GameOver=false", g.Updater.RdCs(16895) == 0 && g.Updater.RdCs(16891) == 7 && !g.GameOver);
        Check("tiempo [41DB] = tiempo del nivel", g.Updater.RdCs(16859) != 0);
        for (int i = 0; i < 20; i++) Idle(g);
        // Zeroing the value at 16859 takes the time-out branch, which uses another animation and
        // is expected to last 106 steps.
        g.Updater.WrCs(16859, 0);
        Idle(g);
        Check("fin de tiempo ([41DB]==0): Dying rama 9E15, anim 50F2",
            g.Dying && !g.DyingTimeout && g.Heap.Rd16(g.PlayerOff + 38) == 0x50F2);
        int timeSteps = 0;
        while (g.Dying && timeSteps < 2000) { Idle(g); timeSteps++; }
        Console.WriteLine($"  animacion de fin de tiempo: {timeSteps} pasos logicos ({timeSteps * 3 / 70d:F2} s)");
        Check("fin de tiempo: la animacion termina por [41D5]!=0", timeSteps > 1 && timeSteps < 2000 && !g.Dying);
        Check($"muerte por tiempo (589A, 9E15): 106 pasos logicos (real {timeSteps})", timeSteps == 106);
        Check($"fin de tiempo: vidas {g.Updater.RdCs(16889)}", g.Updater.RdCs(16889) == lives - 2);
        // With the value at 16889 at 0, the next death has to pass through EndKind 1 before
        // GameOver and FadeOut are set, and the value ends at -1.
        g.Updater.WrCs(16889, 0);
        g.Updater.WrCs(16895, 0xFFFF);
        Idle(g);
        int deathSteps = 0, endSteps = 0;
        bool sawEnd = false;
        for (int i = 0; g.Dying && i < 5000; i++)
        {
            if (g.EndKind == 1) { sawEnd = true; endSteps++; }
            else deathSteps++;
            Idle(g);
        }
        Console.WriteLine($"  muerte {deathSteps} pasos, animacion de fin de partida (9E72): {endSteps} pasos ({endSteps * 3 / 70d:F2} s)");
        Check("0 vidas + muerte sin continues -> animacion de fin de partida (EndKind 1) y luego GameOver + FadeOut",
            sawEnd && endSteps > 1 && endSteps < 5000 && g.GameOver && g.FadeOut && (short)g.Updater.RdCs(16889) == -1);

        GameState cont = NewGame();
        for (int i = 0; i < 5; i++) Idle(cont);
        // Writing 2 at 16913 makes the continue screen (EndKind 2) appear; afterwards that value
        // must drop to 1 and the value at 16889 must be 3.
        cont.Updater.WrCs(16913, 2);
        cont.Updater.WrCs(16875, 5);
        cont.Updater.WrCs(16889, 0);
        cont.Updater.WrCs(16895, 0xFFFF);
        Idle(cont);
        int dSteps = 0, contSteps = 0;
        for (int i = 0; cont.Dying && i < 5000; i++)
        {
            if (cont.EndKind == 2) contSteps++;
            else dSteps++;
            Idle(cont);
        }
        Console.WriteLine($"  muerte {dSteps} pasos, pantalla de continue (4796): {contSteps} pasos ({contSteps * 3 / 70d:F2} s)");
        Check($"continue: [4211] 2->{cont.Updater.RdCs(16913)}, vidas=3 ({cont.Updater.RdCs(16889)}), sin GameOver, reaparece",
            contSteps > 1 && contSteps < 5000 && cont.Updater.RdCs(16913) == 1 && cont.Updater.RdCs(16889) == 3 && !cont.GameOver && !cont.Dying);

        GameState last = NewGame();
        for (int i = 0; i < 5; i++) Idle(last);
        last.Updater.WrCs(16889, 0);
        last.Updater.WrCs(16895, 0xFFFF);
        int lastSteps = 0;
        // Counts steps until EndKind 1 or the end of the death state; 76 are expected.
        while (lastSteps < 5000)
        {
            Idle(last);
            if (last.EndKind == 1 || !last.Dying) break;
            lastSteps++;
        }
        Console.WriteLine($"  muerte por energia con [41F9]=0: {lastSteps} pasos logicos hasta !Dying");
        Check($"muerte por energia sin vidas (4DC0): 76 pasos logicos (real {lastSteps})", lastSteps == 76);
        Console.WriteLine($"death test: {ok} OK, {fail} FALLO");
    }

    private static void TestPauseTransition()
    {
        string zx = ZxBum();
        int bad = 0;
        void Check(string n, bool c)
        {
            Console.WriteLine((c ? "OK   " : "FALLO ") + n);
            if (!c) bad++;
        }
        // Level 0 is loaded directly (the third argument) rather than the default -1.
        var g = new GameState(zx, 0, 0);
        for (int i = 0; i < 5; i++) g.Step(false, false, false, false, false, false, null);
        Check("reloj en marcha tras cargar ([14C]=1)", g.Updater.RdCs(332) == 1);
        int t0 = g.Ticks;
        g.PausePressed = true;
        g.Step(false, false, false, false, false, false, null);
        g.PausePressed = false;
        Check("P -> PausedMsg, [14C]=0, [D80]=1", g.PausedMsg && g.Updater.RdCs(332) == 0 && g.Updater.RdCs(3456) == 1);
        int t1 = g.Ticks;
        g.Step(false, false, false, false, false, false, null);
        // While the pause message is up, Step returns without advancing Ticks, so Ticks stays one
        // past t0.
        Check("en pausa Step no avanza", g.Ticks == t1 && t1 == t0 + 1);
        g.ResumeFromPause();
        Check("reanudar -> [14C]=1, [D80]=0", !g.PausedMsg && g.Updater.RdCs(332) == 1 && g.Updater.RdCs(3456) == 0);
        g.EscDown = true;
        g.Step(false, false, false, false, false, false, null);
        g.EscDown = false;
        Check("Esc -> AbortAsk", g.AbortAsk);
        // Any answer other than yes dismisses the prompt and play goes on; yes sets GameOver and
        // FadeOut.
        g.AnswerAbort(false);
        Check("otra tecla -> sigue", !g.AbortAsk && !g.GameOver);
        g.EscDown = true;
        g.Step(false, false, false, false, false, false, null);
        g.EscDown = false;
        g.AnswerAbort(true);
        Check("Y -> GameOver + FadeOut (0674)", g.GameOver && g.FadeOut);
        EntityUpdater u = g.Updater;
        BlockTransition tr = g.Trans;
        for (int k = 0; k < 12; k++)
        {
            // Arms the transition 12 times to cover its random choices; N has to be 9 or 16, the
            // per-step tick count 64 / N, and the value at 3464 one of 0, 64 or 128, with 64
            // exactly when N is 16.
            tr.Arm_1FD2();
            int n = tr.N;
            int perStep = tr.Ticks70PerStep;
            ushort d88 = u.RdCs(3464);
            bool armOk = (n == 9 || n == 16) && perStep == 64 / n
                && (d88 == 0 || d88 == 64 || d88 == 128) && (n == 16) == (d88 == 64);
            int covered = 0, steps = 0;
            var seen = new bool[Hud.ViewW * Hud.ViewH];
            bool monotone = true;
            // The cap of 40 steps keeps a transition that never ends from hanging the test.
            while (tr.Active && steps < 40)
            {
                tr.Step_201C();
                steps++;
                for (int y = 0; y < Hud.ViewH; y++)
                    for (int x = 0; x < Hud.ViewW; x++)
                    {
                        bool revealed = tr.Revealed(x, y);
                        // Once revealed, a cell must stay revealed; any cell that goes back clears
                        // monotone.
                        if (seen[y * Hud.ViewW + x] && !revealed) monotone = false;
                        if (revealed) seen[y * Hud.ViewW + x] = true;
                    }
            }
            foreach (bool s in seen) if (s) covered++;
            // The first three arms are always reported; later ones only when a check fails, which
            // keeps the output short.
            if (!(k >= 3 && armOk && steps == n && covered == 46080) || !monotone)
                Check($"transicion N={n} D8A={perStep} [D88]={d88}: {steps} pasos, cobertura {covered}/46080, monotona={monotone}",
                    armOk && steps == n && covered == 46080 && monotone);
        }
        Console.WriteLine(bad == 0 ? "OK" : $"{bad} fallos");
    }

    /// <summary>
    /// Plays the end of each level 0..10 and then loads the level it leads to.
    /// </summary>
    private static void TestLevelEnd()
    {
        string zx = ZxBum();
        int fails = 0;
        int level = 0;
        while (true)
        {
            var g = new GameState(zx, 0, level);
            for (int i = 0; i < 40; i++) g.Step(false, false, false, false, false, false, null);
            // The next level number is written at 16905; after level 10 it is 0, with 0xFFFF
            // written at 16915. Writing 0xFFFF at 16893 starts the end sequence.
            g.Updater.WrCs(16905, (ushort)(level + 1 >= 11 ? 0 : level + 1));
            if (level + 1 >= 11) g.Updater.WrCs(16915, 0xFFFF);
            g.Updater.WrCs(16893, 0xFFFF);
            g.Step(false, false, false, false, false, false, null);
            int steps = 0, phase = -1;
            var phases = new List<string>();
            while (g.Dying && steps < 20000)
            {
                // Each change of EndPhase during EndKind 3 is recorded with the step at which it
                // happened.
                if (g.EndKind == 3 && g.EndPhase != phase)
                {
                    phase = g.EndPhase;
                    phases.Add($"f{phase}@{steps}");
                }
                // The sixth input is held after 40 steps so that any phase waiting for it can move
                // on.
                g.Step(false, false, false, false, false, steps > 40, null);
                steps++;
            }
            Console.WriteLine($"  fin de nivel {level}: {steps} pasos de pantalla, fases [{string.Join(' ', phases)}], vidas={g.Updater.RdCs(16889)} puntos pend.={g.Updater.RdCs(16861)} [4211]={g.Updater.RdCs(16913)}");
            string result;
            if (g.GameOver) result = "GameOver (fin del juego, 0674)";
            else
            {
                try
                {
                    // File errors while loading the next level are counted as failures instead of
                    // stopping the test.
                    var next = new GameState(zx, 0, g.NextLevel);
                    for (int i = 0; i < 40; i++) next.Step(false, false, false, false, false, false, null);
                    result = $"cargado nivel {g.NextLevel}: [41D9]={next.Updater.RdCs(16857)} mapa={next.Logic.Gfx.Cols}x{next.Logic.Gfx.Rows} inicio=({next.Updater.RdCs(16867)},{next.Updater.RdCs(16869)}) jugador=({next.CurrentX},{next.CurrentY}) [760]={next.Updater.RdCs(1888)}";
                }
                catch (Exception ex)
                {
                    result = $"FALLO nivel {g.NextLevel}: {ex.GetType().Name} {ex.Message}";
                    fails++;
                }
            }
            Console.WriteLine($"nivel {level} completo -> NextLevel={g.NextLevel} {result}");
            // Stops at GameOver or after level 10.
            if (g.GameOver || ++level > 10) break;
        }
        Console.WriteLine(fails == 0 ? "OK" : $"{fails} fallos");
    }

    private static void TestSpritesLevels()
    {
        string orig = Path.Combine(RootDir(), "Original");
        string zx = Path.Combine(orig, "zx.bum");
        int bad = 0;
        void Check(string n, bool c)
        {
            Console.WriteLine((c ? "OK   " : "FALLO ") + n);
            if (!c) bad++;
        }
        var bank = new SpriteBank(orig, false);
        // Expected total frame counts, indexed by the sprite set read at 1888; 571 are common to
        // every set.
        int[] expected = { 611, 633, 619, 636, 644, 571, 639 };
        Check($"comunes = 571 (real {bank.CommonCount})", bank.CommonCount == 571);
        for (int level = 0; level <= 10; level++)
        {
            var g = new GameState(zx, 0, level);
            EntityUpdater u = g.Updater;
            int set = u.RdCs(1888);
            bank.SetLevelSprites(orig, set);
            // Each level's frame range comes from a table at 41038 with 4 bytes per level: the
            // first word and the end word.
            int first = u.RdCs((ushort)(41038 + 4 * level));
            int end = u.RdCs((ushort)(41040 + 4 * level));
            int maxIdx = -1, missing = 0;
            for (int f = 0; f < end; f++)
            {
                // Frames from 230 up to the level's first one are skipped by jumping f straight to
                // first - 1.
                if (f >= 230 && f < first) { f = first - 1; continue; }
                foreach (var (frame, _, _) in bank.FramParts((ushort)f))
                    if (frame == null) missing++;
            }
            for (int f = first; f < end; f++)
            {
                // Each fram entry is 4 bytes whose first word is the offset of a list of 6-byte
                // records ending in 0xFFFF; each record's first word plus FramIdBase is a frame
                // index.
                int p = bank.Fram[4 * f] | bank.Fram[4 * f + 1] << 8;
                while (bank.Fram[p] != 0xFF || bank.Fram[p + 1] != 0xFF)
                {
                    maxIdx = Math.Max(maxIdx, (bank.Fram[p] | bank.Fram[p + 1] << 8) + SpriteBank.FramIdBase);
                    p += 6;
                }
            }
            Check($"nivel {level}: [760]={set} frames={bank.Frames.Count} (esperado {expected[set]}), fram {first}..{end - 1}: idx max={maxIdx}, sin cargar={missing}",
                bank.Frames.Count == expected[set] && missing == 0 && (first == end ? maxIdx == -1 : maxIdx == bank.Frames.Count - 1));
        }
        Console.WriteLine(bad == 0 ? "OK" : $"{bad} fallos");
    }

    private static void TestHandlersLevels()
    {
        string zx = ZxBum();
        int bad = 0;
        void Check(string n, bool c)
        {
            Console.WriteLine((c ? "OK   " : "FALLO ") + n);
            if (!c) bad++;
        }
        var types = new SortedDictionary<int, List<int>>();
        for (int level = 1; level <= 10; level++)
        {
            foreach (Inventory.Row row in Inventory.Collect(zx, level, 2))
            {
                if (!types.TryGetValue(row.Type, out var levels)) types[row.Type] = levels = new List<int>();
                levels.Add(level);
                // Type 166 must also have a non-zero block count.
                Check($"nivel {level} tipo {row.Type,3} (A1C8=0x{row.SpawnWord:X4} upd=0x{row.Update:X4} golpe=0x{row.Hit:X4} contacto=0x{row.Hook08:X4}): sale de UnportedTypes, bloques={row.Blocks}, sin Unported en update/golpe/contacto, sin excepcion",
                    Inventory.Done(row) && (row.Type != 166 || row.Blocks != 0));
            }
        }
        Console.WriteLine($"tipos distintos en niveles 1..10: {types.Count}");
        for (int level = 1; level <= 10; level++)
        {
            try
            {
                var g = new GameState(zx, 0, level);
                g.Updater.Difficulty41D7 = 2;
                int width = g.Logic.Gfx.Cols * 16, height = g.Logic.Gfx.Rows * 16;
                int steps = 0, peak = 0;
                var seen = new SortedSet<ushort>();
                // Sweeps the camera over the level map in 160x100-pixel steps, 2 logic steps per
                // position, recording the peak block count and every update word seen.
                for (int y = 0; y < height; y += 100)
                    for (int x = 0; x < width; x += 160)
                    {
                        CamOverrideX = x; CamOverrideY = y;
                        g.Updater.Cam744 = (ushort)x;
                        g.Updater.Cam746 = (ushort)y;
                        for (int k = 0; k < 2; k++)
                        {
                            // These three values are rewritten before every step, so they are the
                            // same at every camera position.
                            g.Updater.WrCs(16891, 7);
                            g.Updater.WrCs(16895, 0);
                            g.Updater.WrCs(16859, 512);
                            g.Step(false, false, false, false, false, false, null);
                            steps++;
                            peak = Math.Max(peak, g.Heap.NUsed);
                            int off = 0;
                            // A walk from offset 0 by block size, stopping at a zero size or the
                            // end of the heap; blocks with bit 15 set add their update word at +6.
                            while (off < EntityHeap.Size)
                            {
                                ushort hdr = g.Heap.Rd16(off);
                                int size = hdr & 0x7FF;
                                if (size == 0) break;
                                if ((hdr & 0x8000) != 0) seen.Add(g.Heap.Rd16(off + 6));
                                off += size;
                            }
                        }
                    }
                Check($"nivel {level} vivo: {steps} pasos, tipos sin portar=[{string.Join(",", g.Updater.UnportedTypes)}] handlers sin portar=[{string.Join(",", g.Updater.Unported.Select(hd => hd.ToString("X4")))}] pico de bloques={peak}, updates vistos=[{string.Join(" ", seen.Select(hd => hd.ToString("X4")))}]",
                    g.Updater.UnportedTypes.Count == 0 && g.Updater.Unported.Count == 0);
            }
            catch (Exception ex)
            {
                Check($"nivel {level} vivo: {ex.GetType().Name} {ex.Message}", false);
            }
            finally
            {
                // The overrides are cleared even when a level throws, so the next level starts
                // without them.
                CamOverrideX = null;
                CamOverrideY = null;
            }
        }
        Console.WriteLine(bad == 0 ? "OK" : $"{bad} fallos");
    }

    private static void TestBonusLevels()
    {
        string orig = Path.Combine(RootDir(), "Original");
        string zx = Path.Combine(orig, "zx.bum");
        int bad = 0;
        void Check(string n, bool c)
        {
            Console.WriteLine((c ? "OK   " : "FALLO ") + n);
            if (!c) bad++;
        }
        var bank = new SpriteBank(orig, false);
        for (int level = 11; level <= 16; level++)
        {
            try
            {
                var logic = new PlayerLogic(new EntityUpdater(File.ReadAllBytes(zx), new EntityHeap()));
                List<string> files = logic.LoadLevel(orig, level);
                // Bonus level n is level index 10 + n, and its files use the lbN_ prefix.
                string n = (level - 10).ToString();
                string[] want = { "lb_blk.pac", "lb_rgb.rgb", "lb_con.con", "lb" + n + "_map.pac", "lb" + n + "_fmap.pac", "lb" + n + "_obt.obt", "lb" + n + "_spe.spe" };
                // The loaded files have to include every expected bonus file, which must exist,
                // and no pmap or pblk file.
                Check($"nivel {level}: ficheros [{string.Join(' ', files)}] contienen {string.Join(' ', want)} y no pmap/pblk",
                    want.All(w => files.Contains(w)) && !files.Any(f => f.Contains("pmap") || f.Contains("pblk"))
                    && want.All(w => File.Exists(Path.Combine(orig, w))));
                var g = new GameState(zx, 0, level);
                EntityUpdater u = g.Updater;
                g.Updater.Difficulty41D7 = 2;
                int set = u.RdCs(1888);
                bank.SetLevelSprites(orig, set);
                // Bonus levels have to use sprite set 7 and load more frames than the common ones.
                Check($"nivel {level}: [760]={set} (7), sprites {bank.Frames.Count}, mapa={g.Logic.Gfx.Cols}x{g.Logic.Gfx.Rows}, inicio=({u.RdCs(16867)},{u.RdCs(16869)}), tiempo [41DB]={u.RdCs(16859)}",
                    set == 7 && bank.Frames.Count > bank.CommonCount && g.Logic.Gfx.Cols > 0);
                int first = u.RdCs((ushort)(41038 + 4 * level));
                int end = u.RdCs((ushort)(41040 + 4 * level));
                int missing = 0;
                for (int f = first; f < end; f++)
                    foreach (var (frame, _, _) in bank.FramParts((ushort)f))
                        if (frame == null) missing++;
                Check($"nivel {level}: fram {first}..{end - 1} sin partes sin cargar ({missing})", missing == 0);
                int width = g.Logic.Gfx.Cols * 16, height = g.Logic.Gfx.Rows * 16;
                int steps = 0;
                try
                {
                    for (int y = 0; y < height; y += 100)
                        for (int x = 0; x < width; x += 160)
                        {
                            CamOverrideX = x; CamOverrideY = y;
                            u.Cam744 = (ushort)x;
                            u.Cam746 = (ushort)y;
                            for (int k = 0; k < 2; k++)
                            {
                                u.WrCs(16891, 7);
                                u.WrCs(16895, 0);
                                u.WrCs(16859, 512);
                                g.Step(false, false, false, false, false, false, null);
                                steps++;
                            }
                        }
                }
                finally
                {
                    CamOverrideX = null;
                    CamOverrideY = null;
                }
                Check($"nivel {level} vivo: {steps} pasos, tipos sin portar=[{string.Join(",", u.UnportedTypes)}] handlers sin portar=[{string.Join(",", u.Unported.Select(hd => hd.ToString("X4")))}]",
                    u.UnportedTypes.Count == 0 && u.Unported.Count == 0);
                // The folder scene for the level is stepped 20 times; reaching the next line means
                // no exception was thrown.
                var folder = new MenuScene(orig, false, level, false);
                for (int i = 0; i < 20; i++) folder.Step();
                Check($"nivel {level}: carpeta 2ADB (20 pasos) sin excepcion", true);
            }
            catch (Exception ex)
            {
                Check($"nivel {level}: {ex.GetType().Name} {ex.Message}", false);
            }
        }
        var gfx = new LevelGfx { Blk = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(orig, "lb_blk.pac"))) };
        int count = gfx.TileCount;
        int inRange = 0, lastEnd = 0;
        var pix = new byte[256];
        var opaque = new bool[256];
        for (int t = 0; t < count; t++)
        {
            // A tile counts only when it decodes and ends within the block data.
            if (gfx.DecodeTile(t, false, false, pix, opaque, out _, out int tileEnd) && tileEnd <= gfx.Blk.Length) inRange++;
            lastEnd = tileEnd;
        }
        Check($"lb_blk: {count} tiles, {inRange} con end<=Blk.Length, ultimo end={lastEnd} (430, 430, 87652)",
            count == 430 && inRange == 430 && lastEnd == 87652);
        for (int m = 1; m <= 6; m++)
        {
            byte[] map = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(orig, $"lb{m}_map.pac")));
            int max = 0;
            // Map cells start after a 4-byte header; the low 10 bits of each little-endian word
            // are the tile number, which must stay below the 430 tiles.
            for (int i = 4; i + 1 < map.Length; i += 2)
                max = Math.Max(max, (map[i] | map[i + 1] << 8) & 0x3FF);
            Check($"lb{m}_map: max(cell&0x3FF)={max} <= 429", max <= 429);
        }
        for (int k = 0; k < 6; k++)
        {
            var g = new GameState(zx, 0, 0);
            for (int i = 0; i < 40; i++) g.Step(false, false, false, false, false, false, null);
            // The entry to each bonus is set up from level 0 with the next-level and bonus values
            // written directly; k chosen at 16875 must lead to level 11 + k.
            g.Updater.WrCs(16905, 1);
            g.Updater.WrCs(16909, 0xFFFF);
            g.Updater.WrCs(16875, (ushort)k);
            g.Updater.WrCs(16893, 0xFFFF);
            g.Step(false, false, false, false, false, false, null);
            int steps = 0;
            while (g.Dying && steps < 20000)
            {
                g.Step(false, false, false, false, false, steps > 40, null);
                steps++;
            }
            Check($"entrada al bonus k={k}: NextLevel={g.NextLevel} (0x{11 + k:X}), [420F]={g.Updater.RdCs(16911):X4}, [420D]={g.Updater.RdCs(16909):X4}",
                g.NextLevel == 11 + k && g.Updater.RdCs(16911) == 0xFFFF && g.Updater.RdCs(16909) == 0);
        }
        Console.WriteLine(bad == 0 ? "OK" : $"{bad} fallos");
    }

    private static void TestSound()
    {
        string orig = Path.Combine(RootDir(), "Original");
        string[] names = SoundBank.ReadNames(orig);
        int parsed = 0;
        for (int i = 0; i < names.Length; i++)
        {
            // Each sound file is parsed on its own; a null or empty result counts as not parsed.
            byte[] pcm = SoundBank.ParseVoc(File.ReadAllBytes(Path.Combine(orig, names[i] + ".xed")));
            if (pcm != null && pcm.Length != 0) parsed++;
            Console.WriteLine($"  {i,2} {names[i],-10} {(pcm != null ? pcm.Length : -1)} muestras");
        }
        Console.WriteLine($"nams.dat: {names.Length} nombres, {parsed} parseados");
        SoundBank.Load(orig);
        Console.WriteLine($"cargados en raylib: {SoundBank.LoadedCount}");
        SoundBank.Play(8);
        SoundBank.Unload();
    }

    private static void TestMusic()
    {
        string orig = Path.Combine(RootDir(), "Original");
        var mus = new MusDriver();
        if (!mus.Load(Path.Combine(orig, "mus.bum")))
        {
            Console.WriteLine("mus.bum no encontrado");
            return;
        }
        long init = mus.OplWrites;
        var regs = new int[256];
        mus.Trace = (r, v) => regs[r]++;
        mus.PlayMusic(131);
        int ticks = 0;
        // Plays song 3 (request 131) for at most 8400 ticks, 120 s at 70 ticks per second,
        // counting register writes.
        while (mus.Song == 3 && ticks < 8400) { mus.Tick(); ticks++; }
        string fin = mus.Song == 3 ? "no termina" : "FE -> cancion " + mus.Song + " (reanuda la guardada en FC)";
        Console.WriteLine($"init: {init} escrituras OPL; cancion 3: {mus.OplWrites - init} escrituras en {ticks} ticks ({ticks / 70d:F2} s), fin={fin}");
        var used = new List<string>();
        for (int r = 0; r < 256; r++) if (regs[r] > 0) used.Add($"{r:X2}:{regs[r]}");
        Console.WriteLine("registros: " + string.Join(" ", used));

        var song3 = new MusDriver();
        song3.Load(Path.Combine(orig, "mus.bum"));
        song3.PlayMusic(131);
        // 198864 samples, reported as 4 s, so 49716 samples per second; the 10 s render of song 0
        // uses 497160.
        var buf = new short[198864];
        song3.Render(buf, buf.Length);
        int peak = 0;
        long nonZero = 0;
        foreach (short s in buf)
        {
            peak = Math.Max(peak, Math.Abs((int)s));
            if (s != 0) nonZero++;
        }
        Console.WriteLine($"render 4 s: pico={peak} muestras no nulas={nonZero}/{buf.Length}");

        var song0 = new MusDriver();
        song0.Load(Path.Combine(orig, "mus.bum"));
        song0.PlayMusic(0);
        var buf0 = new short[497160];
        song0.Render(buf0, buf0.Length);
        peak = 0;
        foreach (short s in buf0) peak = Math.Max(peak, Math.Abs((int)s));
        Console.WriteLine($"cancion 0 (nivel 0) 10 s: escrituras={song0.OplWrites} pico={peak} silencio={song0.Silent}");

        var fx = new MusDriver();
        fx.Load(Path.Combine(orig, "mus.bum"));
        fx.PlayMusic(0);
        int freqWrites = 0;
        // Counts writes to the frequency and feedback registers of channel 0 over 701 ticks.
        fx.Trace = (r, v) => { if (r == 0xA0 || r == 0xB0 || r == 0xC0) freqWrites++; };
        int before = fx.EffectState;
        fx.Tick();
        int after = fx.EffectState;
        for (int i = 0; i < 700; i++) fx.Tick();
        Console.WriteLine($"canal 0 musica: estado efecto {before:X2}->{after:X2}, escrituras A0/B0/C0 en 701 ticks={freqWrites}");
        long fxStart = fx.EffectWrites;
        int total = 0, complete = 0;
        // Plays effects 0..43 one at a time, waiting up to 5000 ticks for EffectState 127; an
        // effect with at least 13 writes counts as complete.
        for (int id = 0; id < 44; id++)
        {
            fx.PlayEffect((byte)id);
            long w0 = fx.EffectWrites;
            int t = 0;
            while (fx.EffectState != 127 && t < 5000) { fx.Tick(); t++; }
            total++;
            if (fx.EffectWrites - w0 >= 13) complete++;
        }
        Console.WriteLine($"efectos OPL ids 0..2B: {complete}/{total} con programa completo, escrituras totales={fx.EffectWrites - fxStart}");
    }

    /// <summary>
    /// Decodes every tile of the default level, checks that consecutive tiles are contiguous in the
    /// block data, checks the tile counts of each block file, and writes an atlas to TMP/tiles.ppm.
    /// </summary>
    private static void TestTiles()
    {
        string root = RootDir();
        var g = new GameState(Path.Combine(root, "Original", "zx.bum"), 0, -1);
        LevelGfx gfx = g.Logic.Gfx;
        int count = gfx.TileCount;
        Console.WriteLine($"tiles={count} blk={gfx.Blk.Length} map={gfx.Cols}x{gfx.Rows} rgb={gfx.Rgb.Length} pmap={gfx.PMap.Length} pblk={gfx.PBlk.Length}");
        var pix = new byte[256];
        var opaque = new bool[256];
        int prevEnd = count * 8 + 8;
        int outOfRange = 0, gaps = 0, firstStart = -1;
        const int cols = 20;
        // The atlas is 20 tiles wide; rows are rounded up, so 271 tiles need 14 rows.
        int rows = (count + cols - 1) / cols;
        var ppm = new byte[cols * 16 * rows * 16 * 3];
        Color[] pal = Palette.Load(Path.Combine(root, "Original", "l1_rgb.rgb"));
        for (int t = 0; t < count; t++)
        {
            if (!gfx.DecodeTile(t, false, false, pix, opaque, out int start, out int end)) outOfRange++;
            // The first tile only sets firstStart; from then on each start has to equal the
            // previous end.
            if (firstStart < 0) firstStart = start;
            else if (start != prevEnd)
            {
                gaps++;
                if (gaps <= 5) Console.WriteLine($"  hueco/solape tile {t}: inicio {start} vs fin previo {prevEnd}");
            }
            prevEnd = end;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // Byte offset of the pixel in the RGB atlas: tile row t / 20 and column t %
                    // 20, each 16 pixels wide.
                    int o = ((t / cols * 16 + y) * cols * 16 + t % cols * 16 + x) * 3;
                    // Transparent pixels are magenta so they stand out in the atlas.
                    Color c = opaque[y * 16 + x] ? pal[pix[y * 16 + x]] : new Color(255, 0, 255, 255);
                    ppm[o] = c.R;
                    ppm[o + 1] = c.G;
                    ppm[o + 2] = c.B;
                }
        }
        Console.WriteLine($"primer inicio={firstStart} fin ultimo={prevEnd} len={gfx.Blk.Length} fuera_de_rango={outOfRange} discontinuidades={gaps}");
        (string Prefix, int Count)[] expectedCounts = { ("lb", 430), ("l1", 271), ("l2", 205), ("l3", 234), ("l4", 150), ("l5", 324), ("l6", 286), ("l8", 329) };
        int countFails = 0;
        foreach (var (prefix, expected) in expectedCounts)
        {
            var lg = new LevelGfx { Blk = PlayerLogic.PacDecode(File.ReadAllBytes(Path.Combine(root, "Original", prefix + "_blk.pac"))) };
            int tc = lg.TileCount;
            Console.WriteLine($"{(tc == expected ? "OK   " : "FALLO ")}TileCount {prefix}_blk = {tc} (esperado {expected})");
            if (tc != expected) countFails++;
        }
        Console.WriteLine(countFails == 0 ? "TileCount OK" : $"{countFails} fallos TileCount");
        // TMP is git-ignored, so a fresh checkout has none.
        Directory.CreateDirectory(Path.Combine(root, "TMP"));
        using (FileStream fs = File.Create(Path.Combine(root, "TMP", "tiles.ppm")))
        {
            // PPM P6 header: width, height and the maximum value 255, followed by the raw RGB
            // bytes.
            fs.Write(Encoding.ASCII.GetBytes("P6\n" + cols * 16 + " " + rows * 16 + "\n255\n"));
            fs.Write(ppm);
        }
    }

    private static void TestPlayer(string[] args)
    {
        var g = new GameState(Path.Combine(Environment.GetEnvironmentVariable("COOLSPOT_ROOT") ?? FindProjectRoot(), "Original", "zx.bum"), 0, -1);
        int playerArg = Array.IndexOf(args, "--test-player");
        // Steps default to 10; --idle changes the second input flag passed to each step.
        int steps = playerArg + 1 < args.Length && int.TryParse(args[playerArg + 1], out var s) ? s : 10;
        bool idle = !Array.Exists(args, a => a == "--idle");
        for (int step = 0; step < steps; step++)
        {
            g.Step(false, idle, false, false, false, false, null);
            Console.WriteLine($"paso {step + 1}: x={(short)g.Heap.Rd16(g.PlayerOff + 14)} y={(short)g.Heap.Rd16(g.PlayerOff + 16)} anim=0x{g.Heap.Rd16(g.PlayerOff + 36):X4} frame28=0x{g.Heap.Rd16(g.PlayerOff + 40):X4} flip={g.Heap.RdB(g.PlayerOff + 46)} 3E={g.Heap.Rd16(g.PlayerOff + 62)} 53={g.Heap.RdB(g.PlayerOff + 83)}");
        }
        foreach (string stub in g.Logic.Stubs) Console.WriteLine("  stub: " + stub);
        foreach (ushort h in g.Updater.Unported) Console.WriteLine($"  handler sin portar: 0x{h:X4}");
    }

    private static void RunGame(string[] args, bool seeded)
    {
        // Seeds from the clock unless --seed was given.
        if (!seeded) EntityUpdater.SeedFromClock();
        int diffArg = Array.IndexOf(args, "--difficulty");
        if (diffArg >= 0 && diffArg + 1 < args.Length && int.TryParse(args[diffArg + 1], out int difficulty))
            InitialDifficulty = Math.Clamp(difficulty, 0, 2);
        bool snapshot = args.Contains("--snapshot");
        DemoEntities = args.Contains("--demo-entities");
        DumpEntries = args.Contains("--dump-entries");
        int camXArg = Array.IndexOf(args, "--camx");
        if (camXArg >= 0 && camXArg + 1 < args.Length && int.TryParse(args[camXArg + 1], out int camX)) CamOverrideX = camX;
        int camYArg = Array.IndexOf(args, "--camy");
        if (camYArg >= 0 && camYArg + 1 < args.Length && int.TryParse(args[camYArg + 1], out int camY)) CamOverrideY = camY;
        // When the game files cannot be found, the launcher runs in the files folder; if it
        // returns false the program ends.
        if (!GameFiles.TryResolve(args, out string originalDir))
        {
            string filesDir = GameFiles.FilesDir(args);
            if (!Launcher.Run(filesDir, args)) return;
            originalDir = filesDir;
        }
        GameFiles.Set(originalDir);
        // Captures go under COOLSPOT_ROOT, else the parent of the files folder when it has an
        // Original subfolder, else the program folder.
        string projectDir = Environment.GetEnvironmentVariable("COOLSPOT_ROOT")
            ?? (Directory.Exists(Path.Combine(Path.GetDirectoryName(originalDir) ?? "", "Original"))
                ? Path.GetDirectoryName(originalDir) : AppContext.BaseDirectory);
        Directory.CreateDirectory(Path.Combine(projectDir, "TMP"));
        _originalDir = originalDir;
        var bank = new SpriteBank(originalDir, false);
        // The window starts hidden, except in snapshots, and is shown only after the first frame
        // so no blank window flashes.
        _hiddenPending = !snapshot;
        SetConfigFlags(_hiddenPending ? ConfigFlags.HiddenWindow | ConfigFlags.VSyncHint : ConfigFlags.VSyncHint);
        // Substring(15) drops the "--present-shot=" prefix; the other prefixed options below cut
        // their own prefix length the same way.
        _presentShot = args.FirstOrDefault(x => x.StartsWith("--present-shot="))?.Substring(15);
        GameConfig gcfg = GameConfig.LoadOrCreate(args.FirstOrDefault(x => x.StartsWith("--cfg="))?.Substring(6)
            ?? Path.Combine(AppContext.BaseDirectory, "Config.cfg"));
        GameConfig.Current = gcfg;
        // The content rectangle is set before InitWindow so the first window already has the right
        // size.
        _content = GameConfig.ContentRect(gcfg.RemoveBorders);
        InitWindow(_content.W * DisplayScale, _content.H * DisplayScale, "Cool Spot PC");
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "CoolSpot256.png");
        if (File.Exists(iconPath))
        {
            Image icon = LoadImage(iconPath);
            SetWindowIcon(icon);
            UnloadImage(icon);
        }
        SetWindowSize(_content.W * DisplayScale, _content.H * DisplayScale);
        SetTargetFPS(gcfg.MaxFps);
        // Fullscreen can only be applied once the window exists.
        ApplyFullscreen(gcfg.Fullscreen);
        SoundBank.Volume = gcfg.SoundVolume;
        SoundBank.Enabled = !args.Contains("--nosound");
        SoundBank.MusicEnabled = !args.Contains("--nomusic");
        // Sound data is loaded when either effects or music are on.
        if (SoundBank.Enabled || SoundBank.MusicEnabled) SoundBank.Load(originalDir);
        // The 4:3 target is always 320x200, even when borders are removed; SrcRect picks the shown
        // part from it.
        RenderTexture2D target = LoadRenderTexture(ScreenWidth, ScreenHeight);
        SetTextureFilter(target.Texture, TextureFilter.Point);
        bool ending = args.Contains("--ending");
        bool endingForced = false;
        // --nomenu and --ending both start straight into a level.
        bool withMenu = !args.Contains("--nomenu") && !ending;

        // Loop state shared by the local functions at the end of this method. At any time at most
        // one of menu and mapScene is set, and the game runs when both are null.
        Menu menu = null, savedMenu = null, mapMenu = null;
        GameState game = null;
        Color[] palette = null;
        TileCache tiles = null;
        bool inDemo = false, resyncScene = false, levelMusicPending = false;
        MenuScene mapScene = null, menuScene = null;
        int mapMode = 0, snapSteps = 0;
        double mapAcc = 0, mapFadeT = -1, menuAcc = 0, menuFadeT = -1;
        bool mapPre = false, menuPre = false, menuConfirmBlock = false;
        Menu.Screen? sceneScreen = null;
        string overlayShot = null;
        var textures = new Dictionary<(SpriteFrame Frame, byte Palette), Texture2D>();

        ControllerConfig cfg = ControllerConfig.LoadOrCreate(Path.Combine(AppContext.BaseDirectory, "Controller.cfg"));
        // Joystick input passed to the game when the joystick is active and no --controlmap map is
        // in use.
        var padMap = new ControlMap { UseJoystick = true, JoystickHook = cfg.PollHook };

        if (withMenu)
        {
            menu = new Menu(InitialDifficulty)
            {
                Cfg = cfg,
                OnMusic = s => SoundBank.PlayMusic((byte)s),
                OnSfx = on => SoundBank.Enabled = on,
                OnSound = id => SoundBank.Play(id)
            };
            menuBg = new MenuBackground(originalDir);
            menuFont = new MenuFont(originalDir, menuBg.Palette);
            menuLayers = args.FirstOrDefault(x => x.StartsWith("--menulayers="))?.Substring(13) ?? "";
            // Copies the six configured keys into the menu's key map as scan codes; keys without a
            // scan code (0) keep the defaults.
            for (int k = 0; k < 6; k++)
            {
                byte scan = KeyRedefiner.ScanOf(cfg.Keys[k]);
                if (scan != 0) menu.Keys.Primary[k] = scan;
            }
            // Controls075C is 2 when the joystick is used, else 0.
            menu.Controls075C = cfg.UseJoystick ? 2 : 0;
            menu.Enter();
            // Debug starts: go to Options, or further into keyboard redefinition with the keys A,
            // P, A and D already pressed.
            if (args.Contains("--menuoptions"))
            {
                menu.Down();
                menu.Activate();
            }
            if (args.Contains("--menuredef"))
            {
                menu.Down();
                menu.Activate();
                menu.ActivateOption(0);
                menu.Redef.Fresh = false;
                menu.Redef.Press(KeyboardKey.A);
                menu.Redef.Press(KeyboardKey.P);
                menu.Redef.Press(KeyboardKey.A);
                menu.Redef.Press(KeyboardKey.D);
            }
        }
        else if (ending)
        {
            // Level indexes here are 0-based, so index 10 is the eleventh level.
            LoadGame(0, 10);
            QueueLevelMusic();
        }
        else
        {
            // StartLevel is 1-based; 1 or less loads the default level (-1).
            if (gcfg.StartLevel > 1) LoadGame(0, gcfg.StartLevel - 1); else LoadGame(0, -1);
            QueueLevelMusic();
        }
        if (withMenu && args.Contains("--demo")) StartDemo(false);

        // The scan-code map is used only with --controlmap; it is the menu's key map when there is
        // a menu.
        ControlMap keyMap = args.Contains("--controlmap") ? menu?.Keys ?? new ControlMap() : null;
        var held = new HashSet<byte>();
        int stepsArg = Array.IndexOf(args, "--steps");
        if (stepsArg >= 0 && stepsArg + 1 < args.Length) int.TryParse(args[stepsArg + 1], out snapSteps);
        int fireSteps = 0;
        int fireArg = Array.IndexOf(args, "--fire");
        if (fireArg >= 0 && fireArg + 1 < args.Length) int.TryParse(args[fireArg + 1], out fireSteps);
        // Pre-steps for snapshots: the game is advanced snapSteps times with right held (make code
        // 0x4D), and during the last fireSteps steps fire (0x1D) is held too.
        for (int step = 0; game != null && step < snapSteps; step++)
        {
            if (keyMap != null)
            {
                keyMap.OnScanByte(0x4D);
                if (step >= snapSteps - fireSteps) keyMap.OnScanByte(0x1D);
            }
            game.Step(false, true, false, false, step >= snapSteps - fireSteps, false, keyMap);
            if (fireSteps > 0 && step >= snapSteps - fireSteps)
            {
                var sb = new StringBuilder();
                ushort off = 0;
                int guard = 0;
                // Lists shot and enemy blocks for each fire step; guard caps the walk at 4096
                // blocks and a zero size ends it.
                for (int n = 0; n < game.Heap.NUsed && guard++ < 4096; n++)
                {
                    ushort hdr = game.Heap.Rd16(off);
                    if ((hdr & 0x8000) != 0)
                    {
                        ushort update = game.Heap.Rd16(off + 6);
                        if (update == 0xAAA9) sb.Append($" enemy86/84@{off:X4}(+4={game.Heap.Rd16(off + 4):X4},{(short)game.Heap.Rd16(off + 14)},{(short)game.Heap.Rd16(off + 16)})");
                        if (update == 0x8FBE) sb.Append($" shot@{off:X4}({(short)game.Heap.Rd16(off + 14)},{(short)game.Heap.Rd16(off + 16)})");
                    }
                    off = (ushort)(off + (hdr & 0x7FF));
                    if ((hdr & 0x7FF) == 0) break;
                }
                Console.WriteLine($"paso {step}: 41EF={game.Updater.RdCs(16879)}{sb}");
            }
        }

        bool introShot = args.Contains("--introshot");
        // Intro text screen, shown unless snapshot, --perf or --nologo; --introshot shows it even
        // then.
        if (withMenu && menuFont != null && (introShot || !snapshot && !args.Contains("--perf") && !args.Contains("--nologo")))
        {
            // The text is read as Latin-1, cut at the first 0x1A byte and split into lines,
            // dropping empty ones.
            string[] lines = File.ReadAllText(Path.Combine(originalDir, "paranoia.dat"), Encoding.Latin1)
                .Split('\u001A')[0].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Centred vertically at 10 pixels per line; each line is centred horizontally on a
            // 40-column grid.
            int top = _content.Y0 + (_content.H - 10 * lines.Length) / 2;
            double t = 0;
            while (!WindowShouldClose())
            {
                t += GetFrameTime();
                double ticks = t * 70;
                // Brightness over time in ticks of 1/70 s: fade in over 15 ticks, full until tick
                // 86, fade out over 15 ticks; the screen ends at tick 102, about 1.46 s.
                float fade = introShot ? 1f
                    : ticks < 16 ? (float)Math.Clamp(ticks / 15, 0d, 1d)
                    : t < 86.0 / 70 ? 1f
                    : 1f - (float)Math.Clamp((ticks - 86) / 15, 0d, 1d);
                if (!introShot && t >= 102.0 / 70) break;
                BeginTextureMode(target);
                ClearBackground(Color.Black);
                for (int i = 0; i < lines.Length; i++) menuFont.Print((40 - lines[i].Length) / 2, top + 10 * i, lines[i], 0);
                EndTextureMode();
                BeginDrawing();
                ClearBackground(Color.Black);
                byte v = (byte)(255f * fade);
                Present(target.Texture, new Color(v, v, v, (byte)255));
                // The intro shot captures the first full-bright frame and closes the program.
                if (introShot)
                {
                    ExportCapture(target.Texture, Path.Combine(projectDir, "TMP", "intro.png"));
                    EndDrawing();
                    RevealWindow();
                    CloseWindow();
                    return;
                }
                EndDrawing();
                RevealWindow();
            }
        }

        if (withMenu && !snapshot && !args.Contains("--perf") && !args.Contains("--nologo"))
        {
            Texture2D logo = MenuBackground.LoadJamie(originalDir);
            // Keys still pending are drained before the logo so they do not skip it, and again
            // afterwards so they do not reach the menu.
            while (GetKeyPressed() != 0) { }
            double t = 0, leaveT = 0;
            bool leaving = false;
            while (!WindowShouldClose())
            {
                double dt = GetFrameTime();
                t += dt;
                bool skip = IsKeyDown(KeyboardKey.Space) || IsKeyDown(KeyboardKey.Enter)
                    || cfg.UseJoystick && IsGamepadButtonDown(cfg.JoystickIndex, cfg.PadFire);
                // The logo leaves on Space, Enter or pad fire, or by itself after 200 ticks
                // (about 2.86 s). It then fades out over 16 ticks.
                if (!leaving && (skip || (int)(t * 70) >= 200))
                {
                    leaving = true;
                    leaveT = 0;
                }
                else if (leaving) leaveT += dt;
                // The loop exits after 16 ticks of leaving; brightness falls to 0 over the first
                // 15.
                if (leaving && (int)(leaveT * 70) >= 16) break;
                float bright = leaving ? 1f - (float)Math.Clamp(leaveT * 70 / 15, 0d, 1d) : 1f;
                byte v = (byte)(255f * bright);
                BeginTextureMode(target);
                ClearBackground(Color.Black);
                DrawTexture(logo, 0, _content.Y0 + (_content.H - logo.Height) / 2, new Color(v, v, v, (byte)255));
                EndTextureMode();
                BeginDrawing();
                ClearBackground(Color.Black);
                Present(target.Texture, Color.White);
                EndDrawing();
                RevealWindow();
            }
            UnloadTexture(logo);
            while (GetKeyPressed() != 0) { }
        }

        var stepper = new FixedStepper();
        // pausePending keeps a P press until the next logic step; pauseHeld tracks the press that
        // will resume; pauseLatched stops a P still held after the key table was cleared from
        // pausing again.
        bool pausePending = false, pauseHeld = false, pauseLatched = false;
        overlayShot = args.FirstOrDefault(x => x.StartsWith("--overlay-shot="))?.Substring(15);
        // The ending shot defaults to phase 3, 80 frames in.
        int endShotPhase = int.Parse(args.FirstOrDefault(x => x.StartsWith("--end-shot-phase="))?.Substring(17) ?? "3");
        int endShotAt = int.Parse(args.FirstOrDefault(x => x.StartsWith("--end-shot-at="))?.Substring(14) ?? "80");
        int endShotFrames = 0, holdFrames = 0, forceLevelEnd = -1;
        int forceArg = Array.IndexOf(args, "--force-levelend");
        if (forceArg >= 0 && forceArg + 1 < args.Length) int.TryParse(args[forceArg + 1], out forceLevelEnd);
        long frames = 0, menuSteps = 0;
        var clock = Stopwatch.StartNew();
        int perfArg = Array.IndexOf(args, "--perf");
        // The number is parsed culture-invariant so a decimal point is read the same on every
        // system.
        double perfSeconds = perfArg >= 0 && perfArg + 1 < args.Length
            && double.TryParse(args[perfArg + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double ps) ? ps : 0;
        // MenuScene asks for the widescreen clip through this delegate.
        MenuScene.WideExtent = MenuWideExtent;
        menuScene = null;
        sceneScreen = null;
        menuAcc = 0;
        menuFadeT = -1;
        menuPre = false;
        // Creates the first menu scene for the starting screen, if there is a menu.
        SyncMenuScene();
        bool quit = false;
        if (args.Contains("--mapscene"))
        {
            StartMap(0);
            if (snapshot)
                for (int i = 0; i < snapSteps; i++) mapScene.Step();
        }
        string folderArg = args.FirstOrDefault(x => x.StartsWith("--folderscene="));
        if (folderArg != null)
        {
            mapScene = new MenuScene(originalDir, false, int.Parse(folderArg.Substring(14)), false);
            mapAcc = 0;
            if (snapshot)
                for (int i = 0; i < snapSteps; i++) mapScene.Step();
        }
        menuConfirmBlock = false;
        double fpsTime = 0;
        int fpsFrames = 0;

        while (!quit && !WindowShouldClose())
        {
            SoundBank.UpdateMusic();
            // Esc closes the window by default; the menu and game branches change this for the
            // same frame.
            SetExitKey(KeyboardKey.Escape);
            double dt = GetFrameTime();
            // The options overlay opens on Tab, or at once with --overlay-shot. It stays closed in
            // snapshots, while keys or pad buttons are being redefined, and in plain game mode
            // while the abort prompt is up.
            bool openOverlay = !snapshot && (IsKeyPressed(KeyboardKey.Tab) || overlayShot != null)
                && menu?.Redef == null && menu?.JoyRedef == null
                && (!(menu == null && mapScene == null && game != null) || !game.AbortAsk);
            if (openOverlay)
            {
                OptionsOverlay.OverlayAction action = RunOptionsOverlay();
                if (overlayShot != null) break;
                // The overlay blocks this loop, so all accumulators are cleared to stop the time
                // spent in it from turning into a burst of steps.
                stepper.Accumulator = 0;
                menuAcc = 0;
                mapAcc = 0;
                if (action == OptionsOverlay.OverlayAction.ExitGame)
                {
                    quit = true;
                    break;
                }
                if (action == OptionsOverlay.OverlayAction.BackToMenu) BackToMenu();
                // The rest of this frame is skipped; the next one starts in whatever state the
                // overlay left.
                continue;
            }
            frames++;
            if (perfSeconds > 0 && clock.Elapsed.TotalSeconds >= perfSeconds) break;
            fpsTime += dt;
            fpsFrames++;
            if (fpsTime >= 0.5)
            {
                // For example, 31 frames in 0.51 s show as 61.
                _fpsShown = (int)Math.Round(fpsFrames / fpsTime);
                SetWindowTitle($"Cool Spot PC - {_fpsShown}Fps");
                fpsTime = 0;
                fpsFrames = 0;
            }

            if (menu != null)
            {
                // During pad redefinition Esc is not the exit key, so it can cancel the
                // redefinition instead.
                SetExitKey(menu.JoyRedef != null ? KeyboardKey.Null : KeyboardKey.Escape);
                if (menu.JoyRedef != null)
                {
                    JoyRedefiner jr = menu.JoyRedef;
                    int button = GetGamepadButtonPressed();
                    if (IsKeyPressed(KeyboardKey.Escape))
                    {
                        jr.Cancel();
                        menu.JoyRedef = null;
                    }
                    else if (jr.Tick(JoyRedefiner.AnyButtonDown(cfg.JoystickIndex), button) && jr.Done)
                    {
                        menu.JoyRedef = null;
                        cfg.Save();
                    }
                }
                else if (menu.Redef != null)
                {
                    // On the first frame of keyboard redefinition, pending keys are drained so the
                    // key that opened it is not recorded.
                    if (menu.Redef.Fresh)
                    {
                        while (GetKeyPressed() != 0) { }
                        menu.Redef.Fresh = false;
                    }
                    else
                    {
                        int key;
                        while ((key = GetKeyPressed()) != 0)
                        {
                            menu.Redef.Press((KeyboardKey)key);
                            if (menu.Redef.Done)
                            {
                                menu.Redef = null;
                                cfg.Save();
                                break;
                            }
                        }
                    }
                }
                else if (menuFadeT < 0)
                {
                    var (navUp, navDown, navAct) = cfg.NavPoll();
                    // Up is 8, keypad 8, the Up arrow or the pad; down is 2, keypad 2, the Down
                    // arrow or the pad.
                    menu.Nav(IsKeyPressed(KeyboardKey.Eight) || IsKeyPressed(KeyboardKey.Kp8) || IsKeyPressed(KeyboardKey.Up) || navUp,
                        IsKeyPressed(KeyboardKey.Two) || IsKeyPressed(KeyboardKey.Kp2) || IsKeyPressed(KeyboardKey.Down) || navDown,
                        !menuConfirmBlock && (IsKeyPressed(KeyboardKey.Space) || IsKeyPressed(KeyboardKey.Enter) || navAct));
                    if (menuConfirmBlock && !IsKeyDown(KeyboardKey.Space) && !IsKeyDown(KeyboardKey.Enter) && !IsKeyDown(KeyboardKey.KpEnter))
                        menuConfirmBlock = false;
                    InitialDifficulty = menu.Difficulty;
                    // Switching between menu screens fades the current frame out before the new
                    // scene fades in.
                    if (menu.Current != sceneScreen && sceneScreen != null && !menu.StartGame && !menu.ExitToDos) FadeOut();
                    if (menu.ExitToDos)
                    {
                        quit = true;
                        break;
                    }
                    if (menu.StartGame)
                    {
                        // The menu is kept in savedMenu for a later return and in mapMenu for
                        // LoadGame, then cleared, so the next frame runs the map scene (demo mode
                        // 0).
                        savedMenu = menu;
                        mapMenu = menu;
                        menu = null;
                        FadeOut();
                        StartMap(0);
                        continue;
                    }
                }
            }

            if (menu != null)
            {
                SyncMenuScene();
                bool inRedef = menu.Redef != null || menu.JoyRedef != null;
                byte bright = 255;
                bool fading = false;
                if (menuScene != null && !snapshot && !inRedef)
                {
                    // A new scene takes one step before its first frame is drawn.
                    if (menuPre)
                    {
                        menuScene.Step();
                        menuPre = false;
                        menuSteps++;
                    }
                    if (menuFadeT >= 0)
                    {
                        // Fade-in: brightness rises over 15 ticks, so at 7.5 ticks it is 127; at
                        // 16 ticks the fade ends, one step is taken and the accumulator is
                        // cleared.
                        menuFadeT += dt;
                        if ((int)(menuFadeT * 70) >= 16)
                        {
                            menuFadeT = -1;
                            menuScene.Step();
                            menuAcc = 0;
                            menuSteps++;
                        }
                        else
                        {
                            bright = (byte)(255f * (float)Math.Clamp(menuFadeT * 70 / 15, 0d, 1d));
                            fading = true;
                        }
                    }
                    else
                    {
                        menuAcc += dt;
                        // At most one step per frame, and only while G41D5 is 0. The remainder is
                        // kept: a 0.1 s frame gives one step and leaves about 0.014 s.
                        if (menuAcc >= TickStep && menuScene.G41D5 == 0)
                        {
                            menuScene.Step();
                            menuAcc %= TickStep;
                            menuSteps++;
                        }
                    }
                    // When the main-menu scene sets G41D5 to 0xFFFF, the menu hands over to a demo
                    // without a fade.
                    if (menuScene.G41D5 == 0xFFFF && menu.Current == Menu.Screen.Main)
                    {
                        StartDemo(true);
                        continue;
                    }
                }
                else if (!snapshot && (menuScene == null || inRedef))
                {
                    menuAcc += dt;
                    if (menuAcc >= TickStep)
                    {
                        MenuBackground.AdvanceRipple();
                        menuAcc %= TickStep;
                    }
                }
                Menu shownMenu = menu;
                // Interpolation alpha is the fraction of the step period already used; snapshots
                // and fades draw the latest state.
                float menuAlpha = snapshot || fading ? 1f : (float)(menuAcc / TickStep);
                Texture2D menuFrame = RenderSceneFrame(target,
                    () =>
                    {
                        if (shownMenu.Redef != null || shownMenu.JoyRedef != null) DrawRedefineBackground();
                        else menuBg?.Draw(menuLayers, 0);
                    },
                    (sh, tw) =>
                    {
                        if (shownMenu.Redef != null || shownMenu.JoyRedef != null) DrawRedefineBackground();
                        else menuBg?.DrawWide(menuLayers, 0, sh, tw);
                    },
                    () =>
                    {
                        if (menuScene != null && menuBg != null && !inRedef) menuScene.Draw(menuBg.Palette, menuAlpha);
                        DrawMenu(shownMenu);
                    });
                BeginDrawing();
                ClearBackground(Color.Black);
                Present(menuFrame, new Color(bright, bright, bright, (byte)255));
                // A snapshot captures the menu frame and ends the loop after this frame.
                if (snapshot)
                {
                    Console.WriteLine($"snapshot menu: pantalla={menu.Current} fila={menu.Row} dificultad={menu.Difficulty}");
                    PresentShot();
                    ExportCapture(target.Texture, Path.Combine(projectDir, "TMP", "snapshot.png"));
                    quit = true;
                }
                DrawFpsCounter();
                EndDrawing();
                RevealWindow();
            }
            else if (mapScene != null)
            {
                // The map and folder scenes share the menu background, which is created here if
                // the menu never made one.
                MenuBackground mapBg = menuBg ??= new MenuBackground(originalDir);
                byte bright = 255;
                bool fading = false;
                if (!snapshot)
                {
                    if (mapPre)
                    {
                        mapScene.Step();
                        mapPre = false;
                    }
                    // The activation sent to the scene is Space, Enter or the pad's action; in a
                    // demo, any key or pad press is passed as the second flag.
                    bool act = IsKeyPressed(KeyboardKey.Space) || IsKeyPressed(KeyboardKey.Enter) || cfg.NavPoll().Item3;
                    // Input is ignored while the scene is fading in.
                    if (mapFadeT < 0) mapScene.Key(act, inDemo && (GetKeyPressed() != 0 || cfg.AnyPadPressed()));
                    if (mapFadeT >= 0)
                    {
                        mapFadeT += dt;
                        if ((int)(mapFadeT * 70) >= 16)
                        {
                            mapFadeT = -1;
                            mapScene.Step();
                            mapAcc = 0;
                        }
                        else
                        {
                            bright = (byte)(255f * (float)Math.Clamp(mapFadeT * 70 / 15, 0d, 1d));
                            fading = true;
                        }
                    }
                    else
                    {
                        mapAcc += dt;
                        if (mapAcc >= TickStep && mapScene.G41D5 == 0)
                        {
                            mapScene.Step();
                            mapAcc %= TickStep;
                        }
                    }
                }
                // The scene has finished once G41D5 is non-zero, but this is handled only after
                // any fade-in.
                if (mapScene.G41D5 != 0 && !snapshot && !fading)
                {
                    ushort result = mapScene.G41D5;
                    bool folder = mapScene.FolderLevel >= 0;
                    Console.WriteLine($"TRACE escena fin res={result} folder={folder} fase={(folder ? "2ADB" : "29A8")}");
                    mapScene = null;
                    FadeOut();
                    // Result 1 goes back to the menu. After a folder scene the already loaded game
                    // carries on. A finished map in mode 0 loads the real game; any other mode
                    // loads that demo. Both then show the level's folder scene.
                    if (result == 1) ReturnToMenu();
                    else if (folder)
                    {
                        if (game != null) QueueLevelMusic();
                        // Consumes one pending key so it does not reach the game.
                        GetKeyPressed();
                    }
                    else if (mapMode == 0)
                    {
                        // The menu is set back for the load so that LoadGame copies its Flag4239,
                        // then cleared so the game branch runs.
                        menu = mapMenu;
                        if (gcfg.StartLevel > 1) LoadGame(0, gcfg.StartLevel - 1); else LoadGame(0, -1);
                        menu = null;
                        StartFolder();
                    }
                    else
                    {
                        LoadGame(mapMode, -1);
                        StartFolder();
                        GetKeyPressed();
                    }
                }
                else
                {
                    // The folder scene draws over the "sign" background layers, the map over
                    // "newa".
                    string mapLayer = mapScene.FolderLevel >= 0 ? "sign" : "newa";
                    MenuScene shownScene = mapScene;
                    float mapAlpha = snapshot || fading ? 1f : (float)(mapAcc / TickStep);
                    Texture2D mapFrame = RenderSceneFrame(target,
                        () => mapBg.Draw(mapLayer, 0),
                        (sh, tw) => mapBg.DrawWide(mapLayer, 0, sh, tw),
                        () => shownScene.Draw(mapBg.Palette, mapAlpha));
                    BeginDrawing();
                    ClearBackground(Color.Black);
                    Present(mapFrame, new Color(bright, bright, bright, (byte)255));
                    if (snapshot)
                    {
                        foreach (string line in mapScene.Debug()) Console.WriteLine(line);
                        PresentShot();
                        ExportCapture(target.Texture, Path.Combine(projectDir, "TMP", "snapshot_map.png"));
                        quit = true;
                    }
                    DrawFpsCounter();
                    EndDrawing();
                    RevealWindow();
                }
            }
            else
            {
                // Esc is not the exit key in game mode; it is sampled as EscDown and answered by
                // the abort prompt.
                SetExitKey(KeyboardKey.Null);
                if (game.StartDelayTicks70 > 0)
                {
                    // Start delay: black frames for StartDelayTicks70 / 70 s, with music kept
                    // running; the accumulator is then cleared so the wait causes no catch-up.
                    double wait = game.StartDelayTicks70 / 70d;
                    double waited = 0;
                    game.StartDelayTicks70 = 0;
                    if (!snapshot)
                        while (!WindowShouldClose() && waited < wait)
                        {
                            SoundBank.UpdateMusic();
                            BeginDrawing();
                            ClearBackground(Color.Black);
                            EndDrawing();
                            RevealWindow();
                            waited += GetFrameTime();
                        }
                    stepper.Accumulator = 0;
                }
                // Level music queued by a load starts on the first game frame.
                if (levelMusicPending) StartLevelMusic();
                if (!snapshot)
                {
                    // A P press is remembered until the next logic step, even if it arrives
                    // between steps.
                    if (IsKeyPressed(KeyboardKey.P)) pausePending = true;
                    if (game.PausedMsg)
                    {
                        // While paused, resuming needs a new P press followed by its release; the
                        // press that paused has already been consumed.
                        if (!pauseHeld)
                        {
                            if (IsKeyPressed(KeyboardKey.P)) pauseHeld = true;
                        }
                        else if (!IsKeyDown(KeyboardKey.P))
                        {
                            pauseHeld = false;
                            pausePending = false;
                            game.ResumeFromPause();
                            stepper.Accumulator = 0;
                        }
                    }
                    else if (game.AbortAsk)
                    {
                        int key;
                        while ((key = GetKeyPressed()) != 0)
                        {
                            var pressed = (KeyboardKey)key;
                            // Modifier, lock, system and F11/F12 keys do not answer the prompt;
                            // any other key does, and only Y means yes.
                            if (pressed is KeyboardKey.Escape or KeyboardKey.LeftShift or KeyboardKey.RightShift
                                or KeyboardKey.LeftControl or KeyboardKey.RightControl or KeyboardKey.LeftAlt or KeyboardKey.RightAlt
                                or KeyboardKey.CapsLock or KeyboardKey.NumLock or KeyboardKey.ScrollLock
                                or KeyboardKey.LeftSuper or KeyboardKey.RightSuper or KeyboardKey.KeyboardMenu
                                or KeyboardKey.PrintScreen or KeyboardKey.Pause or KeyboardKey.F11 or KeyboardKey.F12)
                                continue;
                            game.AnswerAbort(pressed == KeyboardKey.Y);
                            pausePending = false;
                            stepper.Accumulator = 0;
                            break;
                        }
                    }
                    // While paused or asking, the frame is redrawn at alpha 1 with the message,
                    // and no logic step runs.
                    if (game.PausedMsg || game.AbortAsk)
                    {
                        Texture2D pausedFrame = RenderGameFrame(target, game, bank, textures, palette, tiles, 1f, DrawPauseMessage);
                        BeginDrawing();
                        ClearBackground(Color.Black);
                        Present(pausedFrame, Color.White);
                        DrawFpsCounter();
                        EndDrawing();
                        RevealWindow();
                        continue;
                    }
                }
                // A demo ends when the counter at 698 reaches 510, or on any key or pad press. It is
                // checked in every frame, since a press is seen only in the frame it arrives in.
                if (inDemo && (game.Updater.RdCs(698) >= 510 || GetKeyPressed() != 0 || cfg.AnyPadPressed()))
                {
                    ReturnToMenu();
                    continue;
                }
                // FixedStepper decides whether a logic step is due in this frame; input is sampled
                // only then.
                if (stepper.Advance(dt))
                {
                    if (!IsKeyDown(KeyboardKey.P)) pauseLatched = false;
                    // A P still held after the key table was cleared is latched and does not pause
                    // again until it is released.
                    game.PausePressed = pausePending || IsKeyDown(KeyboardKey.P) && !pauseLatched;
                    pausePending = false;
                    game.EscDown = IsKeyDown(KeyboardKey.Escape);
                    bool joy = cfg.JoystickActive;
                    if (keyMap != null)
                    {
                        keyMap.UseJoystick = joy;
                        keyMap.JoystickHook = cfg.PollHook;
                        // With the joystick inactive, keyboard state is turned into scan codes for
                        // the map.
                        if (!joy) FeedScanBytes(keyMap, held);
                    }
                    // --force-levelend starts the end of the current level at the given tick,
                    // setting the next level to current + 1.
                    if (forceLevelEnd >= 0 && game.Ticks == forceLevelEnd)
                    {
                        int level = game.Updater.RdCs(16857);
                        game.Updater.WrCs(16905, (ushort)(level + 1));
                        game.Updater.WrCs(16893, 0xFFFF);
                    }
                    // --ending forces the end of level 10 once, at tick 40, with the same values
                    // TestLevelEnd writes for the last level.
                    if (ending && !endingForced && game.Ticks == 40)
                    {
                        endingForced = true;
                        Console.WriteLine("ending: fin del nivel 10 forzado");
                        game.Updater.WrCs(16905, 0);
                        game.Updater.WrCs(16915, 0xFFFF);
                        game.Updater.WrCs(16893, 0xFFFF);
                    }
                    // For end shots of phase 4, fire is held after 60 frames in phase 3 (the byte
                    // at 540 that FireWait_9772 reads).
                    bool endFire = ending && _presentShot != null && endShotPhase == 4 && game.Dying && game.EndPhase == 3 && ++holdFrames >= 60;
                    // The game gets the six configured keys, with fire also forced by endFire, and
                    // the scan-code map, else the pad map when the joystick is active, else null.
                    game.Step(cfg.KeyDown(0), cfg.KeyDown(1), cfg.KeyDown(2), cfg.KeyDown(3), cfg.KeyDown(4) || endFire, cfg.KeyDown(5), keyMap ?? (joy ? padMap : null));
                    if (game.KeyTableCleared)
                    {
                        game.KeyTableCleared = false;
                        pausePending = false;
                        // After the key table is cleared, a pending pause is dropped and a P still
                        // held is latched.
                        pauseLatched = IsKeyDown(KeyboardKey.P);
                    }
                    if (game.PaletteDirty)
                    {
                        game.PaletteDirty = false;
                        // The new colours are copied into the existing array, so the array handed
                        // to TileCache and ParallaxBg at load stays the one in use.
                        Array.Copy(Palette.FromBytes(game.Logic.Gfx.Rgb), palette, 256);
                    }
                    if (game.TransitionStart)
                    {
                        game.TransitionStart = false;
                        // Snapshots finish the transition at once instead of playing it.
                        if (snapshot) game.Trans.Finish();
                        else
                        {
                            RunTransition();
                            stepper.Accumulator = 0;
                        }
                    }
                    if (game.FolderPending && !snapshot)
                    {
                        game.FolderPending = false;
                        FadeOut();
                        StartFolder();
                        continue;
                    }
                    if (game.NextLevel >= 0)
                    {
                        // On a level change, the values at these ten addresses are carried from
                        // the old state into the freshly loaded one, and the level's folder scene
                        // follows.
                        int next = game.NextLevel;
                        EntityUpdater oldUpdater = game.Updater;
                        ushort[] kept = { 16889, 16861, 16913, 16875, 16953, 16855, 16911, 1892, 1894, 1896 };
                        ushort[] values = kept.Select(a => oldUpdater.RdCs(a)).ToArray();
                        FadeOut();
                        try
                        {
                            LoadGame(0, next);
                        }
                        catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                        {
                            Console.WriteLine($"fin de nivel: nivel {next} sin ficheros en Original ({ex.Message}); se detiene (0674)");
                            if (savedMenu != null) ReturnToMenu();
                            else
                            {
                                LoadGame(0, -1);
                                QueueLevelMusic();
                            }
                            continue;
                        }
                        for (int k = 0; k < kept.Length; k++) game.Updater.WrCs(kept[k], values[k]);
                        // Cached sprite textures are freed, because the new level loads another
                        // sprite set and palette.
                        foreach (Texture2D tex in textures.Values) UnloadTexture(tex);
                        textures.Clear();
                        parallax = null;
                        StartFolder();
                        Console.WriteLine($"cambio de nivel: [41D9]={game.Updater.RdCs(16857)} mapa={game.Logic.Gfx.Cols}x{game.Logic.Gfx.Rows} inicio=({game.Updater.RdCs(16867)},{game.Updater.RdCs(16869)})");
                        continue;
                    }
                    if (game.GameOver)
                    {
                        // GameOver returns to the menu, or, without one, restarts the default
                        // level, fading first when the game asks for it.
                        if (game.FadeOut) FadeOut();
                        if (savedMenu != null) ReturnToMenu();
                        else
                        {
                            LoadGame(0, -1);
                            QueueLevelMusic();
                        }
                        continue;
                    }
                }
                double alpha = stepper.Alpha;
                Texture2D shown = target.Texture;
                // HoldLastFrame shows the last frame again without redrawing: the 4:3 target, or
                // the wide target when it is current.
                if (!game.HoldLastFrame) shown = RenderGameFrame(target, game, bank, textures, palette, tiles, (float)alpha, null);
                else if (WideExtra() > 0 && IsWideReady()) shown = _wideTarget.Texture;
                BeginDrawing();
                ClearBackground(Color.Black);
                Present(shown, Color.White);
                DrawFpsCounter();
                // For ending shots, PresentShot runs after endShotAt frames in the chosen phase,
                // and the loop then ends.
                if (ending && _presentShot != null && !snapshot && game.Dying && game.EndPhase == endShotPhase && ++endShotFrames >= endShotAt)
                {
                    PresentShot();
                    quit = true;
                }
                // A snapshot prints the state, captures the frame and ends the loop.
                if (snapshot)
                {
                    PresentShot();
                    Console.WriteLine($"snapshot: playerOff={game.PlayerOff} player=({game.CurrentX},{game.CurrentY}) cam=({game.CurCamX},{game.CurCamY}) DAA={game.Updater.RdCs(3498)} ticks={game.Ticks} heapBlocks={game.Heap.NUsed} queue={game.CurQueue.Length} tiposSinPortar=[{string.Join(",", game.Updater.UnportedTypes.OrderBy(type => type))}] handlersSinPortar=[{string.Join(",", game.Updater.Unported.Select(hd => "0x" + hd.ToString("X4")))}]");
                    if (DumpEntries)
                        foreach (QueuedSprite q in game.CurQueue)
                            Console.WriteLine($"  cola: sprite=0x{q.Sprite:X4} pal=0x{q.Seg720Byte:X2} pos=({q.X},{q.Y})");
                    ExportCapture(target.Texture, Path.Combine(projectDir, "TMP", "snapshot.png"));
                    quit = true;
                }
                EndDrawing();
                RevealWindow();
            }
        }
        // The perf report divides steps and frames by the elapsed seconds.
        if (perfSeconds > 0)
        {
            double secs = clock.Elapsed.TotalSeconds;
            Console.WriteLine($"perf: {secs:F2} s, frames={frames} fps={frames / secs:F1}, pasosJuego={stepper.Steps} ({stepper.Steps / secs:F2}/s), pasosMenu={menuSteps} ({menuSteps / secs:F2}/s), esperado 23.33/s");
        }
        UnloadRenderTexture(target);
        SoundBank.Unload();
        OptionsOverlay.UnloadFonts();
        CloseWindow();

        void StartMap(int demoMode)
        {
            Console.WriteLine("TRACE 29A8 inicio");
            mapScene = new MenuScene(originalDir, true, -1, false);
            mapMode = demoMode;
            mapAcc = 0;
            // mapFadeT 0 starts a fade-in, and mapPre asks for one step before the first frame.
            mapFadeT = 0;
            mapPre = true;
        }

        void FadeOut()
        {
            // Blocking fade of the last frame over 15 ticks, ending at 16; at 7.5 ticks the
            // brightness is 127. Snapshots skip it.
            if (snapshot) return;
            double t = 0;
            bool wasWide = _lastPresentedWide;
            while (!WindowShouldClose())
            {
                t += GetFrameTime();
                if ((int)(t * 70) >= 16) return;
                byte v = (byte)(255f * (1f - (float)Math.Clamp(t * 70 / 15, 0d, 1d)));
                BeginDrawing();
                ClearBackground(Color.Black);
                // The wide target is faded only when the last frame shown was wide and it is still
                // valid, otherwise the 4:3 target.
                Present(wasWide && IsWide(_wideTarget.Texture) ? _wideTarget.Texture : target.Texture, new Color(v, v, v, (byte)255));
                EndDrawing();
                RevealWindow();
            }
        }

        void StartFolder()
        {
            // The folder scene shown is the one for the current level, read at 16857.
            mapScene = new MenuScene(originalDir, false, game.Updater.RdCs(16857), false);
            mapAcc = 0;
            mapFadeT = 0;
            mapPre = true;
        }

        void LoadGame(int demoMode = 0, int level = -1)
        {
            game = new GameState(Path.Combine(originalDir, "zx.bum"), demoMode, level);
            // Loads the sprite set for the level (read at 1888), then builds the palette and tile
            // cache from the level graphics.
            bank.SetLevelSprites(originalDir, game.Updater.RdCs(1888));
            palette = Palette.FromBytes(game.Logic.Gfx.Rgb);
            tiles = new TileCache(game.Logic.Gfx, palette);
            // Real games start with the configured number of lives, demos with 3.
            game.Hud = new Hud(game.Updater, bank, originalDir, demoMode == 0 ? gcfg.LivesAtStart : 3);
            // In a real game, the byte at 16953 takes the menu's Flag4239 when a menu is set, else
            // keeps its value.
            if (demoMode == 0) game.Updater.WrCsB(16953, menu?.Flag4239 ?? game.Updater.RdCsB(16953));
        }

        void QueueLevelMusic()
        {
            levelMusicPending = true;
        }

        void StartLevelMusic()
        {
            levelMusicPending = false;
            SoundBank.PlayMusic(13);
            // Plays music 13 first, then the level's song from a word table at 41004, indexed by
            // the level read at 16857.
            SoundBank.PlayMusic((byte)game.Updater.RdCs((ushort)(41004 + 2 * game.Updater.RdCs(16857))));
        }

        void StartDemo(bool fade = true)
        {
            savedMenu = menu;
            inDemo = true;
            // The saved menu picks the next demo mode, so demos take turns.
            int demoMode = savedMenu.NextDemoMode();
            menu = null;
            if (fade) FadeOut();
            StartMap(demoMode);
            GetKeyPressed();
        }

        void ReturnToMenu()
        {
            inDemo = false;
            menu = savedMenu;
            menu.StartGame = false;
            menu.Current = Menu.Screen.Main;
            menu.Enter();
            game = null;
            // resyncScene makes SyncMenuScene build a fresh scene for the main screen on the next
            // menu frame.
            resyncScene = true;
        }

        void RunTransition()
        {
            BlockTransition tr = game.Trans;
            int extra = WideExtra();
            bool wide = extra > 0;
            if (wide) EnsureWideTarget(extra);
            // The "from" image is the last frame shown. If it was 4:3 while the transition is
            // wide, it is first copied, centred at WideHudShift, into the wide target.
            if (wide && (!_lastPresentedWide || !IsWideReady()))
            {
                BeginTextureMode(_wideTarget);
                ClearBackground(new(0, 0, 0, 255));
                DrawTexturePro(target.Texture, new Rectangle(0, 0, ScreenWidth, -ScreenHeight),
                    new Rectangle(WideHudShift(), 0, ScreenWidth, ScreenHeight), Vector2.Zero, 0, Color.White);
                EndTextureMode();
            }
            Image from = LoadImageFromTexture(wide ? _wideTarget.Texture : target.Texture);
            Image to;
            if (wide)
            {
                // The "to" image is the new state rendered at alpha 1; in widescreen it is taken
                // from the wide target.
                RenderGameFrame(target, game, bank, textures, palette, tiles, 1f, null);
                to = LoadImageFromTexture(_wideTarget.Texture);
            }
            else
            {
                BeginTextureMode(target);
                ClearBackground(new(0, 0, 0, 255));
                Render(game, bank, textures, palette, tiles, 1f, 0);
                EndTextureMode();
                to = LoadImageFromTexture(target.Texture);
            }
            Color[] fromPx = ImagePixels(from);
            Color[] toPx = ImagePixels(to);
            Color[] mixed = (Color[])fromPx.Clone();
            // In widescreen the wide target's own texture is overwritten with the blend; otherwise
            // a temporary texture is made and unloaded at the end.
            Texture2D tex = wide ? _wideTarget.Texture : LoadTextureFromImage(from);
            int stride = from.Width;
            bool shot = false;
            if (wide) UpdateTextureColors(tex, fromPx);
            int steps = tr.N;
            // At least one tick per step; with N 16 and 4 ticks per step the transition lasts 64
            // ticks, about 0.91 s.
            int perStep = Math.Max(1, tr.Ticks70PerStep);
            int totalTicks = steps * perStep;
            int done = 0;
            double t = 0;
            while (!WindowShouldClose())
            {
                SoundBank.UpdateMusic();
                int ticks = (int)(t * 70);
                // The first step runs straight away; after that, one step every perStep ticks, up
                // to N.
                int want = Math.Min(steps, ticks / perStep + 1);
                if (done < want)
                {
                    while (done < want)
                    {
                        tr.Step_201C();
                        done++;
                    }
                    int x0 = wide ? 0 : Hud.ViewX, x1 = wide ? stride : Hud.ViewX + Hud.ViewW;
                    for (int y = 0; y < Hud.ViewH; y++)
                        for (int x = x0; x < x1; x++)
                        {
                            // Image rows are upside down, so view row y is found at image row 199
                            // - (ViewY + y); in widescreen every column of the row is tested
                            // against the reveal grid.
                            int i = (199 - (Hud.ViewY + y)) * stride + x;
                            mixed[i] = tr.Revealed(x - Hud.ViewX, y) ? toPx[i] : fromPx[i];
                        }
                    UpdateTextureColors(tex, mixed);
                }
                BeginDrawing();
                ClearBackground(Color.Black);
                Present(tex, Color.White);
                // With --present-shot, a single capture is taken once half the steps have run.
                if (_presentShot != null && !shot && done >= Math.Max(1, steps / 2))
                {
                    PresentShot();
                    shot = true;
                }
                EndDrawing();
                RevealWindow();
                if (ticks >= totalTicks) break;
                t += GetFrameTime();
            }
            // Finish completes the transition state whether or not the loop ran to the end.
            tr.Finish();
            if (!wide) UnloadTexture(tex);
            UnloadImage(from);
            UnloadImage(to);
        }

        OptionsOverlay.OverlayAction RunOptionsOverlay()
        {
            EnsureMenuFont();
            var overlay = new OptionsOverlay(gcfg, cfg)
            {
                OnFullscreen = ApplyFullscreen,
                OnMaxFps = SetTargetFPS,
                OnRemoveBorders = ApplyRemoveBorders,
                OnSound = id => SoundBank.Play(id),
                OnControllerChanged = () =>
                {
                    // Key changes made in the overlay are copied into the active menu, or the
                    // saved one during play.
                    Menu targetMenu = menu ?? savedMenu;
                    if (targetMenu == null) return;
                    for (int k = 0; k < 6; k++)
                    {
                        byte scan = KeyRedefiner.ScanOf(cfg.Keys[k]);
                        if (scan != 0) targetMenu.Keys.Primary[k] = scan;
                    }
                    targetMenu.Controls075C = cfg.UseJoystick ? 2 : 0;
                }
            };
            string tabArg = args.FirstOrDefault(x => x.StartsWith("--overlay-tab="));
            string rowArg = args.FirstOrDefault(x => x.StartsWith("--overlay-row="));
            if (tabArg != null) overlay.TabIndex = int.Parse(tabArg.Substring(14));
            if (rowArg != null) overlay.Row = int.Parse(rowArg.Substring(14));
            if (args.Contains("--overlay-filters"))
            {
                overlay.InFilters = true;
                overlay.FRow = 1;
            }
            // For shots the overlay skips its animation, so the single captured frame is final.
            overlay.NoAnim = overlayShot != null;
            RenderTexture2D canvas = LoadRenderTexture(ScreenWidth, ScreenHeight);
            SetExitKey(KeyboardKey.Null);
            Rectangle src = new(0, 0, ScreenWidth, -ScreenHeight);
            while (!overlay.Closed && !WindowShouldClose())
            {
                SoundBank.UpdateMusic();
                BeginTextureMode(canvas);
                // The overlay is drawn over a copy of the last 4:3 frame in its own canvas, so
                // target is left untouched.
                DrawTexturePro(target.Texture, src, new Rectangle(0, 0, ScreenWidth, ScreenHeight), Vector2.Zero, 0, Color.White);
                overlay.Draw(menuFont, _content, GetTime(), DstRect.Width / _content.W, DstRect.Height / _content.H);
                EndTextureMode();
                BeginDrawing();
                ClearBackground(Color.Black);
                Present(canvas.Texture, Color.White);
                // Overlay text is drawn at screen resolution after Present, inside the destination
                // rectangle.
                overlay.DrawText(DstRect, _content);
                DrawFpsCounter();
                if (overlayShot != null)
                {
                    PresentShot();
                    Rlgl.DrawRenderBatchActive();
                    Image img = LoadImageFromScreen();
                    ExportImage(img, overlayShot);
                    UnloadImage(img);
                }
                EndDrawing();
                RevealWindow();
                if (overlayShot != null) break;
                overlay.Step(overlay.Poll(GetTime()));
            }
            UnloadRenderTexture(canvas);
            // Keys and characters typed in the overlay are drained so they do not reach the menu
            // or the game, and the input is polled once more so the Tab that closed the overlay
            // is not taken as a new press that opens it again.
            while (GetKeyPressed() != 0) { }
            while (GetCharPressed() != 0) { }
            // Input is polled once more so the Tab that closed the overlay does not count as a new
            // press that opens it again.
            PollInputEvents();
            return overlay.Action;
        }

        void SyncMenuScene()
        {
            if (resyncScene)
            {
                sceneScreen = null;
                resyncScene = false;
            }
            // A new scene is built only when the menu screen changes; resyncScene forces one even
            // on the same screen.
            if (menu == null || menu.Current == sceneScreen) return;
            sceneScreen = menu.Current;
            // The main screen and the options screen differ only in the last constructor flag.
            menuScene = menu.Current == Menu.Screen.Main
                ? new MenuScene(originalDir, false, -1, false)
                : new MenuScene(originalDir, false, -1, true);
            // The scene reads the menu's selected row through this closure, which gives 0 when
            // there is no menu.
            menuScene.Row774 = () => menu?.Row ?? 0;
            menuAcc = 0;
            if (!snapshot)
            {
                menuFadeT = 0;
                menuPre = true;
            }
            // Snapshots pre-step the scene snapSteps times instead of fading it in.
            if (menuScene != null && snapshot)
                for (int i = 0; i < snapSteps; i++) menuScene.Step();
            if (menuScene != null && args.Contains("--menuscenedebug"))
                foreach (string line in menuScene.Debug()) Console.WriteLine(line);
        }

        void BackToMenu()
        {
            Menu back = menu ?? savedMenu;
            if (back == null) return;
            while (GetKeyPressed() != 0) { }
            while (GetCharPressed() != 0) { }
            // Used by the overlay's back-to-menu action. It clears every map, demo and game state,
            // resets the menu to its main screen, and blocks confirmation until the confirm keys
            // are released.
            menuConfirmBlock = true;
            mapScene = null;
            mapMenu = null;
            mapFadeT = -1;
            mapPre = false;
            levelMusicPending = false;
            inDemo = false;
            back.StartGame = false;
            back.ExitToDos = false;
            back.Redef = null;
            back.JoyRedef = null;
            back.Current = Menu.Screen.Main;
            menu = back;
            back.Enter();
            game = null;
            resyncScene = true;
        }

        void DrawPauseMessage()
        {
            // Shows the pause or abort text at column 11, row 192, the row below the play area.
            game.Hud?.DrawMessage(game.PausedMsg ? "CoolSpot is paused" : "Abort your quest?", 11, 192, palette);
        }
    }
}
