// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN.
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DilemmaRemotePlayHost;
using Polyfills;
using static DilemmaRemotePlayHost.PlayStationTakionMessages;

namespace PlayStationStandIn;

/// <summary>
/// The console's side of a session: the authenticated control channel on TCP 9295 and the Takion
/// stream on UDP 9296, both through the host's own crypto and wire-format code.
/// </summary>
internal sealed partial class StandInConsole
{
    private const uint TakionServerVersion = 12;
    private static readonly TimeSpan ControlKeepaliveInterval = TimeSpan.FromSeconds(2);
    // 48 kHz stereo Opus in 10 ms frames, a format PlayStationAudioOutput plays.
    private static readonly PlayStationAudioFormat StreamAudioFormat = new(2, 16, 48_000, 480, 0);

    private readonly ConcurrentDictionary<IPEndPoint, TakionSession> _takionSessions = new();
    // The session crypto and ID of the newest authenticated control channel; BIG must name that ID.
    private volatile ControlSession? _controlSession;

    private sealed record ControlSession(PlayStationSessionCrypto Crypto, string SessionId);

    private sealed class TakionSession(uint hostTag, uint consoleTag)
    {
        public uint HostTag { get; } = hostTag;
        public uint ConsoleTag { get; } = consoleTag;
        public PlayStationGkCrypt? Crypt { get; set; }
        // Sent again, unchanged, when BIG is repeated because one of them was lost.
        public byte[][] LaunchAnswers { get; set; } = [];
        public bool ControllerOpen { get; set; }
        public ushort LastButtonChange { get; set; }
    }

    /// <summary>Serves /sie/ps5/rp/sess/ctrl on a connection whose request headers were read.</summary>
    private async Task HandleControlSessionAsync(TcpClient client, NetworkStream stream,
        IReadOnlyDictionary<string, string> headers, byte[] pendingBytes, CancellationToken ct)
    {
        // RP-Auth is the registration key encrypted at counter 0 with the keys of the pending
        // session-init; matching it proves the host holds that registration.
        var pending = PendingSession;
        var crypto = pending is { } session ? PlayStationSessionCrypto.Create(session.Nonce, session.Morning) : null;
        var auth = headers.FirstOrDefault(static header => string.Equals(header.Key, "RP-Auth", StringComparison.OrdinalIgnoreCase)).Value;
        byte[]? sentKey = null;
        try { sentKey = crypto?.Decrypt(0, Convert.FromBase64String(auth ?? "")); }
        catch (FormatException) { }
        if (crypto is null || sentKey is null || !sentKey.SequenceEqual(Convert.FromHexString(pending!.Value.RegistKeyHex)))
        {
            Log("control channel: RP-Auth does not match the pending session's registration; answered 403.");
            await WriteAsciiAsync(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n", ct).ConfigureAwait(false);
            return;
        }

        // The server type's first byte 0x02 is what the host checks after decrypting at counter 0.
        var serverType = RandomNumberGenerator.GetBytes(16);
        serverType[0] = 0x02;
        await WriteAsciiAsync(stream,
            "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n" +
            $"RP-Server-Type: {Convert.ToBase64String(crypto.Encrypt(0, serverType))}\r\n\r\n", ct).ConfigureAwait(false);

        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var sessionId = new string(RandomNumberGenerator.GetBytes(32).Select(b => alphabet[b % alphabet.Length]).ToArray());
        _controlSession = new ControlSession(crypto, sessionId);

        // The host's own channel class frames this side too, with the counters swapped: this side
        // encrypts from 1 (0 went into RP-Server-Type) and reads the host's frames from 5 (0 to 4
        // went into its request headers).
        await using var channel = new PlayStationAuthenticatedControlChannel(
            client, stream, crypto, localCounter: 1, remoteCounter: 5, pendingBytes);
        using var end = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await channel.SendControlMessageAsync(0x05, new byte[] { 0 }, ct).ConfigureAwait(false);
            await channel.SendControlMessageAsync(0x33, new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(sessionId)).ToArray(), ct).ConfigureAwait(false);
            Log($"control channel: authenticated; login accepted, session {sessionId}.");
            var keepalives = SendControlKeepalivesAsync(channel, end.Token);
            // The host's frames (keepalive answers, microphone connect and mute) are read in order
            // so the counter stays in step; the host's close ends the read with an error.
            try { await channel.RunMaintenanceAsync(end.Token).ConfigureAwait(false); }
            finally
            {
                end.Cancel();
                try { await keepalives.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // The host's channel class reports the peer's close as the PS5 closing; here the peer
            // is the host.
            Log("control channel: closed by the host.");
        }
    }

    private static async Task SendControlKeepalivesAsync(PlayStationAuthenticatedControlChannel channel, CancellationToken ct)
    {
        while (true)
        {
            await Task.Delay(ControlKeepaliveInterval, ct).ConfigureAwait(false);
            await channel.SendControlMessageAsync(0xFE, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
        }
    }

    private static Task WriteAsciiAsync(NetworkStream stream, string text, CancellationToken ct)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        return stream.WriteAsync(bytes, 0, bytes.Length, ct);
    }

    private async Task RunTakionAsync(CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(Address, Port));
        try
        {
            while (true)
            {
                UdpReceiveResult received;
                try { received = await udp.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (SocketException) { continue; }
                try { await HandleTakionPacketAsync(udp, received.RemoteEndPoint, received.Buffer).ConfigureAwait(false); }
                catch (Exception ex) when (ex is InvalidOperationException or SocketException)
                {
                    Log("takion: dropped a packet from " + received.RemoteEndPoint + ": " + ex.Message);
                }
            }
        }
        finally
        {
            // Shutting down ends every open stream, as a console going to rest mode would.
            foreach (var pair in _takionSessions)
                if (pair.Value.Crypt is { } crypt)
                    try { await SendAsync(udp, pair.Key, crypt.Seal(Disconnect, pair.Value.HostTag, Encoding.UTF8.GetBytes("The console is shutting down."))).ConfigureAwait(false); }
                    catch (SocketException) { }
        }
    }

    private async Task HandleTakionPacketAsync(UdpClient udp, IPEndPoint from, byte[] packet)
    {
        if (TryDecodeInit(packet, out var hostTag, out var mtu))
        {
            // A repeated INIT of the same handshake keeps its tag, so whichever answer arrives
            // first addresses this session.
            if (!_takionSessions.TryGetValue(from, out var session) || session.HostTag != hostTag)
            {
                session = new TakionSession(hostTag, CreateTag());
                _takionSessions[from] = session;
                Log($"takion: handshake from {from} (MTU {mtu}).");
            }
            await SendAsync(udp, from, EncodeInitAck(hostTag, session.ConsoleTag, mtu)).ConfigureAwait(false);
            return;
        }
        if (!_takionSessions.TryGetValue(from, out var stream) || !TryReadHeader(packet, out var type, out var tag))
            return;
        if (tag != stream.ConsoleTag)
        {
            Log($"takion: dropped a packet with a wrong tag (0x{tag:X8}).");
            return;
        }
        if (type == Big)
        {
            if (stream.Crypt is null)
                stream.LaunchAnswers = Launch(stream, packet);
            foreach (var answer in stream.LaunchAnswers)
                await SendAsync(udp, from, answer).ConfigureAwait(false);
            return;
        }
        if (!IsSealed(type) || stream.Crypt?.Open(packet, out var sequence) is not { } body)
        {
            Log("takion: dropped a packet that failed authentication.");
            return;
        }
        switch (type)
        {
            case Ack when TryDecodeAck(body, out var acknowledged, out _) && acknowledged == StreamInfo:
                Log("takion: STREAMINFO acknowledged.");
                break;
            case ControllerOpen:
                if (!stream.ControllerOpen)
                    Log("takion: controller channel announced.");
                stream.ControllerOpen = true;
                await SendAsync(udp, from, stream.Crypt.Seal(Ack, stream.HostTag, EncodeAck(type, sequence))).ConfigureAwait(false);
                break;
            case Heartbeat:
                await SendAsync(udp, from, stream.Crypt.Seal(Ack, stream.HostTag, EncodeAck(type, sequence))).ConfigureAwait(false);
                break;
            case ControllerState when stream.ControllerOpen:
                if (!TryDecodeControllerState(body, out var state, out var history))
                    throw new InvalidOperationException("malformed controller state");
                foreach (var change in history.Where(change => ControllerPacket.IsNewer(change.Index, stream.LastButtonChange)))
                {
                    Log($"controller: button change #{change.Index}: 0x{change.Buttons:X8}.");
                    stream.LastButtonChange = change.Index;
                }
                Log($"controller: buttons 0x{state.Buttons:X8}, left stick ({state.LeftX}, {state.LeftY}), " +
                    $"right stick ({state.RightX}, {state.RightY}), L2 {state.L2}, R2 {state.R2}.");
                break;
            case Disconnect:
                _takionSessions.TryRemove(from, out _);
                Log("takion: stream ended by the host (" + Encoding.UTF8.GetString(body) + ").");
                break;
        }
    }

    /// <summary>Checks BIG against the control session and answers BANG and STREAMINFO.</summary>
    private byte[][] Launch(TakionSession stream, byte[] packet)
    {
        var control = _controlSession ?? throw new InvalidOperationException("BIG arrived before any control session.");
        if (!TryDecodeBig(packet, out var encryptedSpec, out var hostKey, out var hostSignature)
            || !TryDecodeLaunchSpec(control.Crypto.EncryptLaunchSpec(encryptedSpec), out var spec))
            throw new InvalidOperationException("malformed BIG.");
        if (spec!.SessionId != control.SessionId)
            throw new InvalidOperationException("BIG names another session than the control channel's.");
        if (!IsValidSignature(spec.HandshakeKey, hostKey, hostSignature))
            throw new InvalidOperationException("BIG's ECDH key signature does not match.");
        var keyExchange = new PlayStationTakionKeyExchange();
        stream.Crypt = PlayStationGkCrypt.Create(keyExchange.DeriveSharedSecret(hostKey), spec.HandshakeKey, consoleSide: true);
        Log($"takion: BIG accepted (audio {(spec.AudioEnabled ? "on" : "off")}, MTU {spec.Mtu}); BANG and STREAMINFO sent.");
        var bang = new PlayStationBangResult(TakionServerVersion, keyExchange.PublicKey,
            SignPublicKey(spec.HandshakeKey, keyExchange.PublicKey));
        return [EncodeBang(stream.HostTag, bang), stream.Crypt.Seal(StreamInfo, stream.HostTag, EncodeAudioFormat(StreamAudioFormat))];
    }

    private static Task<int> SendAsync(UdpClient udp, IPEndPoint to, byte[] packet) => udp.SendAsync(packet, packet.Length, to);
}
