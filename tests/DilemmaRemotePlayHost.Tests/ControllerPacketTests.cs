/*
 * Tests how ControllerPacket parses the 22-byte DLRP snapshot, its wrap-around sequence
 * comparison, and CommandLine.Parse. Snapshot builds one valid packet field by field. The
 * rejection test then changes one field at a time, so each false result has a single cause.
 */
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public class ControllerPacketTests
{
    private static byte[] Snapshot()
    {
        // Layout: magic at 0, version at 4, uint buttons at 6, short left X at 10, short right Y
        // at 16, byte R2 at 19 and ushort sequence at 20. All other bytes stay zero.
        var packet = new byte[22];
        "DLRP"u8.CopyTo(packet);
        packet[4] = 1;
        BitConverter.GetBytes(0x10u).CopyTo(packet, 6);
        BitConverter.GetBytes((short)1234).CopyTo(packet, 10);
        BitConverter.GetBytes((short)-5).CopyTo(packet, 16);
        packet[19] = 200;
        BitConverter.GetBytes((ushort)7).CopyTo(packet, 20);
        return packet;
    }

    [Fact]
    public void TryParse_ReadsEveryFieldOfTheSnapshot()
    {
        Assert.True(ControllerPacket.TryParse(Snapshot(), out var state));
        Assert.Equal(0x10u, state.Buttons);
        Assert.Equal(1234, state.LeftX);
        Assert.Equal(-5, state.RightY);
        Assert.Equal(200, state.R2);
        Assert.Equal(7, state.Sequence);
    }

    [Fact]
    public void TryParse_RejectsWrongLengthMagicOrVersion()
    {
        Assert.False(ControllerPacket.TryParse(Snapshot().Take(21).ToArray(), out _));
        var badMagic = Snapshot();
        badMagic[0] = (byte)'X';
        Assert.False(ControllerPacket.TryParse(badMagic, out _));
        var badVersion = Snapshot();
        badVersion[4] = 2;
        Assert.False(ControllerPacket.TryParse(badVersion, out _));
    }

    [Fact]
    public void IsNewer_WrapsAroundAndRejectsDuplicatesAndStalePackets()
    {
        // 2 is newer than 65535 across the wrap. 0 against 32768 is half the range apart and does
        // not count as newer.
        Assert.True(ControllerPacket.IsNewer(2, 65535));
        Assert.False(ControllerPacket.IsNewer(65535, 2));
        Assert.False(ControllerPacket.IsNewer(9, 9));
        Assert.False(ControllerPacket.IsNewer(0, 32768));
    }

    [Fact]
    public void CommandLineParse_TakesValuesOnlyWhenTheyAreNotFlags()
    {
        // stray comes before any flag and is dropped. --audio is followed by another flag, so its
        // value is null. Names match regardless of case, so --PIN 2 replaces --pin 1.
        var options = CommandLine.Parse(new[] { "stray", "--Host", "a", "--audio", "--pin", "1", "--PIN", "2" });

        Assert.Equal("a", options["host"]);
        Assert.True(options.ContainsKey("audio"));
        Assert.Null(options["audio"]);
        Assert.Equal("2", options["pin"]);
        Assert.False(options.ContainsKey("stray"));
    }
}
