namespace DataGen;

// The player's animation scripts in the data segment (EntityAdvanceAnim_72DD format: delay,
// frame pairs; 0xFFFE loops to the start, 0xFFFF ends). Frames are player frame ids (att.dat).
public static partial class Program
{
    static void Anim(int addr, int end, params int[] pairs)
    {
        foreach (int w in pairs) { W16(addr, w); addr += 2; }
        W16(addr, end);
    }

    static partial void FillZxPlayer()
    {
        const int Loop = 0xFFFE, End = 0xFFFF;
        Anim(21264, Loop, 12, 0, 12, 1);               // reposo (SpawnPlayer)
        Anim(20150, End, 6, 0, 6, 1, 6, 0, 6, 1);      // reaparecer, luego reposo
        Anim(0xE800, Loop, 6, 2, 6, 3, 6, 4, 6, 5);    // andar
        Anim(0xE812, Loop, 6, 6);                      // subir
        Anim(0xE818, Loop, 6, 7);                      // caer
        Anim(0xE81E, End, 6, 8, 6, 9, 6, 8, 6, 9);     // golpe
        Anim(0xE830, Loop, 6, 200, 6, 201);            // disparo
    }
}
