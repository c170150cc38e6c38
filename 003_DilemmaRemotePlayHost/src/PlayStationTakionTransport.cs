using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using static DilemmaRemotePlayHost.PlayStationTakionMessages;

namespace DilemmaRemotePlayHost;

/// <summary>
/// The Takion stream to the PS5 on UDP 9296, after the control channel has produced a session ID.
///
/// Implementation notes:
///  - the handshake exchanges tags; every later datagram names its receiver's tag, so datagrams
///    meant for another stream are dropped (see PlayStationTakionMessages for the wire format);
///  - the first INIT is a full-size probe; when it is not answered the rest fall back to 1454
///    bytes, and the size that was answered bounds every later datagram;
///  - BIG/BANG swap signed ECDH keys; from then on GKCrypt seals every packet;
///  - only the launch reads the socket until it returns; afterwards only the receive pump does.
/// </summary>
internal sealed class PlayStationTakionTransport : IAsyncDisposable
{
    private const int Attempts = 4;
    private const int MaxButtonHistory = 8;
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(5);

    private readonly UdpClient _udp;
    private readonly uint _localTag;
    private readonly int _mtu;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly List<PlayStationButtonChange> _buttonHistory = new();
    private PlayStationGkCrypt? _gkCrypt;
    // The console's audio format from STREAMINFO, which the audio output decodes.
    private PlayStationAudioFormat? _audioFormat;
    // Guards the output and the microphone: settings change them while the pump feeds the output.
    private readonly object _audioLock = new();
    private PlayStationAudioOutput? _audioOutput;
    private PlayStationMicrophoneInput? _microphone;
    private int _microphoneUnitIndex;
    private uint _lastButtons;
    private ushort _buttonChangeIndex;
    private long _lastHeardTicks;
    private bool _disposed;

    private PlayStationTakionTransport(UdpClient udp, uint localTag, uint remoteTag, int mtu)
    {
        _udp = udp;
        _localTag = localTag;
        RemoteTag = remoteTag;
        _mtu = mtu;
    }

    public uint RemoteTag { get; }

    public static async Task<PlayStationTakionTransport> ConnectAsync(string host, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("PS5 address is empty.");
        var address = IPAddress.TryParse(host.Trim(), out var literal)
            ? literal
            : (await Dns.GetHostAddressesAsync(host.Trim()).WaitAsync(ct).ConfigureAwait(false))
                .OrderBy(static candidate => candidate.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .FirstOrDefault() ?? throw new InvalidOperationException($"Could not resolve the PS5 address {host}.");
        var udp = new UdpClient(address.AddressFamily);
        try
        {
            udp.Connect(address, Port);
            var localTag = CreateTag();
            // One full-size probe, then the fallback size for the remaining attempts. A late answer
            // to the probe still counts: it proves the larger size arrives.
            for (var attempt = 0; attempt < Attempts; attempt++)
            {
                var init = EncodeInit(localTag, attempt == 0 ? ProbeMtu : FallbackMtu);
                await udp.SendAsync(init, init.Length).ConfigureAwait(false);
                var answer = await ReceiveWithinAsync(udp, AnswerTimeout, ct).ConfigureAwait(false);
                if (answer is null)
                    continue;
                if (!TryDecodeInitAck(answer, out var echoedTag, out var consoleTag, out var mtu)
                    || mtu is < FallbackMtu or > ProbeMtu)
                    throw new InvalidOperationException("The PS5 answered the Takion handshake with a malformed message.");
                // A wrong echoed tag means the answer belongs to another handshake; a zero tag
                // could not address this side's packets.
                if (echoedTag != localTag || consoleTag == 0)
                    throw new InvalidOperationException(
                        $"The PS5 answered the Takion handshake with a wrong tag (0x{echoedTag:X8}, expected 0x{localTag:X8}).");
                return new PlayStationTakionTransport(udp, localTag, consoleTag, mtu);
            }
            throw new TimeoutException($"The PS5 did not answer the Takion handshake on UDP {Port}.");
        }
        catch
        {
            udp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// BIG carries the launch spec, encrypted with the session crypto, and this side's signed ECDH
    /// key; the console's BANG must carry its key signed with the same handshake key. The shared
    /// secret then starts GKCrypt, STREAMINFO is acknowledged and the controller channel announced.
    /// </summary>
    public async Task<uint> LaunchControllerStreamAsync(string sessionId, PlayStationSessionCrypto crypto, bool audioEnabled,
        string? audioDeviceId, string? audioDeviceName, CancellationToken ct)
    {
        ThrowIfDisposed();
        var handshakeKey = RandomNumberGenerator.GetBytes(HandshakeKeyBytes);
        var keyExchange = new PlayStationTakionKeyExchange();
        var launchSpec = crypto.EncryptLaunchSpec(EncodeLaunchSpec(new PlayStationLaunchSpec(sessionId, audioEnabled, _mtu, handshakeKey)));
        var big = EncodeBig(RemoteTag, launchSpec, keyExchange.PublicKey, SignPublicKey(handshakeKey, keyExchange.PublicKey));

        // A repeated BIG makes the console repeat BANG and STREAMINFO, so one retry covers the loss
        // of any of the three.
        PlayStationBangResult? bang = null;
        var streamInfoReceived = await RepeatUntilAnsweredAsync(big, async packet =>
        {
            if (bang is null)
            {
                if (TryReadHeader(packet, out var type, out var tag) && type == Bang && tag == _localTag)
                {
                    if (!TryDecodeBang(packet, out var answer))
                        throw new InvalidOperationException("The PS5 answered BIG with a malformed BANG.");
                    if (!IsValidSignature(handshakeKey, answer!.RemotePublicKey, answer.RemoteSignature))
                        throw new InvalidOperationException("The PS5's BANG signature does not match its ECDH key; the encrypted stream was not set up.");
                    _gkCrypt = PlayStationGkCrypt.Create(keyExchange.DeriveSharedSecret(answer.RemotePublicKey), handshakeKey, consoleSide: false);
                    bang = answer;
                }
                return false;
            }
            return await TryAcknowledgeStreamInfoAsync(packet, ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        if (!streamInfoReceived)
            throw new TimeoutException(bang is null
                ? "The PS5 did not answer BIG with BANG on the Takion stream."
                : "The PS5 sent BANG but no STREAMINFO on the Takion stream.");
        // The output needs STREAMINFO's format; a device that cannot open ends the launch here.
        ConfigureAudioOutput(audioEnabled, audioDeviceId, audioDeviceName);

        var announce = _gkCrypt!.Seal(ControllerOpen, RemoteTag, []);
        var announced = await RepeatUntilAnsweredAsync(announce, async packet =>
        {
            // STREAMINFO comes again while the console has not seen its acknowledgement.
            if (await TryAcknowledgeStreamInfoAsync(packet, ct).ConfigureAwait(false))
                return false;
            return Open(packet, out var type, out _) is { } body && type == Ack
                && TryDecodeAck(body, out var acknowledged, out _) && acknowledged == ControllerOpen;
        }, ct).ConfigureAwait(false);
        if (!announced)
            throw new TimeoutException("The PS5 did not acknowledge the Takion controller channel.");
        Touch();
        return bang!.ServerVersion;
    }

    /// <summary>
    /// Plays the console's audio on the device, or stops it; a device already playing is replaced.
    /// </summary>
    public void ConfigureAudioOutput(bool enabled, string? deviceId, string? deviceName)
    {
        ThrowIfNotLaunched();
        lock (_audioLock)
        {
            _audioOutput?.Dispose();
            _audioOutput = null;
            if (enabled)
                _audioOutput = new PlayStationAudioOutput(_audioFormat!.Value, deviceId ?? "default", deviceName!);
        }
    }

    /// <summary>
    /// Captures the input device and sends each 40-byte Opus unit to the console, or stops. Capture
    /// starts afresh on every call so a device change takes effect.
    /// </summary>
    public void ConfigureMicrophoneInput(bool enabled, string? deviceId, string? deviceName)
    {
        ThrowIfNotLaunched();
        lock (_audioLock)
        {
            _microphone?.Dispose();
            _microphone = null;
            if (!enabled)
                return;
            var microphone = new PlayStationMicrophoneInput(deviceId ?? "default", deviceName!, SendMicrophoneUnitAsync);
            try { microphone.Start(); }
            catch { microphone.Dispose(); throw; }
            _microphone = microphone;
        }
    }

    // Units are numbered across capture restarts, so the console sees one running index.
    private Task SendMicrophoneUnitAsync(byte[] unit, CancellationToken ct) =>
        SendAsync(_gkCrypt!.Seal(MicrophoneInput, RemoteTag,
            EncodeMicrophoneUnit(unchecked((ushort)Interlocked.Increment(ref _microphoneUnitIndex)), unit)), ct);

    /// <summary>
    /// Reads the console's packets until cancelled; a DISCONNECT or an unreachable console ends it
    /// with an error. Packets not addressed to this stream or failing authentication are dropped.
    /// </summary>
    public async Task RunReceivePumpAsync(CancellationToken ct)
    {
        ThrowIfNotLaunched();
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udp.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                throw new InvalidOperationException("The PS5 Takion stream is no longer reachable: " + ex.Message, ex);
            }
            if (await TryAcknowledgeStreamInfoAsync(received.Buffer, ct).ConfigureAwait(false))
                continue;
            if (Open(received.Buffer, out var type, out _) is not { } body)
                continue;
            // SubmitPacket drops what it cannot use; without an output the audio is not wanted.
            if (type == AudioOutput && TryDecodeAudioPacket(body, out var audio))
            {
                lock (_audioLock)
                    _audioOutput?.SubmitPacket(audio!.FrameIndex, audio.UnitsInFrameTotal, audio.UnitsInFrameFec, audio.IsHaptics, audio.Payload);
                continue;
            }
            // Acknowledgements of heartbeats need no handling beyond the Touch in Open.
            if (type == Disconnect)
                throw new InvalidOperationException("The PS5 ended the Remote Play stream: " + Encoding.UTF8.GetString(body));
        }
    }

    /// <summary>
    /// Sends a heartbeat every second; the console acknowledges each, and five seconds without any
    /// packet from it ends the loop with an error.
    /// </summary>
    public async Task RunHeartbeatAsync(CancellationToken ct)
    {
        ThrowIfNotLaunched();
        while (true)
        {
            await Task.Delay(HeartbeatInterval, ct).ConfigureAwait(false);
            if (DateTime.UtcNow.Ticks - Volatile.Read(ref _lastHeardTicks) > SilenceLimit.Ticks)
                throw new TimeoutException("The PS5 stopped answering Takion heartbeats.");
            await SendAsync(_gkCrypt!.Seal(Heartbeat, RemoteTag, []), ct).ConfigureAwait(false);
        }
    }

    public async ValueTask SendControllerStateAsync(RemotePlayControllerState state, CancellationToken ct)
    {
        ThrowIfNotLaunched();
        byte[] body;
        lock (_buttonHistory)
        {
            // Each change of the buttons gets the next index; the newest eight travel with every
            // state, so the console can apply a change whose own datagram was lost.
            if (state.Buttons != _lastButtons)
            {
                _lastButtons = state.Buttons;
                _buttonHistory.Add(new PlayStationButtonChange(++_buttonChangeIndex, state.Buttons));
                if (_buttonHistory.Count > MaxButtonHistory)
                    _buttonHistory.RemoveAt(0);
            }
            body = EncodeControllerState(state, _buttonHistory);
        }
        await SendAsync(_gkCrypt!.Seal(ControllerState, RemoteTag, body), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends request, then reads answers for up to half a second each time, until handle reports
    /// the answer it waited for; false after the last attempt.
    /// </summary>
    private async Task<bool> RepeatUntilAnsweredAsync(byte[] request, Func<byte[], Task<bool>> handle, CancellationToken ct)
    {
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            await SendAsync(request, ct).ConfigureAwait(false);
            var deadline = DateTime.UtcNow + AnswerTimeout;
            for (var left = AnswerTimeout; left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
            {
                var packet = await ReceiveWithinAsync(_udp, left, ct).ConfigureAwait(false);
                if (packet is null)
                    break;
                if (await handle(packet).ConfigureAwait(false))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Acknowledges a STREAMINFO, keeping its audio format; false for any other packet.</summary>
    private async Task<bool> TryAcknowledgeStreamInfoAsync(byte[] packet, CancellationToken ct)
    {
        if (packet.Length == 0 || packet[0] != StreamInfo || Open(packet, out _, out var sequence) is not { } body)
            return false;
        if (!TryDecodeAudioFormat(body, out var format))
            throw new InvalidOperationException("The PS5 sent a malformed STREAMINFO.");
        _audioFormat = format;
        await SendAsync(_gkCrypt!.Seal(Ack, RemoteTag, EncodeAck(StreamInfo, sequence)), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>The body of a sealed packet for this stream, or null; any such packet proves the console is there.</summary>
    private byte[]? Open(byte[] packet, out byte type, out uint sequence)
    {
        sequence = 0;
        if (_gkCrypt is null || !TryReadHeader(packet, out type, out var tag) || tag != _localTag || !IsSealed(type))
        {
            type = 0;
            return null;
        }
        var body = _gkCrypt.Open(packet, out sequence);
        if (body is not null)
            Touch();
        return body;
    }

    private void Touch() => Volatile.Write(ref _lastHeardTicks, DateTime.UtcNow.Ticks);

    private async Task SendAsync(byte[] packet, CancellationToken ct)
    {
        // The send itself takes no token: a cancelled UDP send may close the socket, and a send
        // does not block anyway.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _udp.SendAsync(packet, packet.Length).ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException("The PS5 Takion stream is no longer reachable: " + ex.Message, ex);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>The next datagram, or null when none arrives in time; only the caller's token throws.</summary>
    private static async Task<byte[]?> ReceiveWithinAsync(UdpClient udp, TimeSpan timeout, CancellationToken ct)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(timeout);
        try
        {
            return (await udp.ReceiveAsync(attempt.Token).ConfigureAwait(false)).Buffer;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"The PS5 Takion stream on UDP {Port} is not reachable: {ex.Message}", ex);
        }
    }

    private void ThrowIfNotLaunched()
    {
        ThrowIfDisposed();
        if (_gkCrypt is null)
            throw new InvalidOperationException("The Takion stream has not been launched.");
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(PlayStationTakionTransport));
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        lock (_audioLock)
        {
            _microphone?.Dispose();
            _audioOutput?.Dispose();
            _microphone = null;
            _audioOutput = null;
        }
        // The console is told the stream ended, so it need not wait for the heartbeats to stop.
        if (_gkCrypt is not null)
            try { await SendAsync(_gkCrypt.Seal(Disconnect, RemoteTag, Encoding.UTF8.GetBytes("The host ended the session.")), CancellationToken.None).ConfigureAwait(false); }
            catch { /* Best effort: the socket closes either way. */ }
        _disposed = true;
        _udp.Dispose();
        _sendLock.Dispose();
    }
}
