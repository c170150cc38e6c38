using DilemmaRemotePlayHost;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public class ControllerPacketTests
{
    [Fact]
    public void TryParse_ReadsEveryFieldOfTheSnapshot()
    {
        var packet = new byte[22];
        "DLRP"u8.CopyTo(packet);
        packet[4] = 1;
        BitConverter.GetBytes(0x10u).CopyTo(packet, 6);
        BitConverter.GetBytes((short)1234).CopyTo(packet, 10);
        BitConverter.GetBytes((short)-5).CopyTo(packet, 16);
        packet[19] = 200;
        BitConverter.GetBytes((ushort)7).CopyTo(packet, 20);

        Assert.True(ControllerPacket.TryParse(packet, out var state));
        Assert.Equal(0x10u, state.Buttons);
        Assert.Equal(1234, state.LeftX);
        Assert.Equal(-5, state.RightY);
        Assert.Equal(200, state.R2);
        Assert.Equal(7, state.Sequence);
    }
}
