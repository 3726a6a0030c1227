using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The self-tests the program runs with --test-config, --test-timing, --test-interp and --test-overlay.
public class SelfTests
{
    [Fact]
    public void ConfigRoundTrip()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, GameConfig.SelfTest(Path.Combine(dir, "Config.cfg")));
    }

    [Fact]
    public void FixedStepTiming() => Assert.Equal(0, FixedStepper.SelfTest());

    [Fact]
    public void SpriteInterpolation() => Assert.Equal(0, Interp.SelfTest());

    // Tabs, rows, filters, the volume applied at once through SoundBank.Volume, key capture.
    [Fact]
    public void OptionsOverlay() => Assert.Equal(0, CoolSpotPort.OptionsOverlay.SelfTest(Directory.CreateTempSubdirectory().FullName));
}
