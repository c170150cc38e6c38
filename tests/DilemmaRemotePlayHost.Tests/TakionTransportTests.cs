/*
 * Plays the console's side over loopback. A UdpClient bound to PlayStationTakionMessages.Port
 * receives the host's INIT and answers with crafted replies to test the tag and signature checks.
 * A connected TCP socket pair feeds the control channel hand-built frames in split writes. One
 * PlayStationSessionCrypto, built from two fixed 16-byte arrays, serves both the code under test
 * and the test's own frames, so the two sides agree. Every network wait is capped by Limit.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Polyfills;
using Xunit;
using static DilemmaRemotePlayHost.PlayStationTakionMessages;

namespace DilemmaRemotePlayHost.Tests;

/// <summary>The session's checks: the Takion handshake's tag, BANG's signature, the control channel's framing and counters.</summary>
public class TakionTransportTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Fixed bytes so every run uses the same keys: the first array is 7, 14, ... 112 and the
    /// second is 1 through 16.
    /// </summary>
    private static readonly PlayStationSessionCrypto Crypto = PlayStationSessionCrypto.Create(
        Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray(), Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());

    [Fact]
    public async Task Handshake_RejectsAnAnswerForAnotherTag()
    {
        // A separate loopback address for each test lets each one bind the same fixed port.
        using var console = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.6.1"), Port));
        var connect = PlayStationTakionTransport.ConnectAsync("127.0.6.1", CancellationToken.None);
        var init = await console.ReceiveAsync().WaitAsync(Limit);
        // The host's INIT gives the tag and MTU that the reply must carry.
        Assert.True(TryDecodeInit(init.Buffer, out var hostTag, out var mtu));
        // Echoes a tag one higher than the host's, which the handshake must refuse.
        await SendAsync(console, init.RemoteEndPoint, EncodeInitAck(hostTag + 1, 7, mtu));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connect.WaitAsync(Limit));
        Assert.Contains("wrong tag", error.Message);
    }

    [Fact]
    public async Task Launch_RejectsABangSignedForAnotherKey()
    {
        using var console = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.6.2"), Port));
        var connect = PlayStationTakionTransport.ConnectAsync("127.0.6.2", CancellationToken.None);
        var init = await console.ReceiveAsync().WaitAsync(Limit);
        Assert.True(TryDecodeInit(init.Buffer, out var hostTag, out var mtu));
        await SendAsync(console, init.RemoteEndPoint, EncodeInitAck(hostTag, 7, mtu));
        // This time the tag matches, so the connection completes.
        await using var transport = await connect.WaitAsync(Limit);

        var launch = transport.LaunchControllerStreamAsync("session", Crypto, false, null, null, CancellationToken.None);
        // An INIT-ACK that arrives after the transport's answer timeout makes it repeat INIT: skip those.
        UdpReceiveResult big;
        do big = await console.ReceiveAsync().WaitAsync(Limit);
        while (TryDecodeInit(big.Buffer, out _, out _));
        // BIG carries the launch spec in its encrypted form.
        Assert.True(TryDecodeBig(big.Buffer, out var encryptedSpec, out _, out _));
        // Passing the received spec through EncryptLaunchSpec again gives back the plain spec,
        // from which the test reads HandshakeKey.
        Assert.True(TryDecodeLaunchSpec(Crypto.EncryptLaunchSpec(encryptedSpec), out var spec));
        // Signed with the right handshake key, but over a key other than the one BANG carries.
        var sentKey = new PlayStationTakionKeyExchange().PublicKey;
        var signedKey = new PlayStationTakionKeyExchange().PublicKey;
        var bang = new PlayStationBangResult(12, sentKey, SignPublicKey(spec!.HandshakeKey, signedKey));
        await SendAsync(console, big.RemoteEndPoint, EncodeBang(hostTag, bang));

        // The host checks the signature against the key BANG carries and fails the launch.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launch.WaitAsync(Limit));
        Assert.Contains("signature", error.Message);
    }

    [Fact]
    public async Task ControlChannel_ReadsSplitFrames_AndCountsOnlyNonEmptyOnes()
    {
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        // Only one connection is needed; stopping the listener leaves the accepted socket open.
        listener.Stop();
        var console = server.GetStream();

        // Login at counter 1, an empty keepalive that takes no counter, the session ID at counter 2.
        var sessionId = "AbCdEfGhIjKlMnOpQrStUvWx0123";
        // Encryption keeps the payload length, as the 8- and 12-byte reads below show. So the
        // login frame takes bytes 0–8, the keepalive bytes 9–16, and the session-ID frame starts
        // at byte 17. The writes below cover bytes 3–12 and then 13 onward.
        byte[] frames = [.. Frame(0x05, 1, [0]), .. Frame(0xFE, 0, []), .. Frame(0x33, 2, [0, .. Encoding.ASCII.GetBytes(sessionId)])];
        // pendingBytes hands the channel the first 3 bytes as if already read. remoteCounter 1
        // matches the login frame's counter.
        await using var channel = new PlayStationAuthenticatedControlChannel(
            client, client.GetStream(), Crypto, localCounter: 5, remoteCounter: 1, pendingBytes: frames.AsSpan(0, 3).ToArray());
        var negotiate = channel.NegotiateLoginAndSessionIdAsync();
        // The second write splits the keepalive's header.
        await console.WriteAsync(frames, 3, 10);
        // The pause lets the channel read the partial header before the rest arrives.
        await Task.Delay(50);
        await console.WriteAsync(frames, 13, frames.Length - 13);

        var login = await negotiate.WaitAsync(Limit);
        Assert.True(login.LoginAccepted);
        // False because the console sent its own session ID.
        Assert.False(login.UsedFallbackSessionId);
        Assert.Equal(sessionId, login.SessionId);

        // The keepalive was answered with an empty 0x01FE; the host's own frames start at 5.
        await channel.SetMicrophoneMutedAsync(true, CancellationToken.None);
        await channel.ConnectMicrophoneAsync(CancellationToken.None);
        // The keepalive reply comes first and is only the 8-byte header with counter 0.
        Assert.Equal(Frame(0x01FE, 0, []), await ReadAsync(console, 8));
        Assert.Equal(Frame(0x36, 5, [0, 1, 1, 0x59]), await ReadAsync(console, 12));
        // Counter 6 follows 5, so the empty keepalive reply consumed no counter.
        Assert.Equal(Frame(0x30, 6, [0, 0]), await ReadAsync(console, 10));
    }

    /// <summary>
    /// Layout: two zero bytes, a big-endian 16-bit length, a big-endian 16-bit type, two zero
    /// bytes, then the payload. An empty payload is not encrypted, so its counter is unused; for
    /// example, Frame(0x01FE, 0, []) is 00 00 00 00 01 FE 00 00.
    /// </summary>
    private static byte[] Frame(ushort type, ulong counter, byte[] payload)
    {
        var encrypted = payload.Length == 0 ? payload : Crypto.Encrypt(counter, payload);
        return [0, 0, (byte)(encrypted.Length >> 8), (byte)encrypted.Length, (byte)(type >> 8), (byte)type, 0, 0, .. encrypted];
    }

    /// <summary>
    /// Loops over partial reads until exactly count bytes have arrived; a read of 0 means the peer
    /// closed the connection.
    /// </summary>
    private static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var n = await stream.ReadAsync(buffer, read, count - read).WaitAsync(Limit);
            Assert.True(n > 0, "The connection closed early.");
            read += n;
        }
        return buffer;
    }

    private static Task<int> SendAsync(UdpClient udp, IPEndPoint to, byte[] packet) => udp.SendAsync(packet, packet.Length, to);
}
