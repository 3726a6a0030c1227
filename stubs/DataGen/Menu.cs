// Stand-in: the scene table MenuScene reads from zx.bum (at 0xF800) for the main menu, the options
// menu, the map and the folder scenes, with their animation and path scripts. Placeholder actors:
// a pointer that follows the menu row, walkers crossing the screen, a bobbing bottle, a marker
// going round the map and the level's sign dropping onto the folder.
namespace DataGen;

public static partial class Program
{
    // Frame words: the menu file (index in SpriteBank.MenuFiles) in the high byte, the frame in the low.
    const int Sprta = 0x000, Sprtb = 0x100, Bottle = 0x200, Spr5b = 0x300;

    static partial void FillZxMenu()
    {
        int at = 0xF800 + 8;
        // Writes words from at onward and gives their start address.
        int Words(params int[] w) { int s = at; foreach (int v in w) { W16(at, v); at += 2; } return s; }
        // Path bytes go in (dx, dy) pairs or 0x85 escapes, so the count stays even.
        int Bytes(params int[] b) { int s = at; foreach (int v in b) W8(at++, v); return s; }
        // A path that loops: its bytes, then 0x85 1 and a jump back to its start.
        int Loop(params int[] b) { int s = Bytes(b); Bytes(0x85, 1); Words(s); return s; }

        int pointer = Words(4, Sprta, 4, Sprta + 1, 0xFFFE);
        int walk = Words(3, Sprtb, 3, Sprtb + 1, 0xFFFE);
        int bottle = Words(6, Bottle, 6, Bottle + 1, 0xFFFE);
        int marker = Words(2, Bottle, 2, Bottle + 1, 0xFFFE);
        int sign = Words(1, Spr5b, 0xFFFF);
        int nudge = Loop(0x85, 0xFD, 1, 0, 0x85, 0xFD, 0xFF, 0);           // 3 right, 3 left
        int right = Loop(2, 0);                                              // 2 right per step
        int bob = Loop(0x85, 0xF8, 0, 0xFF, 0x85, 0xF8, 0, 1);              // 8 up, 8 down
        int round = Loop(0x85, 0xD8, 2, 0xFF, 0x85, 0xD8, 2, 1, 0x85, 0xB0, 0xFE, 0); // 40 up-right, 40 down-right, 80 left
        int drop = Bytes(0x85, 0xE0, 0, 4, 0x85, 0);                         // 32 steps of 4 down, then stays

        // Scene records: steps until the end (0 none), row 0's y and the rows' spacing (Program's
        // DrawMenu), then actors (x, y, animation, path, flags 1 follow row, 2 wrap, 4 frame + level).
        int main = Words(700, 4, 10,
            92, 0, pointer, nudge, 1,
            16, 150, walk, right, 2,
            240, 100, bottle, bob, 0, 0xFFFF);
        int options = Words(0, 70, 12,
            76, 0, pointer, nudge, 1,
            100, 170, walk, right, 2, 0xFFFF);
        int map = Words(160, 0, 0,
            60, 150, marker, round, 0, 0xFFFF);
        int folder = Words(120, 0, 0,
            152, -40 & 0xFFFF, sign, drop, 4,
            16, 160, walk, right, 2, 0xFFFF);
        at = 0xF800;
        Words(main, options, map, folder);
    }
}
