/*
 * These tests build MenuScene on the placeholder data and drive it by calling Step or Key until
 * G41D5 turns nonzero. They check the folder scene, the main menu's idle timeout and how a cursor
 * move restarts it, the two ways off the map, and the interpolation self-test.
 */
using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The menu, map and folder scenes on the placeholder data in Original/.
public class MenuSceneTests
{
    static string Orig()
    {
        for (string? d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            if (Directory.Exists(Path.Combine(d, "Original"))) return Path.Combine(d, "Original");
        throw new DirectoryNotFoundException("Original");
    }

    /// <summary>
    /// Counts steps until G41D5 becomes nonzero, capped at 100000 so a scene that never ends fails
    /// instead of hanging.
    /// </summary>
    static int StepsToEnd(MenuScene s)
    {
        int n = 0;
        while (s.G41D5 == 0 && n < 100000) { s.Step(); n++; }
        return n;
    }

    [Fact]
    public void FolderSceneEndsWithAResult()
    {
        var s = new MenuScene(Orig(), false, 3, false);
        StepsToEnd(s);
        Assert.Equal(0xFFFF, s.G41D5);
        Assert.Equal(3, s.FolderLevel);
    }

    [Fact]
    public void MainMenuIdleEndsInDemoAndTheCursorRestartsIt()
    {
        // A first, untouched scene measures the idle length; the second scene repeats it with a
        // row change one step before the end.
        int idle = StepsToEnd(new MenuScene(Orig(), false, -1, false));
        var s = new MenuScene(Orig(), false, -1, false);
        int row = 0;
        // Replaces the row source with a captured variable so the test decides when the cursor
        // moves.
        s.Row774 = () => row;
        for (int i = 0; i < idle - 1; i++) s.Step();
        row = 1;
        s.Step();
        Assert.Equal(0, s.G41D5);
        Assert.Equal(idle - 1, StepsToEnd(s));   // the step that saw the move is the first of the new wait
        Assert.Equal(0xFFFF, s.G41D5);
    }

    [Fact]
    public void LeavingTheMapGoesBackToTheMenuAndConfirmStartsTheGame()
    {
        var leave = new MenuScene(Orig(), true, -1, false);
        // The same first argument ends the scene with 1 when the second is true and with 0xFFFF
        // when it is false.
        leave.Key(true, true);
        Assert.Equal(1, leave.G41D5);
        var act = new MenuScene(Orig(), true, -1, false);
        act.Key(true, false);
        Assert.Equal(0xFFFF, act.G41D5);
    }

    [Fact]
    public void InterpolatedPositionsMoveSmoothly() => Assert.Equal(0, MenuScene.SelfTestInterp(Orig()));
}
