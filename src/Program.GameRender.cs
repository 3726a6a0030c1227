/*
 * Draws one game frame into a 320x200 render target. Camera and sprite positions are blended
 * between the previous and current logic step by alpha. The layers go in a fixed order: background
 * (parallax, flat colour or the death bands), the first tile pass, the sprite queue, the player,
 * the second tile pass and then the HUD. In widescreen, RenderGameFrame draws the world into the
 * wider _wideTarget and shifts the 320-column HUD by WideHudShift. It then copies the left 320
 * columns back into the 4:3 target, so both textures hold a usable frame. Sprite textures are
 * built on first use from palette-indexed frames and kept in the caller's dictionary, keyed by
 * frame and palette offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace CoolSpotPort;

public static partial class Program
{
    /// <summary>Draws the game into the render target; in widescreen the world is drawn into the wide
    /// target and the 4:3 target gets the left 320 columns with the HUD on top.</summary>
    private static Texture2D RenderGameFrame(RenderTexture2D target, GameState game, SpriteBank bank,
        Dictionary<(SpriteFrame Frame, byte Palette), Texture2D> textures, Color[] palette, TileCache tiles,
        float alpha, Action? extra)
    {
        // we is the number of extra virtual columns on each side; 0 or less means the plain 4:3
        // path, where everything goes into the one target.
        int we = WideExtra();
        if (we <= 0)
        {
            BeginTextureMode(target);
            ClearBackground(new(0, 0, 0, 255));
            Render(game, bank, textures, palette, tiles, alpha, 0);
            // extra, such as the pause message, is drawn inside the same texture mode after the
            // world, so it lands on top of the HUD.
            extra?.Invoke(); EndTextureMode(); return target.Texture;
        }
        // Rebuilds _wideTarget only when the side width has changed, so its width is always 320 +
        // 2 * we.
        EnsureWideTarget(we);
        BeginTextureMode(_wideTarget);
        ClearBackground(new(0, 0, 0, 255));
        // Passing we makes Render draw the background and tiles across the whole wide width, not
        // just 320 columns.
        Render(game, bank, textures, palette, tiles, alpha, we);
        if (extra != null)
        {
            // The overlay is written for a 320-column layout, so it is translated by the same
            // shift as the HUD; the batch is flushed before the matrix is popped.
            Rlgl.PushMatrix(); Rlgl.Translatef(WideHudShift(), 0, 0);
            extra();
            Rlgl.DrawRenderBatchActive(); Rlgl.PopMatrix();
        }
        EndTextureMode();
        // The 4:3 target is filled from the wide frame as well, so later code that reads
        // target.Texture, such as a transition or a capture, still finds a complete frame.
        BeginTextureMode(target);
        // The negative source height flips the render texture, which raylib stores upside down;
        // only columns 0..319 of the wide frame are taken.
        DrawTexturePro(_wideTarget.Texture, new(0, 0, ScreenWidth, -ScreenHeight),
            new(0, 0, ScreenWidth, ScreenHeight), Vector2.Zero, 0, Color.White);
        // Two 16-column black strips over rows 32..191 restore the borders of the 288-wide play
        // area, which the wide render filled with world.
        DrawRectangle(0, 32, 16, 160, Color.Black);
        DrawRectangle(ScreenWidth - 16, 32, 16, 160, Color.Black);
        // The HUD is drawn again unshifted (false), because the copied columns held the shifted
        // widescreen HUD rather than the 4:3 one.
        game.Hud?.Draw(palette, HudTex(bank, textures, palette), false);
        extra?.Invoke();
        EndTextureMode();
        // The wide texture is returned; Present tells it apart from target by its texture id
        // (IsWide).
        return _wideTarget.Texture;
    }

    /// <summary>
    /// True only when _wideTarget exists and was built for the current side width; it lets a held
    /// frame or a transition reuse the last wide image instead of redrawing it.
    /// </summary>
    private static bool IsWideReady() => _wideE == WideExtra() && _wideTarget.Texture.Id != 0;

    private static void Render(GameState game, SpriteBank bank,
        Dictionary<(SpriteFrame Frame, byte Palette), Texture2D> textures, Color[] palette,
        TileCache tiles, float alpha, int we = 0)
    {
        // Camera interpolation between the previous and current logic step.
        float camXF = game.PrevCamX + (game.CurCamX - game.PrevCamX) * alpha;
        // alpha runs from 0 to 1 between logic steps. For example, PrevCamY 100, CurCamY 104 and
        // alpha 0.25 give 101.
        float camYF = game.PrevCamY + (game.CurCamY - game.PrevCamY) * alpha;
        // The play area starts at screen column 16 and row 32, so the camera point maps there: a
        // camera X of 100 gives camX 84, and a world X of 100 is drawn at column 16.
        int camX = (int)MathF.Round(camXF) - 16;
        int camY = (int)MathF.Round(camYF) - 32;

        // Built once and reused; the main loop sets parallax to null on a level change, so the
        // next frame rebuilds it from the new level graphics.
        parallax ??= new ParallaxBg(game.Logic.Gfx, palette);
        // extW is the total extra width over both sides.
        int extW = 2 * we;
        int bgL = we > 0 ? 16 : 0;
        // In widescreen these widen the 288-column background: with we 40, extW is 80, bgL is 16
        // and bgR is 80 + 320 - 16 - 288 = 96, so the fill runs from column 0 and is 400 wide (320
        // + 80).
        int bgR = we > 0 ? extW + ScreenWidth - 16 - 288 : 0;
        // While dying, the banded death background replaces both the parallax and the first tile
        // pass.
        if (game.Dying)
            DrawDeathBackground(game.Updater, palette, we);
        else
        {
            // The value at 1888 selects the parallax set; values of 7 or more get a flat fill in
            // palette colour 64 instead.
            int track = game.Updater.RdCs(1888);
            if (track >= 7)
                DrawRectangle(16 - bgL, 32, 288 + bgL + bgR, 160, palette[64]);
            else
                parallax.Draw(track, camXF, camYF, game.Updater.RdCs(698) - 2 + alpha, bgL, bgR);
            // The tile pass with 0xC000 is drawn before any sprite; the 0x4000 pass further down
            // comes after the player, so those tiles cover sprites.
            tiles.Draw(camX, camY, 0xC000, 0, extW);
        }
        // The queued sprites are drawn before the player, so the player appears in front of them.
        DrawQueue(game, bank, textures, palette, camX, camY, alpha, we);

        // The player is skipped when either hide flag is set or when the bank has no frame for
        // SprValue; otherwise pf, the flip flag and the offsets come back from bank.Player.
        if (!game.HidePlayer && !game.CurSprHide && bank.Player(game.SprValue, out var pf, out bool pflip, out int xOff, out int yOff))
        {
            // The player always uses palette offset 0, so it shares cache entries with HUD frames
            // of the same SpriteFrame.
            var pkey = (pf, (byte)0);
            if (!textures.TryGetValue(pkey, out var pt)) textures[pkey] = pt = BuildTexture(pf, palette);
            float renderX = game.PrevSprX + (game.CurSprX - game.PrevSprX) * alpha;
            float renderY = game.PrevSprY + (game.CurSprY - game.PrevSprY) * alpha;
            // Rounding is done after subtracting the camera, so the player and the tiles snap to
            // the same pixel grid.
            int drawX = (int)MathF.Round(renderX - camX);
            int drawY = (int)MathF.Round(renderY + yOff - camY);
            // When flipped, the x offset is mirrored about the frame width. For a 32-wide frame
            // with xOff 4, the flipped change is -32 + 1 - 4 = -35, against +4 unflipped.
            if (xOff != 0) drawX += pflip ? -pf.Width + 1 - xOff : xOff;
            // A negative source width mirrors the texture horizontally in raylib.
            Rectangle src = new(0, 0, pflip ? -pt.Width : pt.Width, pt.Height);
            DrawTextureRec(pt, src, new(drawX, drawY), Color.White);
        }

        // Second tile pass, drawn over the player; it is left out during the death sequence.
        if (!game.Dying)
            tiles.Draw(camX, camY, 0x4000, 0, extW);

        if (we > 0)
        {
            // In widescreen, black bands over rows 0..31 and 192..199 across the full width hide
            // world drawn outside the 160-row play area, where the HUD goes.
            DrawRectangle(0, 0, ScreenWidth + extW, 32, Color.Black);
            DrawRectangle(0, 192, ScreenWidth + extW, 8, Color.Black);
        }
        // The HUD keeps its 320-column layout, shifted so that it sits in the centre of the wide
        // frame; the flag tells Hud.Draw that it is in the wide layout.
        if (we > 0) { Rlgl.PushMatrix(); Rlgl.Translatef(WideHudShift(), 0, 0); }
        game.Hud?.Draw(palette, HudTex(bank, textures, palette), we > 0);
        if (we > 0) { Rlgl.DrawRenderBatchActive(); Rlgl.PopMatrix(); }
    }

    /// <summary>
    /// Returns a lookup from frame index to texture for the HUD; a texture is built with palette
    /// offset 0 the first time an index is asked for and is cached in the shared dictionary.
    /// </summary>
    private static Func<int, Texture2D> HudTex(SpriteBank bank,
        Dictionary<(SpriteFrame Frame, byte Palette), Texture2D> textures, Color[] palette) => i =>
        {
            SpriteFrame f = bank.Frames[i]; var key = (f, (byte)0);
            if (!textures.TryGetValue(key, out var t)) textures[key] = t = BuildTexture(f, palette);
            return t;
        };

    /// <summary>Horizontal shift that centres the 320-column layer in the widescreen target.</summary>
    private static int WideHudShift()
    {
        // With content X0 0, width 320 and 40 virtual columns of side bar, the shift is 0 + 160 +
        // 40 - 160 = 40, so the 320-column layer starts right after the left extra columns.
        return (int)MathF.Round(_content.X0 + _content.W / 2f + SideBarVirtual() - 160f);
    }

    /// <summary>Draws the sprite queue; in widescreen, sprites of sign entities are re-centred per layer.</summary>
    private static void DrawQueue(GameState game, SpriteBank bank,
        Dictionary<(SpriteFrame Frame, byte Palette), Texture2D> textures, Color[] palette,
        int camX, int camY, float alpha, int we = 0)
    {
        // Each current queue entry gets a position blended from the previous queue by
        // Interp.QueuePos; the usedPrev flags are shared across the calls of this frame.
        var cur = game.CurQueue; var prev = game.PrevQueue;
        var usedPrev = new bool[prev.Length];
        Dictionary<ushort, int> signEnts = game.Updater.SignEnts;
        // Sprites are collected only in widescreen, because sign layers need their horizontal
        // extent before anything can be drawn; in 4:3 each part is drawn at once.
        var signTex = we > 0 ? new List<(Texture2D Tex, float X, float Y, bool Flip, int Layer, int Width)>() : null;
        // With no sign entities, all stored layer centres are cleared, so the next sign layer to
        // appear computes a fresh centre.
        if (signEnts.Count == 0) Array.Clear(game.SignCenterX);
        for (int i = 0; i < cur.Length; i++)
        {
            var q = cur[i];
            var (rfx, ry) = Interp.QueuePos(prev, cur, i, alpha, usedPrev);
            // Bit 15 of the sprite word is the horizontal flip flag.
            bool flip = (q.Sprite & 0x8000) != 0;
            float py = MathF.Round(ry - camY);
            // A sprite is made of parts, each with its own frame, x offset and y delta; parts
            // whose frame could not be loaded (null) are skipped.
            foreach (var (f, ox, deltaY) in bank.FramParts(q.Sprite))
            {
                float sy = py + deltaY;
                if (f == null) continue;
                float rx = MathF.Round(rfx - camX);
                // As for the player, the x offset is mirrored about the part's width when flipped.
                if (ox != 0) rx += flip ? -f.Width + 1 - ox : ox;
                // The key includes the palette byte, because BuildTexture adds it to every pixel
                // index, so the same frame with another palette needs its own texture.
                var key = (f, (byte)q.Seg720Byte);
                if (!textures.TryGetValue(key, out var t)) textures[key] = t = BuildTexture(f, palette, (byte)q.Seg720Byte);
                if (signTex != null)
                    signTex.Add((t, rx, sy, flip, q.Ent != 0 && signEnts.TryGetValue(q.Ent, out int signLayer) ? signLayer + 1 : 0, t.Width));
                else
                    DrawTextureRec(t, new(0, 0, flip ? -t.Width : t.Width, t.Height), new(rx, sy), Color.White);
            }
        }
        if (signTex == null) return;
        // One slot per sign layer plus slot 0 for ordinary sprites, so a sprite's Layer indexes
        // the array directly.
        var shift = new int[game.SignCenterX.Length + 1];
        for (int layer = 0; layer < game.SignCenterX.Length; layer++)
        {
            var grp = signTex.Where(e => e.Layer == layer + 1).ToList();
            // A layer with no sprites in this frame loses its centre, so it is computed again when
            // the layer comes back.
            if (grp.Count == 0) { game.SignCenterX[layer] = null; continue; }
            // Layer index 3 uses a fixed centre of 160, which gives it the same shift as the HUD.
            if (layer == 3) game.SignCenterX[layer] = 160f;
            else if (layer == 4)
            {
                float credX = game.Updater.CreditsX - camX;
                int len = game.Updater.CreditsLen;
                // Index 4 centres on the credits line computed from CreditsX and CreditsLen rather
                // than on the sprites' extent. For example, credX 100, length 9 and widest part 16
                // give (200 - 160 + 16) / 2 = 28.
                game.SignCenterX[layer] = (2f * credX - 16 * (len + 1) + grp.Max(e => e.Width)) / 2f;
            }
            else if (layer == 5) game.SignCenterX[layer] = (grp.Min(e => e.X) + grp.Max(e => e.X + e.Width)) / 2f;
            else game.SignCenterX[layer] ??= (grp.Min(e => e.X) + grp.Max(e => e.X + e.Width)) / 2f;
            // The shift moves the layer centre to column 160 of the centred 320-column layer. For
            // example, a centre of 100 with WideHudShift 40 gives a shift of 100.
            shift[layer + 1] = (int)MathF.Round(160f + WideHudShift() - game.SignCenterX[layer]!.Value);
        }
        // Drawing happens in a second pass, in queue order, so overlap between sprites stays as in
        // the queue while each one gets its layer's shift.
        foreach (var s in signTex)
            DrawTextureRec(s.Tex, new(0, 0, s.Flip ? -s.Tex.Width : s.Tex.Width, s.Tex.Height),
                new(s.X + shift[s.Layer], s.Y), Color.White);
    }

    private static Texture2D BuildTexture(SpriteFrame frame, Color[] palette, byte pal = 0)
    {
        // The image starts fully transparent, so pixels that are skipped below stay see-through.
        Image img = GenImageColor(frame.Width, frame.Height, new Color(0, 0, 0, 0));
        for (int y = 0; y < frame.Height; y++)
            for (int x = 0; x < frame.Width; x++)
            {
                // Frame pixels are row-major palette indices, and index 0 is transparent.
                byte p = frame.Pixels[y * frame.Width + x];
                // The palette offset is added with byte wraparound: p 250 with pal 10 reads colour
                // 4.
                if (p != 0) ImageDrawPixel(ref img, x, y, palette[(byte)(p + pal)]);
            }
        Texture2D tex = LoadTextureFromImage(img);
        // The CPU image is freed once uploaded; the caller owns the returned texture and unloads
        // it when the cache is cleared.
        UnloadImage(img);
        return tex;
    }

    /// <summary>Background of the death sequence: one palette colour per line, with the band
    /// colour advancing every few lines.</summary>
    private static void DrawDeathBackground(EntityUpdater u, Color[] pal, int we = 0)
    {
        // Draws one background row in the given palette colour, wrapped to 0..255. In widescreen
        // the row spans the full wide width from column 0, otherwise the 288 columns from column
        // 16, and it always starts at screen row 32.
        void Row(int r, int c)
        {
            Color col = pal[c & 0xFF];
            if (we > 0) DrawRectangle(0, 32 + r, ScreenWidth + 2 * we, 1, col);
            else DrawRectangle(16, 32 + r, 288, 1, col);
        }

        // The row count comes from the value at 735, capped at the 160-row play area; zero or less
        // falls back to all 160 rows.
        int lines = Math.Min((int)u.RdCs(735), 160);
        if (lines <= 0) lines = 160;
        // The sum wraps to 0 only when the value at 16895 is 0xFFFF; then every row uses the
        // single colour read at 704.
        if ((ushort)(u.RdCs(16895) + 1) == 0)
        {
            int pair = u.RdCs(704) & 0xFF;
            for (int r = 0; r < lines; r++) Row(r, pair);
            return;
        }
        // Otherwise bands are drawn starting at the colour read at 782, with the repeat count read
        // at 784.
        int colour = u.RdCs(782) & 0xFF, repeat = u.RdCs(784);
        int left = lines, row = 0;
        // Each band is repeat rows of the colour, one row of colour + 1 and one row of the colour,
        // and then the colour goes up by one. With repeat 2 and colour 10 the rows are 10, 10, 11,
        // 10, 11, 11, 12, 11, and so on; with repeat 0 there is one row per colour.
        while (true)
        {
            if (repeat != 0)
            {
                for (int n = repeat; n != 0; n--)
                {
                    Row(row++, colour);
                    // left counts the rows still to draw, so the loop stops exactly at the row
                    // limit, even in the middle of a band.
                    if (--left == 0) return;
                }
                Row(row++, colour + 1);
                if (--left == 0) return;
            }
            Row(row++, colour);
            colour++;
            if (--left == 0) return;
        }
    }
}
