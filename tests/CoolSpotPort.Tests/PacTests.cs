using CoolSpotPort;
using Xunit;

namespace CoolSpotPort.Tests;

public class PacTests
{
    [Fact]
    public void PacDecodeReadsLiteralsAndRepeats()
    {
        // length 9: literals 1 2, then 0x55 five times, then literals 7 8
        byte[] packed = { 9, 0, 0, 0, 0x01, 1, 2, 0x82, 0x55, 0x01, 7, 8 };
        Assert.Equal(new byte[] { 1, 2, 0x55, 0x55, 0x55, 0x55, 0x55, 7, 8 }, PlayerLogic.PacDecode(packed));
    }
}
