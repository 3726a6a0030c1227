/*
 * Draws the menu text and frames of the menu and map scenes. DrawMenu picks one view: joystick
 * redefinition, keyboard redefinition, the main menu or the options list, in that order.
 * RenderSceneFrame always draws a 4:3 frame into target first; in widescreen it then redraws into
 * _wideTarget, with the background across the full width and the foreground translated to the
 * centre. During that foreground draw, MenuScene.WideClipL and WideClipR hold the clip columns
 * from MenuWideExtent, and they go back to 0 afterwards.
 */
using System;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace CoolSpotPort;

public static partial class Program
{
    /// <summary>
    /// Shader for sharp bilinear and vibrance, with its uniform locations; Present in Program.cs
    /// loads it the first time one of those effects is on.
    /// </summary>
    private static Shader _post;
    private static bool _postLoaded;
    private static int _locTexSize, _locSharp, _locVib;

    private static void DrawRedefineBackground()
    {
        if (menuBg == null) return;
    }

    private static void DrawMenu(Menu m)
    {
        if (menuFont == null) return;
        // The blink flips on bit 2 of a 70/3-per-second counter, so it changes every 4 counts
        // (12/70 s, about 0.17 s) between palette offset 8 and 0.
        int pal = ((int)(GetTime() * 70 / 3.0) & 4) != 0 ? 8 : 0;
        // Joystick redefinition takes precedence over keyboard redefinition, which takes
        // precedence over the normal screens.
        if (m.JoyRedef != null)
        {
            menuFont.Print(5, 10, "redefine keys", 0);
            // Prompts are revealed up to and including the current Index, so each one appears as
            // its turn comes; a recorded key name is printed one column after its label.
            for (int i = 0; i < JoyRedefiner.Prompts.Length && i <= m.JoyRedef.Index; i++)
            {
                var (label, col, row) = JoyRedefiner.Prompts[i];
                menuFont.Print(col, row, label, 0);
                if (m.JoyRedef.Shown[i] != null) menuFont.Print(col + label.Length + 1, row, m.JoyRedef.Shown[i], 0);
            }
        }
        else if (m.Redef != null)
        {
            menuFont.Print(5, 10, "redefine keys", 0);
            for (int i = 0; i < KeyRedefiner.Prompts.Length && i <= m.Redef.Index; i++)
            {
                var (label, col, row) = KeyRedefiner.Prompts[i];
                menuFont.Print(col, row, label, 0);
                if (m.Redef.Shown[i] != null) menuFont.Print(col + label.Length + 1, row, m.Redef.Shown[i], 0);
            }
        }
        else if (m.Current == Menu.Screen.Main)
        {
            // Pal(row) gives the blinking offset only to the selected row.
            menuFont.Print(15, 4, "start  game", Pal(0)); menuFont.Print(17, 14, "options", Pal(1)); menuFont.Print(13, 24, "exit to windows", Pal(2));
        }
        else
        {
            // Both arrays are indexed by option id, not by visible row: cols holds each label's
            // column before the +2 added when printing.
            int[] cols = { 12, 10, 9, 12, 14, 16 };
            string[] txt = { "redefine keys", "difficulty:", "controls:", "music:", "sfx:", "exit" };
            // Only the ids listed in VisibleOptionRows are printed, one per 12 pixels from y 70.
            // Pal returns 0 here because the screen is not Main, so option rows never blink.
            for (int vi = 0; vi < Menu.VisibleOptionRows.Length; vi++)
            {
                int idx = Menu.VisibleOptionRows[vi];
                int y = 38 + 12 * vi + 32;
                menuFont.Print(cols[idx] + 2, y, txt[idx], Pal(vi));
                switch (idx)
                {
                    // Values go at fixed columns; difficulty 0, 1 and anything else print as easy,
                    // norm and hard.
                    case 1: menuFont.Print(24, y, m.Difficulty == 0 ? "easy" : m.Difficulty == 1 ? "norm" : "hard", 0); break;
                    case 2: menuFont.Print(21, y, m.Cfg.ModeText(), 0); break;
                    case 3: menuFont.Print(21, y, m.MusicOn ? "on" : "off", 0); break;
                    case 4: menuFont.Print(21, y, m.SfxOn ? "on" : "off", 0); break;
                }
            }
        }
        // Blinks a row only when it is the selected one and the main screen is showing; the colour
        // offset pal is taken from the enclosing method.
        int Pal(int r) => r == m.Row && m.Current == Menu.Screen.Main ? pal : 0;
    }

    /// <summary>Draws a menu/map scene; in widescreen the background is drawn across the wide target
    /// and the foreground is shifted to the centre and clipped to the scene extent.</summary>
    private static Texture2D RenderSceneFrame(RenderTexture2D target, Action drawBg, Action<int, int> drawBgWide, Action drawFg)
    {
        // The 4:3 frame is always drawn, even in widescreen, so target.Texture holds a current
        // frame for captures and for the options overlay.
        BeginTextureMode(target);
        ClearBackground(new(0, 0, 0, 255));
        drawBg();
        drawFg();
        EndTextureMode();
        int we = WideExtra();
        if (we <= 0) return target.Texture;
        EnsureWideTarget(we);
        int shift = WideHudShift();
        BeginTextureMode(_wideTarget);
        ClearBackground(new(0, 0, 0, 255));
        // The wide background gets the centring shift and the total width (320 + 2 * extra) so it
        // can fill every column.
        drawBgWide(shift, ScreenWidth + 2 * we);
        // The background batch is flushed before the matrix push, so only the foreground is drawn
        // under the translation.
        Rlgl.DrawRenderBatchActive();
        Rlgl.PushMatrix();
        Rlgl.Translatef(shift, 0, 0);
        (int X0, int X1) extent = MenuWideExtent();
        // The clip holds only for this foreground draw and is reset to 0 right after, so the 4:3
        // draw above, and any later draw, is not clipped.
        MenuScene.WideClipL = extent.X0;
        MenuScene.WideClipR = extent.X1;
        drawFg();
        MenuScene.WideClipL = MenuScene.WideClipR = 0;
        Rlgl.DrawRenderBatchActive();
        Rlgl.PopMatrix();
        EndTextureMode();
        return _wideTarget.Texture;
    }

    /// <summary>Left/right clip of the centred scene in the widescreen target.</summary>
    private static (int X0, int X1) MenuWideExtent()
    {
        int w = WideExtra();
        if (w <= 0) return (0, 0);
        int shift = WideHudShift();
        // Both values are margin widths outside the centred 288-column play area. With shift 40
        // and extra 40, left is 40 + 16 = 56 and right is 400 - 40 - 16 - 288 = 56; negative
        // results become 0.
        return (Math.Max(0, shift + 16), Math.Max(0, ScreenWidth + 2 * w - shift - 16 - 288));
    }
}
