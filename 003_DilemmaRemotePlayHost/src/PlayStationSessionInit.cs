/*
 * Runs the remote play session-init HTTP exchange and returns the 16-byte nonce the console hands
 * back. The stored registration key is validated and re-encoded first, so a bad key throws before
 * any network traffic. Next comes a TCP connect with a 5 s limit; the GET request is written, the
 * response is read only up to the blank line that ends its header, and the status line and headers
 * are parsed. Timeouts become TimeoutException, while cancellation by the caller propagates
 * unchanged. A non-200 status, a missing nonce or a malformed nonce become
 * InvalidOperationException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DilemmaRemotePlayHost;

internal static class PlayStationSessionInit
{
    private const int RemotePlayPort = 9295;
    private const string SessionPath = "/sie/ps5/rp/sess/init";
    private const string RpVersion = "1.0";
    /// <summary>
    /// Caps how many header bytes are collected before the read gives up as oversized.
    /// </summary>
    private const int MaxResponseHeaderBytes = 32 * 1024;
    /// <summary>
    /// This limit is applied once to the connect and once more to the combined write and
    /// header-read phase.
    /// </summary>
    private static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(5);

    public static async Task<PlayStationSessionInitResult> RequestAsync(
        string host,
        string storedRegistKeyHex,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("PS5 address is empty.");
        }

        var registKeyHex = FormatRegistKeyForSessionRequest(storedRegistKeyHex);
        var hostHeader = FormatHostHeader(host.Trim());
        // Only the response header is ever read, and Connection: close lets the console end the
        // exchange itself.
        var request =
            $"GET {SessionPath} HTTP/1.1\r\n" +
            $"Host: {hostHeader}:{RemotePlayPort}\r\n" +
            "User-Agent: remoteplay Windows\r\n" +
            "Connection: close\r\n" +
            "Content-Length: 0\r\n" +
            $"RP-Registkey: {registKeyHex}\r\n" +
            $"Rp-Version: {RpVersion}\r\n" +
            "\r\n";

        using var tcp = new TcpClient
        {
            NoDelay = true,
        };

        using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectTimeout.CancelAfter(IoTimeout);
        try
        {
            // The host name is passed straight to TcpClient, which resolves it itself.
            await tcp.ConnectAsync(host.Trim(), RemotePlayPort, connectTimeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Timed out connecting to the PS5 Remote Play session endpoint on TCP {RemotePlayPort}.");
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"Could not connect to the PS5 Remote Play session endpoint on TCP {RemotePlayPort}: {ex.Message}", ex);
        }

        using var stream = tcp.GetStream();
        var requestBytes = Encoding.ASCII.GetBytes(request);
        // A single token covers write, flush and header read, so they share one 5 s budget: a 1 s
        // write leaves about 4 s for the response.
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
                throw new TimeoutException("Timed out sending the PS5 Remote Play session-init request.");
            }

            var responseBytes = await ReadHttpHeaderAsync(stream, ioTimeout.Token, ct);
            var response = ParseHttpResponseHeader(Encoding.ASCII.GetString(responseBytes));
            // Header lookup ignores case, so "RP-Version" also matches a server header written as
            // "Rp-Version"; absent headers leave the values null.
            response.Headers.TryGetValue("RP-Application-Reason", out var applicationReason);
            response.Headers.TryGetValue("RP-Version", out var responseRpVersion);

            if (response.StatusCode != 200)
            {
                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(applicationReason))
                {
                    details.Add($"RP-Application-Reason {FormatApplicationReason(applicationReason)}");
                }
                if (!string.IsNullOrWhiteSpace(responseRpVersion))
                {
                    details.Add($"server RP-Version {responseRpVersion}");
                }

                // A reason of "abc" and a version of "1.0" give the suffix "
                // (RP-Application-Reason 0xabc, server RP-Version 1.0)".
                var suffix = details.Count == 0 ? string.Empty : " (" + string.Join(", ", details) + ")";
                throw new InvalidOperationException($"The PS5 rejected the Remote Play session-init request with HTTP {response.StatusCode}{suffix}.");
            }

            if (!response.Headers.TryGetValue("RP-Nonce", out var nonceText) || string.IsNullOrWhiteSpace(nonceText))
            {
                throw new InvalidOperationException("The PS5 accepted session-init but did not return the required RP-Nonce header.");
            }

            byte[] nonce;
            try
            {
                nonce = Convert.FromBase64String(nonceText.Trim());
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("The PS5 returned an invalid RP-Nonce value.", ex);
            }
            // Only a nonce of exactly 16 decoded bytes is accepted; any other length throws.
            if (nonce.Length != 16)
            {
                throw new InvalidOperationException($"The PS5 returned an RP-Nonce with an unexpected length ({nonce.Length} bytes; expected 16).");
            }

            return new PlayStationSessionInitResult(
                nonce,
                string.IsNullOrWhiteSpace(responseRpVersion) ? RpVersion : responseRpVersion.Trim(),
                response.StatusCode,
                applicationReason);
        }
    }

    private static string FormatRegistKeyForSessionRequest(string storedRegistKeyHex)
    {
        if (string.IsNullOrWhiteSpace(storedRegistKeyHex))
        {
            throw new InvalidOperationException("The stored PS5 registration key is empty.");
        }

        byte[] registKey;
        try
        {
            registKey = Convert.FromHexString(storedRegistKeyHex.Trim());
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("The stored PS5 registration key is not valid hexadecimal.", ex);
        }
        // The key must decode to exactly 16 bytes; 32 hex characters meet this rule.
        if (registKey.Length != 16)
        {
            throw new InvalidOperationException("The stored PS5 registration key must contain exactly 16 bytes.");
        }

        // Send only the bytes before the first NUL instead of padding with 00 bytes.
        var effectiveLength = Array.IndexOf(registKey, (byte)0);
        // With no zero byte present, all 16 bytes are sent; a key whose ninth byte is zero sends
        // only its first 8 bytes, as 16 hex characters.
        if (effectiveLength < 0)
        {
            effectiveLength = registKey.Length;
        }
        // A key whose first byte is zero has nothing before the cut, so it is rejected.
        if (effectiveLength == 0)
        {
            throw new InvalidOperationException("The stored PS5 registration key contains no usable bytes.");
        }

        // The hex is sent in lower case: bytes AB 01 become "ab01".
        return Convert.ToHexString(registKey.AsSpan(0, effectiveLength)).ToLowerInvariant();
    }

    private static string FormatHostHeader(string host)
    {
        // IPv6 literals are bracketed so the following ":port" is unambiguous: "fe80::1" becomes
        // "[fe80::1]".
        if (IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return $"[{host}]";
        }
        return host;
    }

    /// <summary>
    /// Scans byte by byte for CR LF CR LF and keeps the partial match count across reads, so a
    /// terminator split between two reads is still found.
    /// </summary>
    private static async Task<byte[]> ReadHttpHeaderAsync(NetworkStream stream, CancellationToken ioToken, CancellationToken callerToken)
    {
        var response = new List<byte>(1024);
        var readBuffer = new byte[1024];
        var terminator = new byte[] { 0x0d, 0x0a, 0x0d, 0x0a };
        var matched = 0;

        while (response.Count < MaxResponseHeaderBytes)
        {
            int count;
            try
            {
                count = await stream.ReadAsync(readBuffer, ioToken);
            }
            catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
            {
                throw new TimeoutException("Timed out waiting for the PS5 Remote Play session-init response.");
            }
            // A read of zero bytes means the console closed the stream; the loop ends and one of
            // the errors below is thrown.
            if (count == 0)
            {
                break;
            }

            for (var i = 0; i < count; i++)
            {
                var value = readBuffer[i];
                response.Add(value);
                if (value == terminator[matched])
                {
                    matched++;
                    if (matched == terminator.Length)
                    {
                        return response.ToArray();
                    }
                }
                else
                {
                    // On a mismatch, a CR may start a new terminator, so matching restarts at 1:
                    // for CR LF CR CR LF CR LF, the fourth byte resets the count to 1 and the last
                    // three bytes complete it.
                    matched = value == terminator[0] ? 1 : 0;
                }

                // This break leaves only the inner loop; the while condition then ends the outer
                // one.
                if (response.Count >= MaxResponseHeaderBytes)
                {
                    break;
                }
            }
        }

        // Separates a connection closed with no bytes at all from a header that was cut short or
        // exceeded the cap.
        if (response.Count == 0)
        {
            throw new InvalidOperationException("The PS5 closed the session-init connection without returning an HTTP response.");
        }

        throw new InvalidOperationException("The PS5 returned an incomplete or oversized session-init HTTP header.");
    }

    private static ParsedHttpResponse ParseHttpResponseHeader(string response)
    {
        // The header ends with CR LF CR LF, so the split leaves empty trailing entries, and the
        // first of them stops the header loop below.
        var lines = response.Split(["\r\n"], StringSplitOptions.None);
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
        {
            throw new InvalidOperationException("The PS5 returned an empty session-init HTTP response.");
        }

        // Limiting the split to 3 parts keeps the reason phrase whole: "HTTP/1.1 200 OK" yields
        // "HTTP/1.1", "200" and "OK".
        var statusParts = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (statusParts.Length < 2 ||
            !statusParts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(statusParts[1], out var statusCode))
        {
            throw new InvalidOperationException($"The PS5 returned an invalid session-init HTTP status line: {lines[0]}");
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
            // Lines without a colon, or starting with one, are skipped; a repeated header name
            // keeps its last value.
            if (separator <= 0)
            {
                continue;
            }

            var name = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (name.Length > 0)
            {
                headers[name] = value;
            }
        }

        return new ParsedHttpResponse(statusCode, headers);
    }

    private static string FormatApplicationReason(string value)
    {
        var trimmed = value.Trim();
        // The prefix is added only when missing: "1A" becomes "0x1A", while "0x1A" stays as it is.
        return trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"0x{trimmed}";
    }

    private sealed record ParsedHttpResponse(int StatusCode, Dictionary<string, string> Headers);
}
