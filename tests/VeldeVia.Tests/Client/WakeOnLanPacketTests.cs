using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class WakeOnLanPacketTests
{
    [Fact]
    public void TheMagicPacketIsSixFfBytesThenTheMacSixteenTimes()
    {
        var mac = WakeOnLan.ParseMac("0a-1B.2c:3d4E5f");
        Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F }, mac);

        var packet = WakeOnLan.BuildMagicPacket(mac!);

        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        for (var i = 0; i < 16; i++)
            Assert.Equal(mac, packet[(6 + i * 6)..(12 + i * 6)]);
    }

    [Theory]
    [InlineData("0A:1B:2C:3D:4E")]
    [InlineData("0A:1B:2C:3D:4E:5F:60")]
    [InlineData("")]
    public void AnythingButTwelveHexDigitsIsNoMac(string text)
    {
        Assert.Null(WakeOnLan.ParseMac(text));
    }
}
