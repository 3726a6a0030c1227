/*
 * Works out, level by level, which object types in each level's spawn table are ported. Collect
 * reads the table from Seg714 and keeps the first entry and the count of each type. For each type
 * it builds a fresh GameState, spawns that one entry, and finds the heap blocks it made. It then
 * runs the contact hook, three update dispatches and the hit handler, and records any new stubs or
 * Unported entries in a Row. Run prints one line per type for levels 0 to 10, then a summary per
 * type whose verdict comes from Done.
 */
using System;
using System.Collections.Generic;

using System.Linq;

namespace CoolSpotPort;

/// <summary>Inventario de aparición: recorre la tabla de objetos de cada nivel, crea cada tipo
/// una vez y comprueba si su aparición, su actualización y sus golpes están traducidos.</summary>
public static class Inventory
{
    /// <summary>
    /// Hook08 holds the word at heap block offset +8, and Hook08Ok is false only when calling it
    /// adds a new "hit:" stub. UnportedHit stays null only when the default is used.
    /// </summary>
    public sealed record Row(int Level, int Type, int Count, ushort SpawnWord, bool SpawnPorted, ushort Update, ushort Hit,
        List<ushort> UnportedUpd, int Blocks, ushort Hook08 = 0, bool Hook08Ok = true, List<ushort>? UnportedHit = null, string? Error = null);

    /// <summary>
    /// Difficulty 2 applies unless the caller passes another.
    /// </summary>
    public static List<Row> Collect(string zx, int level, int difficulty = 2)
    {
        var rows = new List<Row>();
        var probe = new GameState(zx, 0, level);
        var init = probe.Logic.Seg714;
        var types = new SortedDictionary<int, (int Count, int At, int Room, int Fx)>();
        // Reads a little-endian word, so bytes 0x34, 0x12 give 0x1234. Past the end of the array
        // it returns 0xffff, so a cut-off table still ends both loops.
        int At(int o) => o + 1 < init.Length ? init[o] | (init[o + 1] << 8) : 0xffff;
        // The table is a room word followed by (x, type) word pairs up to a 0xffff mark, repeated
        // until a 0xffff appears where a room word would be.
        for (int o = 0; At(o) != 0xffff; o += 2)
        {
            int room = At(o);
            for (o += 2; At(o) != 0xffff; o += 2)
            {
                int x = At(o);
                int t = At(o + 2);
                // With the loop's own += 2, each entry advances four bytes, so o - 2 below is the
                // offset of the entry's x word.
                o += 2;
                // Only the first entry of each type keeps its offset, room and x; later entries
                // only raise Count. Room is scaled by 16, so room 3 gives 48. Fx keeps the low
                // byte of x.
                types[t] = types.TryGetValue(t, out var e)
                    ? (e.Count + 1, e.At, e.Room, e.Fx)
                    : (1, o - 2, room << 4, x & 0xff);
            }
        }
        // Types come out in ascending order because the dictionary is sorted.
        foreach (var (t, old) in types)
        {
            var room = old.Room;
            var fx = old.Fx;
            var at = old.At;
            var count = old.Count;
            // Each type gets a new GameState, so heap blocks and Unported lists from one type
            // never reach the next.
            var g = new GameState(zx, 0, level);
            var u = g.Updater;
            var h = g.Heap;
            u.Difficulty41D7 = difficulty;
            // For type 306 and above the word is 0.
            var spawnWord = t < 306 ? u.RdCs((ushort)(0xa1c8 + t)) : (ushort)0;
            var mark = h.NUsed;
            var spawned = new List<ushort>();
            ushort upd = 0, hit = 0, hitHook = 0;
            var unported = new List<ushort>();
            var unportedHit = new List<ushort>();
            var hook08Ok = true;
            string? error = null;
            var spawnPorted = false;
            try
            {
                u.UnportedTypes.Clear();
                u.SpawnObjectEntry(g.Logic.Seg714, at, t, room, fx * 16);
                spawnPorted = !u.UnportedTypes.Contains(t);
                // Walks the heap block by block. The low 11 bits of a header are the block size,
                // and a size of 0 ends the walk. A block counts only when bit 15 is set and its
                // word at +4 equals this entry's offset.
                for (int o = 0; o < EntityHeap.Size; )
                {
                    var w = h.Rd16(o); var sz = w & 0x07ff; if (sz == 0) break;
                    if ((w & 0x8000) != 0 && h.Rd16(o + 4) == at && at != 0)
                    { spawned.Add((ushort)o); if (upd == 0) { upd = h.Rd16(o + 6); hit = h.Rd16(o + 10); hitHook = h.Rd16(o + 8); } }
                    o += sz;
                }
                if (spawned.Count > 0)
                {
                    // Puts the camera 32 units before the object on each axis, clamped at 0,
                    // before the updates run.
                    u.Cam744 = (ushort)Math.Max(0, room - 32);
                    u.Cam746 = (ushort)Math.Max(0, fx * 16 - 32);
                    if (hitHook != 0)
                    {
                        // Copies the stubs first, so only "hit:" stubs that the hook adds make it
                        // fail.
                        var before = new HashSet<string>(g.Logic.Stubs);
                        g.Logic.HitHookForTest(g.PlayerOff, spawned[0], hitHook);
                        hook08Ok = !g.Logic.Stubs.Any(x => !before.Contains(x) && x.StartsWith("hit:"));
                    }
                    u.Unported.Clear();
                    // Each of the three passes clears both sprite queues before dispatching.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        u.SpriteQueue.Clear(); u.SpriteQueueBack.Clear();
                        u.DispatchAll_2172();
                    }
                    unported.AddRange(u.Unported);
                    // A hit word of 0 or 0x2265 skips the handler test.
                    if (hit != 0 && hit != 0x2265)
                    {
                        u.Unported.Clear();
                        for (int o = 0; o < EntityHeap.Size;)
                        {
                            var w = h.Rd16(o); var sz = w & 0x07ff; if (sz == 0) break;
                            if ((w & 0x8000) != 0 && h.Rd16(o + 4) == at && at != 0 && h.Rd16(o + 10) == hit)
                            { u.CallHitHandlerForTest((ushort)o); break; }
                            o += sz;
                        }
                        unportedHit.AddRange(u.Unported);
                    }
                }
            }
            catch (Exception ex) { error = ex.GetType().Name + " " + ex.Message; Console.WriteLine($"  EXC nivel {level} tipo {t}: {error}"); }
            rows.Add(new(level, t, count, spawnWord, spawnPorted, upd, hit, unported, spawned.Count, hitHook, hook08Ok, unportedHit, error));
        }
        return rows;
    }

    /// <summary>Condición de cierre por tipo derivada, jamás listada.</summary>
    public static bool Done(Row r) =>
        r.SpawnPorted && r.Blocks > 0 && r.UnportedUpd.Count == 0 &&
        (r.UnportedHit?.Count ?? 0) == 0 && r.Hook08Ok && r.Error == null;

    /// <summary>
    /// The probe state is used only to print word 0x760 for the level.
    /// </summary>
    public static void Run(string zx)
    {
        var everyLevel = new List<Row>();
        for (int lvl = 0; lvl <= 10; lvl++)
        {
            var probe = new GameState(zx, 0, lvl);
            Console.WriteLine($"== nivel {lvl}: [760]={probe.Updater.RdCs(0x760)} tipos distintos:");
            foreach (var r in Collect(zx, lvl))
            {
                everyLevel.Add(r);
                // Only the first failing check is shown, in this order. Error is checked last, so
                // a row with an exception can still show another status.
                var status =
                    !r.SpawnPorted ? "SPAWN-PENDIENTE" :
                    r.Blocks == 0 ? "anulado/sin bloque" :
                    r.UnportedUpd.Count > 0 ? "update-pendiente " + string.Join(",", r.UnportedUpd.Select(x => x.ToString("X4"))) :
                    (r.UnportedHit?.Count ?? 0) > 0 ? "golpe-pendiente " + string.Join(",", r.UnportedHit!.Select(x => x.ToString("X4"))) :
                    !r.Hook08Ok ? "contacto(+8)-pendiente " + r.Hook08.ToString("X4") :
                    r.Error != null ? "EXC" : "portado";
                Console.WriteLine($"  t={r.Type,3} n={r.Count,3} A1C8+t=0x{r.SpawnWord:X4} upd=0x{r.Update:X4} hit=0x{r.Hit:X4} {status}");
            }
        }
        Console.WriteLine("== resumen por tipo (niveles 1..10 / total niveles 0..10) ==");
        // Level 0 is left out of the summary. Groups are sorted by total entry count, and the
        // words shown come from each group's first row.
        foreach (var g in everyLevel.Where(r => r.Level >= 1).GroupBy(r => r.Type).OrderByDescending(x => x.Sum(r => r.Count)))
        {
            var levels = g.Select(r => r.Level).Distinct().ToList();
            var e = g.First();
            var est = g.All(Done) ? "portado" : "PENDIENTE";
            Console.WriteLine($"  t={g.Key,3} niveles1-10={levels.Count} ({string.Join(' ', levels)}) entradas={g.Sum(r => r.Count)} A1C8=0x{e.SpawnWord:X4} upd=0x{e.Update:X4} hit=0x{e.Hit:X4} {est}");
        }
    }
}
