/*
 * Opens a TCP connection to a PS5 Remote Play control endpoint, sends one HTTP GET whose RP-
 * headers carry values encrypted by the supplied session crypto, and checks the reply.
 * AuthenticateAsync builds the request, connects, and writes it. It then reads the response header
 * with ReadHttpHeaderAndRemainderAsync, which finds the header's end through FindHttpHeaderEnd,
 * and parses it with ParseHttpResponseHeader. A non-200 status, a missing or malformed
 * RP-Server-Type, or a decrypted server type whose first byte is not 0x02 raises an exception. On
 * success the open socket, stream, crypto, both counters and any bytes read past the header go to
 * a PlayStationAuthenticatedControlChannel, which then owns the connection. Any failure disposes
 * the TcpClient before rethrowing.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DilemmaRemotePlayHost;

internal static class PlayStationControlChannel
{
    private const int RemotePlayPort = 9295;
    private const string ControlPath = "/sie/ps5/rp/sess/ctrl";
    /// <summary>
    /// The header read loop checks this cap before each read, so the buffered response can go up to
    /// one 1024-byte chunk past 32 KiB before the read gives up.
    /// </summary>
    private const int MaxResponseHeaderBytes = 32 * 1024;
    /// <summary>
    /// Used for two separate windows: one for the connect, and one shared by the write, the flush
    /// and the whole header read.
    /// </summary>
    private static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Fixed leading bytes of the 32-byte client DID built by CreateDid.
    /// </summary>
    private static readonly byte[] DidPrefix = [0x00, 0x18, 0x00, 0x00, 0x00, 0x07, 0x00, 0x40, 0x00, 0x80];

    /// <summary>
    /// Requires a non-blank host and a 16-byte registration key. On success the caller receives the
    /// live connection inside the result and is responsible for it from then on.
    /// </summary>
    public static async Task<PlayStationControlAuthenticationResult> AuthenticateAsync(
        string host,
        PlayStationSessionCrypto crypto,
        byte[] registKey,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("PS5 address is empty.");
        }

        if (registKey.Length != 16)
        {
            throw new InvalidOperationException("The stored PS5 registration key must contain exactly 16 bytes.");
        }

        // 32 bytes: the 10-byte prefix, 16 random bytes, then 6 zero bytes.
        var clientDid = CreateDid();
        // The first argument of Encrypt differs for every field sent (0 to 4), and the channel
        // created below continues at localCounter 5. Reordering or adding fields here means
        // changing that starting value as well.
        var encryptedRegistKey = Convert.ToBase64String(crypto.Encrypt(0, registKey));
        var encryptedDid = Convert.ToBase64String(crypto.Encrypt(1, clientDid));
        var encryptedOsType = Convert.ToBase64String(crypto.Encrypt(2, Encoding.ASCII.GetBytes("Win10.0.0\0")));
        // The start bitrate field is four zero bytes, encrypted.
        var encryptedStartBitrate = Convert.ToBase64String(crypto.Encrypt(3, new byte[4]));
        var maxBitrateHint = (byte)1;
        // The streaming type field is four bytes whose first byte is 1 and the rest zero.
        var encryptedStreamingType = Convert.ToBase64String(crypto.Encrypt(4, [maxBitrateHint, 0, 0, 0]));
        // An IPv6 literal gets brackets for the Host header, e.g. "fe80::1" becomes
        // "[fe80::1]:9295". The connect call below uses the unbracketed trimmed host.
        var hostHeader = FormatHostHeader(host.Trim());
        var request =
            $"GET {ControlPath} HTTP/1.1\r\n" +
            $"Host: {hostHeader}:{RemotePlayPort}\r\n" +
            "User-Agent: remoteplay Windows\r\n" +
            "Connection: keep-alive\r\n" +
            "Content-Length: 0\r\n" +
            $"RP-Auth: {encryptedRegistKey}\r\n" +
            "RP-Version: 1.0\r\n" +
            $"RP-Did: {encryptedDid}\r\n" +
            "RP-ControllerType: 3\r\n" +
            "RP-ClientType: 11\r\n" +
            $"RP-OSType: {encryptedOsType}\r\n" +
            "RP-ConPath: 1\r\n" +
            $"RP-StartBitrate: {encryptedStartBitrate}\r\n" +
            $"RP-StreamingType: {encryptedStreamingType}\r\n" +
            "\r\n";

        // Not wrapped in using because on success ownership moves to the control channel; the
        // outer catch disposes it on every failure path.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            // Linked to the caller's token so a caller cancellation still surfaces as
            // OperationCanceledException. Only a cancellation fired by the timer while ct is not
            // cancelled is turned into TimeoutException.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectTimeout.CancelAfter(IoTimeout);
            try
            {
                await tcp.ConnectAsync(host.Trim(), RemotePlayPort, connectTimeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Timed out connecting to the PS5 Remote Play control endpoint on TCP {RemotePlayPort}.");
            }
            catch (SocketException ex)
            {
                throw new InvalidOperationException($"Could not connect to the PS5 Remote Play control endpoint on TCP {RemotePlayPort}: {ex.Message}", ex);
            }

            var stream = tcp.GetStream();
            var requestBytes = Encoding.ASCII.GetBytes(request);
            // This one timer covers the write, the flush and the full header read, so the response
            // must arrive within five seconds of starting the send.
            using (var ioTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                ioTimeout.CancelAfter(IoTimeout);
                try
                {
                    await stream.WriteAsync(requestBytes, ioTimeout.Token);
                    await stream.FlushAsync(ioTimeout.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("Timed out sending the encrypted PS5 Remote Play control authentication request.");
                }

                // Bytes received after the blank line may already belong to the encrypted stream,
                // so they are kept and passed on as the channel's pending bytes.
                var responseRead = await ReadHttpHeaderAndRemainderAsync(stream, ioTimeout.Token, ct);
                // The header bytes still end with the CRLFCRLF terminator; the parser stops at the
                // first empty line, so that is harmless.
                var response = ParseHttpResponseHeader(Encoding.ASCII.GetString(responseRead.Header));
                if (response.StatusCode != 200)
                {
                    // The reason header is optional; when absent the out value is null, which
                    // IsNullOrWhiteSpace treats as empty text.
                    response.Headers.TryGetValue("RP-Application-Reason", out var applicationReason);
                    var reasonText = string.IsNullOrWhiteSpace(applicationReason) ? string.Empty : $" (RP-Application-Reason {applicationReason.Trim()})";
                    throw new InvalidOperationException($"The PS5 rejected encrypted Remote Play control authentication with HTTP {response.StatusCode}{reasonText}.");
                }

                if (!response.Headers.TryGetValue("RP-Server-Type", out var serverType) || string.IsNullOrWhiteSpace(serverType))
                {
                    throw new InvalidOperationException("The PS5 accepted control authentication but did not return RP-Server-Type, so session crypto could not be verified.");
                }

                byte[] encryptedServerType;
                try
                {
                    encryptedServerType = Convert.FromBase64String(serverType.Trim());
                }
                catch (FormatException ex)
                {
                    throw new InvalidOperationException("The PS5 returned an invalid RP-Server-Type value.", ex);
                }

                if (encryptedServerType.Length != 16)
                {
                    throw new InvalidOperationException($"The PS5 returned an RP-Server-Type with an unexpected length ({encryptedServerType.Length} bytes; expected 16).");
                }

                // Decrypting with index 0 and finding 0x02 in the first byte is the check that
                // both sides derived the same session keys. The channel's remoteCounter starts
                // at 1 because index 0 is consumed here.
                var decryptedServerType = crypto.Decrypt(0, encryptedServerType);
                if (decryptedServerType.Length == 0 || decryptedServerType[0] != 0x02)
                {
                    var actual = decryptedServerType.Length == 0 ? -1 : decryptedServerType[0];
                    throw new InvalidOperationException($"Encrypted control authentication returned an unexpected server type ({actual}); PS5 session crypto verification failed.");
                }

                // True only when RP-Prohibit is present and equals "1" after trimming; any other
                // value or a missing header gives false.
                var metadataOnlyResume = response.Headers.TryGetValue("RP-Prohibit", out var prohibit) &&
                                         string.Equals(prohibit.Trim(), "1", StringComparison.Ordinal);
                var controlChannel = new PlayStationAuthenticatedControlChannel(
                    tcp,
                    stream,
                    crypto,
                    localCounter: 5,
                    remoteCounter: 1,
                    pendingBytes: responseRead.Remainder);

                return new PlayStationControlAuthenticationResult(
                    response.StatusCode,
                    decryptedServerType[0],
                    metadataOnlyResume,
                    controlChannel);
            }
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Random bytes come from the cryptographic generator, so each call yields a different DID.
    /// </summary>
    private static byte[] CreateDid()
    {
        var did = new byte[32];
        DidPrefix.CopyTo(did, 0);
        RandomNumberGenerator.Fill(did.AsSpan(DidPrefix.Length, 16));
        return did;
    }

    /// <summary>
    /// Hostnames and IPv4 addresses are returned unchanged.
    /// </summary>
    private static string FormatHostHeader(string host)
    {
        return IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{host}]"
            : host;
    }

    private sealed record HttpHeaderReadResult(byte[] Header, byte[] Remainder);

    /// <summary>
    /// Reads 1024-byte chunks and searches for the blank line after each one, splitting the data at
    /// that point. The stream closing early or the size cap being reached ends the loop with an
    /// exception: a distinct message if nothing at all was received, otherwise an
    /// incomplete-or-oversized message.
    /// </summary>
    private static async Task<HttpHeaderReadResult> ReadHttpHeaderAndRemainderAsync(NetworkStream stream, CancellationToken ioToken, CancellationToken callerToken)
    {
        var response = new List<byte>(1024);
        var buffer = new byte[1024];
        while (response.Count < MaxResponseHeaderBytes)
        {
            int read;
            try
            {
                read = await stream.ReadAsync(buffer, ioToken);
            }
            catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
            {
                throw new TimeoutException("Timed out waiting for the PS5 Remote Play control authentication response.");
            }
            if (read == 0)
            {
                break;
            }

            // The span is copied to an array because List.AddRange needs an IEnumerable.
            response.AddRange(buffer.AsSpan(0, read).ToArray());
            var headerEnd = FindHttpHeaderEnd(response);
            if (headerEnd >= 0)
            {
                var header = response.GetRange(0, headerEnd).ToArray();
                var remainderCount = response.Count - headerEnd;
                // Example: terminator ending at index 120 with 150 bytes buffered gives a 120-byte
                // header and a 30-byte remainder.
                var remainder = remainderCount == 0 ? [] : response.GetRange(headerEnd, remainderCount).ToArray();
                return new HttpHeaderReadResult(header, remainder);
            }
        }

        if (response.Count == 0)
        {
            throw new InvalidOperationException("The PS5 closed the control connection without returning an HTTP response.");
        }

        throw new InvalidOperationException("The PS5 returned an incomplete or oversized control authentication HTTP header.");
    }

    /// <summary>
    /// Returns the index just past the first CRLFCRLF, or -1. Earlier bytes were already scanned on
    /// previous calls, so only the tail is searched. A newly completed terminator ends inside the
    /// latest chunk of at most 1024 bytes and can start up to 3 bytes before it, so 1028 bytes back
    /// covers it. With fewer than 4 bytes the loop does not run.
    /// </summary>
    private static int FindHttpHeaderEnd(List<byte> bytes)
    {
        for (var i = Math.Max(0, bytes.Count - 1028); i <= bytes.Count - 4; i++)
        {
            if (bytes[i] == (byte)'\r' && bytes[i + 1] == (byte)'\n' && bytes[i + 2] == (byte)'\r' && bytes[i + 3] == (byte)'\n')
            {
                return i + 4;
            }
        }

        return -1;
    }

    private sealed record ParsedHttpResponse(int StatusCode, Dictionary<string, string> Headers);

    /// <summary>
    /// The status line needs a token starting with "HTTP/" and an integer second token, e.g.
    /// "HTTP/1.1 403 Forbidden" gives 403. Header lines are read until the first empty line. Lines
    /// with no colon, or a colon in first position, are skipped. Names match case-insensitively,
    /// and a repeated name keeps its last value.
    /// </summary>
    private static ParsedHttpResponse ParseHttpResponseHeader(string response)
    {
        var lines = response.Split("\r\n");
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
        {
            throw new InvalidOperationException("The PS5 returned an empty control authentication HTTP response.");
        }

        // The limit of 3 keeps a reason phrase containing spaces as one trailing part.
        var statusParts = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (statusParts.Length < 2 || !statusParts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) || !int.TryParse(statusParts[1], out var statusCode))
        {
            throw new InvalidOperationException("The PS5 returned an invalid control authentication HTTP status line: " + lines[0]);
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0)
            {
                break;
            }

            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Length > 0)
            {
                headers[key] = value;
            }
        }

        return new ParsedHttpResponse(statusCode, headers);
    }
}

/// <summary>
/// Carries a server version together with a remote public key and a remote signature as raw byte
/// arrays.
/// </summary>
internal sealed record PlayStationBangResult(uint ServerVersion, byte[] RemotePublicKey, byte[] RemoteSignature);

/// <summary>
/// A value-type record, so two formats compare equal when all five fields match.
/// </summary>
internal readonly record struct PlayStationAudioFormat(byte Channels, byte Bits, uint SampleRate, uint FrameSize, uint Unknown);
