/*
 * Wraps an authenticated TCP control connection. Incoming bytes pile up in a list buffer, and
 * TryTakeFrame cuts complete frames with 8-byte headers from its front. Each non-empty payload is
 * decrypted with the next remote counter value, while outgoing messages are encrypted with the
 * next local counter and framed under a send lock. The constructor takes over the counters and any
 * bytes already read during authentication, so NegotiateLoginAndSessionIdAsync consumes the
 * startup messages before RunMaintenanceAsync takes over reading. Both loops answer keepalive
 * requests and touch the receive buffer and remote counter without a lock, so reads rely on a
 * single reader at a time.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DilemmaRemotePlayHost;

internal sealed record PlayStationControlAuthenticationResult(
    int HttpStatusCode,
    int ServerType,
    bool Prohibited,
    PlayStationAuthenticatedControlChannel Channel);

/// <summary>
/// LoginAccepted is true only when a type 5 message with result byte 0 arrived;
/// UsedFallbackSessionId marks an ID generated locally rather than sent by the console.
/// </summary>
internal sealed record PlayStationControlLoginResult(
    bool LoginAccepted,
    string SessionId,
    bool UsedFallbackSessionId);

/// <summary>
/// Owns the PS5 Remote Play TCP control connection after it has been authenticated.
///
/// Implementation notes:
///  - each control-channel message is encrypted individually;
///  - plaintext control message format is BE32 encrypted payload length, BE16 type, BE16 0;
///  - after authentication, the PS5 sends login and session-ID messages before keepalives.
/// </summary>
internal sealed class PlayStationAuthenticatedControlChannel : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on the payload length read from a frame header; larger values make TryTakeFrame
    /// throw instead of waiting for up to 4 GiB of data.
    /// </summary>
    private const int MaxControlPayloadBytes = 64 * 1024;
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(10);

    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly PlayStationSessionCrypto _crypto;
    private readonly List<byte> _receiveBuffer;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Each encrypted message consumes one counter value, so both ends stay in step only if every
    /// non-empty payload is encrypted or decrypted exactly once, in order; empty payloads never
    /// advance them.
    /// </summary>
    private ulong _localCounter;
    private ulong _remoteCounter;
    private bool _disposed;

    internal PlayStationAuthenticatedControlChannel(
        TcpClient tcp,
        NetworkStream stream,
        PlayStationSessionCrypto crypto,
        ulong localCounter,
        ulong remoteCounter,
        byte[] pendingBytes)
    {
        _tcp = tcp;
        _stream = stream;
        _crypto = crypto;
        _localCounter = localCounter;
        _remoteCounter = remoteCounter;
        // Bytes read past the end of the authentication exchange are kept so the first control
        // frame is not lost; capacity is at least 512.
        _receiveBuffer = new List<byte>(Math.Max(512, pendingBytes.Length + 256));
        if (pendingBytes.Length > 0)
            _receiveBuffer.AddRange(pendingBytes);
    }

    /// <summary>
    /// Reads the PS5's normal startup login (type 5) and session-ID message (type 0x33).
    /// If a session ID cannot be parsed, the caller gets a newly generated fallback.
    /// </summary>
    public async Task<PlayStationControlLoginResult> NegotiateLoginAndSessionIdAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        bool loginAccepted = false;
        string? sessionId = null;
        bool usedFallbackSessionId = false;

        // The linked source fires on either the caller's token or the 10-second login timeout; the
        // catch below tells them apart by checking ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(LoginTimeout);

        while (true)
        {
            if (TryTakeFrame(out ushort messageType, out byte[] encryptedPayload))
            {
                // Every frame is decrypted, even types that are ignored below, so the remote
                // counter keeps pace with the sender.
                byte[] payload = encryptedPayload.Length == 0
                    ? Array.Empty<byte>()
                    : _crypto.Decrypt(_remoteCounter++, encryptedPayload);

                switch (messageType)
                {
                    case 0x05:
                        if (payload.Length >= 1)
                        {
                            byte result = payload[0];
                            // Result bytes other than 0 and 1 leave loginAccepted false without
                            // failing.
                            if (result == 0)
                                loginAccepted = true;
                            else if (result == 1)
                                throw new InvalidOperationException("The PS5 rejected the Remote Play control login because a login PIN was incorrect.");
                        }
                        break;

                    case 0x33:
                        sessionId = TryParseSessionId(payload);
                        if (sessionId is null)
                        {
                            sessionId = CreateFallbackSessionId();
                            usedFallbackSessionId = true;
                        }
                        break;

                    case 0xFE:
                        await SendControlMessageAsync(0x01FE, ReadOnlyMemory<byte>.Empty, timeout.Token).ConfigureAwait(false);
                        break;

                    case 0x04:
                        throw new InvalidOperationException("The PS5 requested an additional Remote Play login PIN during control-session negotiation.");
                }

                // Returns as soon as a session ID exists, so loginAccepted reflects only login
                // messages that arrived before the session-ID frame.
                if (sessionId is not null)
                    return new PlayStationControlLoginResult(loginAccepted, sessionId, usedFallbackSessionId);
                continue;
            }

            // A timeout that is not the caller's cancellation ends negotiation with a fallback ID
            // instead of an error; the caller's own cancellation still propagates.
            try
            {
                byte[] buffer = new byte[1024];
                int read = await _stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                if (read == 0)
                    throw new InvalidOperationException("The PS5 closed the Remote Play control channel before login/session-ID negotiation completed.");
                _receiveBuffer.AddRange(buffer.AsSpan(0, read).ToArray());
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // If no session ID has arrived before the login timeout, continue with a
                // newly generated fallback.
                return new PlayStationControlLoginResult(loginAccepted, CreateFallbackSessionId(), true);
            }
        }
    }

    public Task ConnectMicrophoneAsync(CancellationToken ct)
    {
        byte[] payload = new byte[2];
        return SendControlMessageAsync(0x0030, payload, ct);
    }

    public Task SetMicrophoneMutedAsync(bool muted, CancellationToken ct)
    {
        // The third byte carries the mute flag, 1 when muted and 0 otherwise.
        byte[] payload = { 0, 1, (byte)(muted ? 1 : 0), 0x59 };
        return SendControlMessageAsync(0x0036, payload, ct);
    }

    /// <summary>
    /// Keeps the authenticated control channel healthy after login/session negotiation. Type
    /// 0xFE is the PS5 keepalive-request message; the reply is 0x01FE.
    /// </summary>
    public async Task RunMaintenanceAsync(CancellationToken ct)
    {
        ThrowIfDisposed();
        while (!ct.IsCancellationRequested)
        {
            // Drains every complete frame already buffered before blocking on the socket again.
            while (TryTakeFrame(out ushort messageType, out byte[] encryptedPayload))
            {
                byte[] payload = encryptedPayload.Length == 0
                    ? Array.Empty<byte>()
                    : _crypto.Decrypt(_remoteCounter++, encryptedPayload);

                if (messageType == 0xFE)
                    await SendControlMessageAsync(0x01FE, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            }

            byte[] buffer = new byte[1024];
            // WaitAsync lets cancellation end the wait even if the stream read itself does not
            // react to the token.
            int read = await _stream.ReadAsync(buffer, ct).AsTask().WaitAsync(ct).ConfigureAwait(false);
            if (read == 0)
                throw new InvalidOperationException("The PS5 closed the Remote Play control channel.");
            _receiveBuffer.AddRange(buffer.AsSpan(0, read).ToArray());
        }
    }

    private bool TryTakeFrame(out ushort messageType, out byte[] payload)
    {
        messageType = 0;
        payload = Array.Empty<byte>();
        // Fewer than 8 bytes cannot hold a header, so the caller must read more first.
        if (_receiveBuffer.Count < 8)
            return false;

        Span<byte> header = stackalloc byte[8];
        for (int i = 0; i < header.Length; i++)
            header[i] = _receiveBuffer[i];

        // Example: header 00 00 00 10 00 33 00 00 gives a 16-byte payload of type 0x33 and a
        // 24-byte frame, taken only once 24 bytes are buffered; the last two header bytes are
        // ignored.
        uint payloadLength = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
        if (payloadLength > MaxControlPayloadBytes)
            throw new InvalidOperationException($"The PS5 returned an oversized Remote Play control message ({payloadLength} bytes).");

        // The size check above keeps this checked cast from overflowing.
        int frameLength = 8 + checked((int)payloadLength);
        if (_receiveBuffer.Count < frameLength)
            return false;

        messageType = BinaryPrimitives.ReadUInt16BigEndian(header.Slice(4, 2));
        if (payloadLength > 0)
            payload = _receiveBuffer.GetRange(8, checked((int)payloadLength)).ToArray();
        // RemoveRange shifts leftover bytes to the front, so a partial next frame starts at index
        // 0 for the following call.
        _receiveBuffer.RemoveRange(0, frameLength);
        return true;
    }

    internal async Task SendControlMessageAsync(ushort messageType, ReadOnlyMemory<byte> plaintextPayload, CancellationToken ct)
    {
        ThrowIfDisposed();
        // Holding the lock across counter increment and write keeps frames on the wire in counter
        // order when keepalive replies and microphone calls overlap.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] encryptedPayload = plaintextPayload.Length == 0
                ? Array.Empty<byte>()
                : _crypto.Encrypt(_localCounter++, plaintextPayload.Span);
            byte[] framed = new byte[8 + encryptedPayload.Length];
            // The length field is the encrypted size, matching how TryTakeFrame reads incoming
            // headers; bytes 6 and 7 are always zero.
            BinaryPrimitives.WriteUInt32BigEndian(framed.AsSpan(0, 4), (uint)encryptedPayload.Length);
            BinaryPrimitives.WriteUInt16BigEndian(framed.AsSpan(4, 2), messageType);
            BinaryPrimitives.WriteUInt16BigEndian(framed.AsSpan(6, 2), 0);
            if (encryptedPayload.Length > 0)
                encryptedPayload.CopyTo(framed.AsSpan(8));

            await _stream.WriteAsync(framed, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private static string? TryParseSessionId(byte[] payload)
    {
        if (payload.Length < 2)
            return null;

        // Skips the first payload byte; the rest must be 24 to 79 alphanumeric ASCII bytes, so a
        // 31-byte payload of valid characters yields a 30-character ID.
        ReadOnlySpan<byte> raw = payload.AsSpan(1);
        if (raw.Length < 24 || raw.Length >= 80)
            return null;
        foreach (byte b in raw)
        {
            bool alphaNumeric = b is >= (byte)'a' and <= (byte)'z'
                || b is >= (byte)'A' and <= (byte)'Z'
                || b is >= (byte)'0' and <= (byte)'9';
            if (!alphaNumeric)
                return null;
        }
        return Encoding.ASCII.GetString(raw);
    }

    private static string CreateFallbackSessionId()
    {
        // Fallback IDs are Unix seconds followed by 64 Base64 characters from 48 random bytes;
        // those characters can include '+' and '/', which TryParseSessionId would reject.
        byte[] entropy = RandomNumberGenerator.GetBytes(48);
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Convert.ToBase64String(entropy);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(PlayStationAuthenticatedControlChannel));
    }

    public async ValueTask DisposeAsync()
    {
        // Second and later calls return at once; stream and socket errors during teardown are
        // swallowed so the semaphore is still disposed.
        if (_disposed)
            return;
        _disposed = true;
        try { await _stream.DisposeAsync().ConfigureAwait(false); } catch { }
        try { _tcp.Dispose(); } catch { }
        _sendLock.Dispose();
    }
}
