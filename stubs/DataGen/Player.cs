namespace DataGen;

// The animation scripts run on the player's block (EntityAdvanceAnim_72DD format: delay, frame
// pairs; 0xFFFE loops to the start, 0xFFFF ends, 0xFFEC a v writes word v at a). Frames are
// player frame ids (att.dat). Not the original data.
public static partial class Program
{
    static void PlayerAnim(int addr, int end, params int[] pairs)
    {
        foreach (int w in pairs) { W16(addr, w); addr += 2; }
        W16(addr, end);
    }

    static partial void FillZxPlayer()
    {
        const int Loop = 0xFFFE, End = 0xFFFF;
        // PlayerLogic.Play: SpawnPlayer's idle (21264) and reappear (20150), walk, rise, fall,
        // hurt and the shot (frame 0 of fram.dat, like the other placeholder scripts).
        PlayerAnim(21264, Loop, 12, 0, 12, 1);
        PlayerAnim(20150, End, 6, 0, 6, 1, 6, 0, 6, 1);
        PlayerAnim(0xE800, Loop, 6, 2, 6, 3, 6, 4, 6, 5);
        PlayerAnim(0xE812, Loop, 6, 6);
        PlayerAnim(0xE818, Loop, 6, 7);
        PlayerAnim(0xE81E, End, 6, 8, 6, 9, 6, 8, 6, 9);
        PlayerAnim(0xE830, Loop, 6, 0);
        // Set on the player by the entity code: A560's knock-down (20454, ends), A40A's grab
        // (20278) and A65A's trap (19478, ends: PlayerLogic lets go when it does).
        PlayerAnim(20454, End, 60, 8);
        PlayerAnim(20278, Loop, 8, 9);
        PlayerAnim(19478, End, 90, 9);
        // GameState's energy deaths: the animation's last command sets [16853], which ends the
        // dying loop. Each call takes 3 off the delay, so delay d ends it on call d / 3 + 1: with
        // lives 19766 on call 103, without 19904 on 76 (--test-death).
        foreach (var (a, d) in new[] { (19766, 306), (19904, 225) })
            PlayerAnim(a, End, d, 10, 0xFFEC, 16853, 0xFFFF);
        // The player's part in the out-of-time death, game-over, continue and level-end scenes;
        // their effects end the loop.
        foreach (int a in new[] { 20722, 19734, 28953, 27794, 28819, 28711, 29023, 29249 })
            PlayerAnim(a, Loop, 8, 10);
    }
}
