using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

/// The self-tests the program runs with --test-config, --test-timing and --test-interp.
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
}
