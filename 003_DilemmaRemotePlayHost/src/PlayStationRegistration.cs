using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DilemmaRemotePlayHost;

/// <summary>A registration request as the console reads it once the pairing code opened it.</summary>
internal sealed record PlayStationRegistrationRequest(string PsnAccountId, string ClientType, string ClientName);

/// <summary>
/// Pairs this client with a PS5 using the Link Device PIN (or a one-time code that stands in for
/// it): one HTTP request on the Remote Play port whose body is encrypted with keys derived from the
/// PIN, and one answer encrypted the same way that carries the registration key and RP-Key. The
/// PIN itself never travels; a console that derives different keys cannot read the body and
/// refuses. Both sides of the exchange live here so the self-test (and the stand-in console) read
/// and write exactly what the client does.
/// </summary>
internal static class PlayStationRegistration
{
    internal const int RemotePlayPort = 9295;
    internal const string RegistrationPath = "/sie/ps5/rp/sess/rgst";
    private const string RpVersion = "1.0";
    private const int MaxHeaderBytes = 32 * 1024;
    private static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(5);

    // The request body is encrypted at counter 0 and the answer body at counter 1, so the two
    // directions never reuse one key stream.
    private const ulong RequestCounter = 0;
    private const ulong AnswerCounter = 1;

    /// <summary>RP-Application-Reason a console gives when no pairing code it holds opens the request.</summary>
    internal const string PairingCodeRejectedReason = "80108b0a";

    // Placeholder for the 16-byte HMAC key that turns a pairing code into the registration RP-Key.
    private static readonly byte[] PairingCodeHmacKey = new byte[16];

    public static async Task<RemotePlayRegistration> RegisterAsync(string host, string hostId, string hostName,
        RemotePlayAccount account, string pin, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("PS5 address is empty.");
        if (string.IsNullOrWhiteSpace(pin))
            throw new InvalidOperationException("The Link Device PIN is empty.");

        var nonce = new byte[16];
        RandomNumberGenerator.Fill(nonce);
        var request = BuildRequest(host.Trim(), nonce, pin.Trim(),
            new PlayStationRegistrationRequest(account.PsnAccountId.Trim(), "Windows", Environment.MachineName));

        using var tcp = new TcpClient { NoDelay = true };
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectTimeout.CancelAfter(IoTimeout);
            try
            {
                await tcp.ConnectAsync(host.Trim(), RemotePlayPort, connectTimeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Timed out connecting to the PS5 Remote Play registration endpoint on TCP {RemotePlayPort}.");
            }
            catch (SocketException ex)
            {
                throw new InvalidOperationException($"Could not connect to the PS5 Remote Play registration endpoint on TCP {RemotePlayPort}: {ex.Message}", ex);
            }
        }

        using var stream = tcp.GetStream();
        // As in session-init, one 5 second budget covers sending and the whole answer; only a
        // timeout of that budget becomes TimeoutException, a caller cancel passes through.
        using var ioTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ioTimeout.CancelAfter(IoTimeout);
        // A pending read on net48 does not end when its token is canceled; closing the connection
        // is what ends it, so the budget (or the caller) closes it and the error becomes the timeout.
        using var abort = ioTimeout.Token.Register(tcp.Close);
        byte[] header;
        byte[] body;
        try
        {
            await stream.WriteAsync(request, ioTimeout.Token);
            await stream.FlushAsync(ioTimeout.Token);
            var read = await ReadHttpHeaderAsync(stream, ioTimeout.Token);
            header = read.Header;
            body = await ReadHttpBodyAsync(stream, read.Remainder, ContentLength(ParseHttpHeader(header).Headers), ioTimeout.Token);
        }
        catch (Exception ex) when (ioTimeout.IsCancellationRequested &&
                                   ex is OperationCanceledException or IOException or ObjectDisposedException or SocketException)
        {
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException("Timed out waiting for the PS5 Remote Play registration answer.");
        }

        return ParseAnswer(header, body, nonce, pin.Trim(), hostId, account.Id, hostName);
    }

    public static bool SelfTest()
    {
        try
        {
            const string pin = "31415926";
            const string hostId = "self-test-host";
            const string accountId = "self-test-account";
            var identity = new PlayStationRegistrationRequest(Convert.ToBase64String([1, 2, 3, 4, 5, 6, 7, 8]), "Windows", "self-test");
            var nonce = Enumerable.Range(0x30, 16).Select(i => (byte)i).ToArray();

            // The console's side: the request read back with the right PIN gives the identity
            // that was sent, and a different PIN must not open it (that is how a wrong PIN is
            // refused).
            var (requestLine, requestHeaders, requestBody) = ReadMessage(BuildRequest("127.0.0.1", nonce, pin, identity));
            if (requestLine != $"POST {RegistrationPath} HTTP/1.1")
                return false;
            if (ReadRequest(requestHeaders, requestBody, pin) != identity)
                return false;
            if (ReadRequest(requestHeaders, requestBody, "27182818") != null)
                return false;

            // The answer: parsed by the client it must give back exactly what the console issued.
            var morning = Enumerable.Range(0x90, 16).Select(i => (byte)i).ToArray();
            var answer = ReadRaw(BuildAnswer(nonce, pin, "a1b2c3d4e5f60718", morning, "0a1b2c3d4e5f", 2));
            var registration = ParseAnswer(answer.Header, answer.Body, nonce, pin, hostId, accountId, string.Empty);
            if (registration.RegistKey != "a1b2c3d4e5f60718" + new string('0', 16) ||
                registration.Morning != Convert.ToHexString(morning).ToLowerInvariant() ||
                registration.Ps5Mac != "0a1b2c3d4e5f" || registration.RpKeyType != "2" ||
                !RemotePlayRegistrationValidator.IsValid(registration, hostId, accountId, out _))
                return false;

            // A refusal must surface as an error, never as a registration.
            var refusal = ReadRaw(BuildRefusal(403, "Forbidden", PairingCodeRejectedReason));
            try
            {
                ParseAnswer(refusal.Header, refusal.Body, nonce, pin, hostId, accountId, string.Empty);
                return false;
            }
            catch (InvalidOperationException)
            {
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The whole registration request: header in session-init's style, then the encrypted body.</summary>
    internal static byte[] BuildRequest(string host, byte[] nonce, string pairingCode, PlayStationRegistrationRequest identity)
    {
        var plaintext = Encoding.UTF8.GetBytes(
            $"Np-AccountId: {identity.PsnAccountId}\r\n" +
            $"Client-Type: {identity.ClientType}\r\n" +
            $"Client-Name: {identity.ClientName}\r\n");
        var body = CreateCrypto(nonce, pairingCode).Encrypt(RequestCounter, plaintext);
        var header =
            $"POST {RegistrationPath} HTTP/1.1\r\n" +
            $"Host: {FormatHostHeader(host)}:{RemotePlayPort}\r\n" +
            "User-Agent: remoteplay Windows\r\n" +
            "Connection: close\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            $"RP-Nonce: {Convert.ToBase64String(nonce)}\r\n" +
            $"RP-Version: {RpVersion}\r\n" +
            "\r\n";
        return [.. Encoding.ASCII.GetBytes(header), .. body];
    }

    /// <summary>
    /// Reads a registration request as the console does; null when the pairing code does not open
    /// it (the body then decrypts to noise without the account line) or the request is malformed.
    /// </summary>
    internal static PlayStationRegistrationRequest? ReadRequest(IReadOnlyDictionary<string, string> headers, byte[] body, string pairingCode)
    {
        if (!headers.TryGetValue("RP-Nonce", out var nonceText) || !TryDecodeNonce(nonceText, out var nonce))
            return null;
        var fields = ParseFields(CreateCrypto(nonce, pairingCode).Decrypt(RequestCounter, body));
        if (!fields.TryGetValue("Np-AccountId", out var accountId) || !PlayStationProtocolPreflight.IsValidPsnAccountId(accountId))
            return null;
        fields.TryGetValue("Client-Type", out var clientType);
        fields.TryGetValue("Client-Name", out var clientName);
        return new PlayStationRegistrationRequest(accountId, clientType ?? string.Empty, clientName ?? string.Empty);
    }

    /// <summary>The console's acceptance: what it issued, encrypted with the request's keys.</summary>
    internal static byte[] BuildAnswer(byte[] nonce, string pairingCode, string registKeyHex, byte[] morning, string ps5Mac, uint rpKeyType)
    {
        var plaintext = Encoding.UTF8.GetBytes(
            $"PS5-RegistKey: {registKeyHex}\r\n" +
            $"RP-Key: {Convert.ToHexString(morning).ToLowerInvariant()}\r\n" +
            $"PS5-Mac: {ps5Mac}\r\n" +
            $"RP-KeyType: {rpKeyType}\r\n");
        var body = CreateCrypto(nonce, pairingCode).Encrypt(AnswerCounter, plaintext);
        var header =
            "HTTP/1.1 200 OK\r\n" +
            "Connection: close\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            $"RP-Version: {RpVersion}\r\n" +
            "\r\n";
        return [.. Encoding.ASCII.GetBytes(header), .. body];
    }

    /// <summary>The console's refusal: no body, only the status and its application reason.</summary>
    internal static byte[] BuildRefusal(int statusCode, string statusText, string applicationReason) =>
        Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {statusCode} {statusText}\r\n" +
            "Connection: close\r\n" +
            "Content-Length: 0\r\n" +
            $"RP-Application-Reason: {applicationReason}\r\n" +
            $"RP-Version: {RpVersion}\r\n" +
            "\r\n");

    /// <summary>Turns the console's answer into a registration, or throws with the console's reason.</summary>
    internal static RemotePlayRegistration ParseAnswer(byte[] header, byte[] body, byte[] nonce, string pairingCode,
        string hostId, string accountId, string hostName)
    {
        var (statusLine, headers) = ParseHttpHeader(header);
        var console = string.IsNullOrWhiteSpace(hostName) ? "The PS5" : $"The PS5 \"{hostName.Trim()}\"";
        var statusParts = statusLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (statusParts.Length < 2 || !statusParts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(statusParts[1], out var statusCode))
            throw new InvalidOperationException($"{console} returned an invalid registration HTTP status line: {statusLine}");

        if (statusCode != 200)
        {
            var details = new List<string>();
            if (statusParts.Length > 2)
                details.Add(statusParts[2].Trim());
            if (headers.TryGetValue("RP-Application-Reason", out var reason) && !string.IsNullOrWhiteSpace(reason))
            {
                var code = reason.Trim();
                var plain = code.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? code[2..] : code;
                details.Add(string.Equals(plain, PairingCodeRejectedReason, StringComparison.OrdinalIgnoreCase)
                    ? $"RP-Application-Reason 0x{plain}: the Link Device PIN was not accepted"
                    : $"RP-Application-Reason 0x{plain}");
            }
            var suffix = details.Count == 0 ? string.Empty : " (" + string.Join(", ", details) + ")";
            throw new InvalidOperationException($"{console} refused the Remote Play registration with HTTP {statusCode}{suffix}.");
        }

        if (body.Length == 0)
            throw new InvalidOperationException($"{console} accepted the registration but returned no registration data.");
        var fields = ParseFields(CreateCrypto(nonce, pairingCode).Decrypt(AnswerCounter, body));
        string Field(string name) => fields.TryGetValue(name, out var value) && value.Length > 0
            ? value
            : throw new InvalidOperationException($"{console} returned a registration answer without {name}.");

        var registKey = RemotePlayRegistrationValidator.NormalizeRegistKey(Field("PS5-RegistKey"));

        return new RemotePlayRegistration
        {
            HostId = hostId,
            AccountId = accountId,
            Target = "PS5_1",
            RegistKey = registKey,
            Morning = Field("RP-Key").ToLowerInvariant(),
            Ps5Mac = Field("PS5-Mac"),
            RpKeyType = Field("RP-KeyType"),
        };
    }

    /// <summary>
    /// Reads up to and including the blank line after the header; bytes already read past it are
    /// returned as the remainder (the start of the body, or of whatever the connection carries next).
    /// </summary>
    internal static async Task<(byte[] Header, byte[] Remainder)> ReadHttpHeaderAsync(Stream stream, CancellationToken ct)
    {
        var received = new List<byte>(1024);
        var buffer = new byte[1024];
        while (received.Count < MaxHeaderBytes)
        {
            var count = await stream.ReadAsync(buffer, ct);
            if (count == 0)
                break;
            // Scanning resumes three bytes before the new data so a terminator split across reads
            // is still found.
            var from = Math.Max(0, received.Count - 3);
            received.AddRange(buffer.Take(count));
            for (var i = from; i <= received.Count - 4; i++)
            {
                if (received[i] == '\r' && received[i + 1] == '\n' && received[i + 2] == '\r' && received[i + 3] == '\n')
                    return (received.GetRange(0, i + 4).ToArray(), received.GetRange(i + 4, received.Count - i - 4).ToArray());
            }
        }

        throw new InvalidOperationException(received.Count == 0
            ? "The Remote Play peer closed the connection without sending an HTTP message."
            : "The Remote Play peer sent an incomplete or oversized HTTP header.");
    }

    /// <summary>Reads the rest of a body of contentLength bytes, of which remainder was already read.</summary>
    internal static async Task<byte[]> ReadHttpBodyAsync(Stream stream, byte[] remainder, int contentLength, CancellationToken ct)
    {
        if (remainder.Length > contentLength)
            throw new InvalidOperationException("The Remote Play peer sent more data than its Content-Length.");
        var body = new byte[contentLength];
        remainder.CopyTo(body, 0);
        for (var filled = remainder.Length; filled < contentLength;)
        {
            var count = await stream.ReadAsync(body.AsMemory(filled), ct);
            if (count == 0)
                throw new InvalidOperationException("The Remote Play peer closed the connection before the end of its HTTP body.");
            filled += count;
        }
        return body;
    }

    /// <summary>Splits a header into its first line and its fields (names ignore case, a repeat keeps the last).</summary>
    internal static (string StartLine, Dictionary<string, string> Headers) ParseHttpHeader(byte[] header)
    {
        var text = Encoding.ASCII.GetString(header);
        var end = text.IndexOf("\r\n", StringComparison.Ordinal);
        var startLine = end < 0 ? text : text[..end];
        if (string.IsNullOrWhiteSpace(startLine))
            throw new InvalidOperationException("The Remote Play peer sent an empty HTTP message.");
        return (startLine, ParseFields(Encoding.ASCII.GetBytes(end < 0 ? string.Empty : text[(end + 2)..])));
    }

    /// <summary>A missing Content-Length means no body; a bad one is refused.</summary>
    internal static int ContentLength(IReadOnlyDictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Content-Length", out var text))
            return 0;
        if (!int.TryParse(text, out var length) || length < 0)
            throw new InvalidOperationException($"The Remote Play peer sent an invalid Content-Length ({text}).");
        return length;
    }

    /// <summary>
    /// Keys derived from the pairing code: the code, through the placeholder HMAC key, stands where
    /// the RP-Key stands in a session, and the request's nonce where session-init's nonce stands.
    /// </summary>
    private static PlayStationSessionCrypto CreateCrypto(byte[] nonce, string pairingCode)
    {
        byte[] codeKey;
        using (var hmac = new HMACSHA256(PairingCodeHmacKey))
            codeKey = hmac.ComputeHash(Encoding.UTF8.GetBytes(pairingCode)).AsSpan(0, 16).ToArray();
        return PlayStationSessionCrypto.Create(nonce, codeKey);
    }

    private static bool TryDecodeNonce(string text, out byte[] nonce)
    {
        try
        {
            nonce = Convert.FromBase64String(text.Trim());
            return nonce.Length == 16;
        }
        catch (FormatException)
        {
            nonce = [];
            return false;
        }
    }

    /// <summary>"Name: value" lines, as in an HTTP header; lines without a name are skipped.</summary>
    private static Dictionary<string, string> ParseFields(byte[] bytes)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in Encoding.UTF8.GetString(bytes).Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator > 0)
                fields[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }
        return fields;
    }

    private static string FormatHostHeader(string host) =>
        IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{host}]"
            : host;

    private static (string StartLine, Dictionary<string, string> Headers, byte[] Body) ReadMessage(byte[] message)
    {
        var (header, body) = ReadRaw(message);
        var (startLine, headers) = ParseHttpHeader(header);
        return (startLine, headers, body);
    }

    /// <summary>The self-test reads its messages back through the same reader the network path uses.</summary>
    private static (byte[] Header, byte[] Body) ReadRaw(byte[] message)
    {
        using var stream = new MemoryStream(message);
        var (header, remainder) = ReadHttpHeaderAsync(stream, CancellationToken.None).GetAwaiter().GetResult();
        var body = ReadHttpBodyAsync(stream, remainder, ContentLength(ParseHttpHeader(header).Headers), CancellationToken.None)
            .GetAwaiter().GetResult();
        return (header, body);
    }
}
