using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace CoolSpotPort;

/// <summary>
/// Stage entities. The spawn list of the stage is read entry by entry. Each entry holds a kind,
/// a stage parameter, X, Y and a flip flag, and ends at 0xFFFF. Each entry gets a 0x3A-byte block.
/// Its X is moved 16 px left, and the stage parameter goes to word +0x34. Each entity uses the
/// shared stage handler (0x99E7).
/// </summary>
public static class Entities
{
    /// <summary>
    /// A code-segment offset maps to a file offset by adding 0x200. For example, cs 0x7C86 reads
    /// file bytes 0x7E86 and 0x7E87.
    /// </summary>
    public const int CsToFile = 0x0200;   // cs 0x0000 -> file 0x0200

    /// <summary>Pointer to the entries list.</summary>
    public const ushort SpawnListPtrAddr = 0x7C86;

    /// <summary>Shared stage handler (0x99E7).</summary>
    public const ushort SpawnHandler = 0x99E7;

    /// <summary>
    /// Reads a little-endian word, so the bytes 0x34, 0x12 give 0x1234. An offset past the end of
    /// the file throws instead of returning a value.
    /// </summary>
    static ushort Rd16(byte[] zx, int csOff) => (ushort)(zx[csOff + CsToFile] | (zx[csOff + CsToFile + 1] << 8));

    /// <summary>Creates the stage entities from the spawn list; returns them in list order.</summary>
    public static List<Entity> SpawnEntityList(byte[] zx, EntityHeap heap, ushort ptrAddr = SpawnListPtrAddr)
    {
        var list = new List<Entity>();
        // The word at cs:[ptrAddr] is the cs offset of the first entry. p stays in cs terms, and
        // Rd16 adds the file shift.
        int p = Rd16(zx, ptrAddr);
        while (true)
        {
            // Each entry is five words (10 bytes). Only the kind word is tested for 0xFFFF, so a
            // list with no terminator reads until Rd16 runs past the file and throws.
            ushort kind = Rd16(zx, p); p += 2;
            if (kind == 0xFFFF) break;                                 // terminator
            ushort stageParam = Rd16(zx, p); p += 2;
            ushort x = Rd16(zx, p); p += 2;
            ushort y = Rd16(zx, p); p += 2;
            ushort flipFlag = Rd16(zx, p); p += 2;

            ushort off = heap.AllocBlock(Entity.Size);
            // This subtraction wraps as ushort. X=0x0050 gives 0x0040, and X=0x0008 gives 0xFFF8,
            // which reads as -8 when cast to short.
            heap.InitDefaults(off, y, (ushort)(x - 0x10), y);          // extra: X moved 16 px left
            var e = new Entity(heap, off);
            // Only the low byte of the flip word is kept.
            e.Flip = (byte)flipFlag;
            e.Handler = SpawnHandler;
            heap.SetAnimClear(off, kind);
            heap.SetField34(off, stageParam);                          // extra: word +0x34 = stage param
            list.Add(e);
        }
        return list;
    }

    /// <summary>Diagnostic: parses the list from the .ZX at [0x7C86] and writes the entities.</summary>
    public static void RunTest(string zxPath)
    {
        byte[] zx = File.ReadAllBytes(zxPath);
        Console.WriteLine($"cs:[7C86] = 0x{Rd16(zx, SpawnListPtrAddr):X4} (esperado 0x85D2)");
        var heap = new EntityHeap();
        var list = SpawnEntityList(zx, heap);
        Console.WriteLine($"Heap: nUsed={heap.NUsed} endOff=0x{heap.EndOff:X4}");
        Console.WriteLine($"Entidades creadas: {list.Count}");
        for (int i = 0; i < list.Count; i++) Console.WriteLine($"[{i}] {list[i]}");
    }

    /// <summary>
    /// Diagnostic of the shared dispatch: 4 entities over 2 steps.
    /// A inside, B outside with extra words set, C outside, D without anim.
    /// </summary>
    public static void RunScrollTest(string zxPath)
    {
        byte[] zx = File.ReadAllBytes(zxPath);
        var heap = new EntityHeap();
        var upd = new EntityUpdater(zx, heap);
        var A = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 100, 100));   // inside, anim 0x7878
        var B = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 600, 100));   // outside
        B.SetW(0x0C, 0x200); B.SetW(0x12, 50); B.SetW(0x14, 60);
        var C = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 600, 100));   // outside, no flag
        var D = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 100, 100));   // without anim
        D.Anim24 = 0x0000;
        string[] names = { "A dentro", "B fuera+flag", "C fuera", "D sin anim" };
        var ents = new[] { A, B, C, D };
        // Two dispatches show what the first step leaves behind, such as freed entities, for the
        // second step.
        for (int paso = 1; paso <= 2; paso++)
        {
            upd.DispatchAll_2172();
            Console.WriteLine($"paso {paso}:");
            for (int i = 0; i < ents.Length; i++)
                Console.WriteLine($"  {names[i]}: " +
                    (ents[i].Freed ? "liberada"
                        : $"X={(short)ents[i].X} Y={(short)ents[i].Y} handler=0x{ents[i].Handler:X4}"));
        }
        // Lists the handlers the updater met but has no port for.
        foreach (var h in upd.Unported) Console.WriteLine($"  handler sin portar: 0x{h:X4}");
    }

    /// <summary>
    /// Diagnostic of <see cref="EntityUpdater.CameraSprite_99E7"/>: 3 entities, cam=(10,20).
    /// A plain; B with [+0x34]==0; C with [+0x24]==0.
    /// </summary>
    public static void RunCam99E7Test(string zxPath)
    {
        byte[] zx = File.ReadAllBytes(zxPath);
        var heap = new EntityHeap();
        var upd = new EntityUpdater(zx, heap) { Cam744 = 10, Cam746 = 20 };
        var A = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 100, 50));
        A.Handler = 0x99E7;
        var B = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 100, 50));
        B.Handler = 0x99E7; B.Field34 = 0;
        var C = new Entity(heap, heap.Spawn9608(0, 0x592C, 0x7878, 100, 50));
        C.Handler = 0x99E7; C.Anim24 = 0;
        Console.WriteLine($"antes: A=({A.X},{A.Y}) +34={A.Field34:X4} +24={A.Anim24:X4}");
        // The queue is cleared so its count covers only the three calls below.
        upd.SpriteQueue.Clear();
        bool a = upd.CameraSprite_99E7(A); bool b = upd.CameraSprite_99E7(B); bool c = upd.CameraSprite_99E7(C);
        Console.WriteLine($"A vive={a} X={(short)A.X} Y={(short)A.Y} cola={upd.SpriteQueue.Count}" +
            (upd.SpriteQueue.Count > 0 ? $" q0=(x={upd.SpriteQueue[0].X},y={upd.SpriteQueue[0].Y})" : ""));
        Console.WriteLine($"B(+34=0) vive={b} libre={B.Freed}; C(+24=0) vive={c} libre={C.Freed}");
    }

    /// <summary>Diagnostic of the debris burst (<see cref="EntityUpdater.SpawnDebrisBurst_6F5E"/>).</summary>
    public static void RunDebrisTest(string zxPath)
    {
        byte[] zx = File.ReadAllBytes(zxPath);
        var heap = new EntityHeap();
        var upd = new EntityUpdater(zx, heap) { G2EA = 0x0100, G2EC = 0x0080 };
        int n0 = heap.NUsed;
        upd.SpawnDebrisBurst_6F5E(false);
        Console.WriteLine($"bloques antes={n0} despues={heap.NUsed} (delta={heap.NUsed - n0})");
        ushort off = 0;
        // This walks the heap from offset 0, block by block, for NUsed blocks.
        for (int i = 0; i < heap.NUsed; i++)
        {
            ushort h = heap.Rd16(off);
            var e = new Entity(heap, off);
            if ((h & 0x8000) != 0)
                Console.WriteLine($"  [{i}] off=0x{off:X4} handler=0x{e.Handler:X4} x={(short)e.X} y={(short)e.Y} w3A={(short)e.W(0x3A)} w3C={(short)e.W(0x3C)}");
            // The low 11 bits of a header are the block length, and bit 15 marks a block in use. A
            // header of 0x803A is a live block, and the next header is 0x3A bytes further on.
            off = (ushort)(off + (h & 0x7FF));
        }
        foreach (var hh in upd.Unported) Console.WriteLine($"  handler sin portar: 0x{hh:X4}");
    }

    /// <summary>Runs the shared update for N steps and prints the state of each entity.</summary>
    public static void RunUpdateTest(string zxPath, int steps, ushort cam744 = 0, ushort cam746 = 0)
    {
        byte[] zx = File.ReadAllBytes(zxPath);
        var heap = new EntityHeap();
        var list = SpawnEntityList(zx, heap);
        var upd = new EntityUpdater(zx, heap) { Cam744 = cam744, Cam746 = cam746 };
        Console.WriteLine($"Entidades: {list.Count}  cam=({cam744},{cam746})  cs:[4203]={upd.Step4203}");
        for (int s = 0; s < steps; s++)
        {
            // The queue is cleared each step, so the printed count is for that step alone.
            upd.SpriteQueue.Clear();
            upd.DispatchAll_2172();
            foreach (var h in upd.Unported) Console.WriteLine($"  handler sin portar: 0x{h:X4}");
            Console.WriteLine($"paso {s + 1}: " + string.Join(" ",
                list.Select((e, i) => e.Freed ? $"[{i}]free" : $"[{i}]({(short)e.X},{(short)e.Y})"))
                + $" cola={upd.SpriteQueue.Count}");
        }
    }
}

/// <summary>A sprite queued for drawing: sprite, segment byte, position and owning entity.</summary>
public readonly record struct QueuedSprite(ushort Sprite, ushort Seg720Byte, ushort X, ushort Y, ushort Ent = 0);
