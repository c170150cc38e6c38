// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN.
// TCP 9295 on Address: Link Device registration, session-init, and the hand-over of
// /sie/ps5/rp/sess/ctrl to the control channel in StandInConsole.Takion.cs. The message formats
// are the host's own (PlayStationRegistration), read and written from the console's side.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DilemmaRemotePlayHost;
using Polyfills;

namespace PlayStationStandIn;

internal sealed partial class StandInConsole
{
    private const string SessionInitPath = "/sie/ps5/rp/sess/init";
    private const string ControlPath = "/sie/ps5/rp/sess/ctrl";
    // RP-Application-Reason this stand-in gives session-init for a registration key it never issued.
    private const string UnknownRegistKeyReason = "80108b0b";
    // The key type this stand-in states for every RP-Key it issues.
    private const uint IssuedRpKeyType = 2;
    // A client that connects and sends nothing is dropped after this long.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The 8-digit Link Device PIN this console shows; fresh for every stand-in.</summary>
    public string LinkDevicePin { get; } = NewLinkDevicePin();

    /// <summary>This console's MAC address (random, locally administered), stated in every registration.</summary>
    private readonly string _ps5Mac = NewMac();

    private async Task RunRemotePlayAsync(CancellationToken ct)
    {
        var listener = new TcpListener(Address, PlayStationRegistration.RemotePlayPort);
        listener.Start();
        Log($"Remote Play on {Address}:{PlayStationRegistration.RemotePlayPort}. Link Device PIN: {LinkDevicePin}");
        // Stopping the listener is what ends a pending accept on net48.
        using var stop = ct.Register(listener.Stop);
        try
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ct.IsCancellationRequested && ex is ObjectDisposedException or SocketException or InvalidOperationException)
                {
                    throw new OperationCanceledException(ct);
                }
                _ = Task.Run(() => ServeRemotePlayClientAsync(client, ct));
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// The codes a registration may be keyed with. Only the Link Device PIN for now; codes that
    /// PSN's automatic registration hands out belong here too, as the console accepts them in place
    /// of the PIN.
    /// </summary>
    private IEnumerable<string> AcceptedPairingCodes()
    {
        yield return LinkDevicePin;
    }

    private async Task ServeRemotePlayClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var peer = client.Client.RemoteEndPoint;
            try
            {
                var stream = client.GetStream();
                // Closing the client is what ends a pending read on net48.
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                requestTimeout.CancelAfter(RequestTimeout);
                using var close = requestTimeout.Token.Register(client.Close);
                var (header, remainder) = await PlayStationRegistration.ReadHttpHeaderAsync(stream, requestTimeout.Token).ConfigureAwait(false);
                var (requestLine, headers) = PlayStationRegistration.ParseHttpHeader(header);
                var parts = requestLine.Split(' ');
                var path = parts.Length == 3 ? parts[1] : string.Empty;
                if (path == PlayStationRegistration.RegistrationPath)
                {
                    var body = await PlayStationRegistration.ReadHttpBodyAsync(stream, remainder,
                        PlayStationRegistration.ContentLength(headers), requestTimeout.Token).ConfigureAwait(false);
                    await WriteAsync(stream, Register(headers, body), requestTimeout.Token).ConfigureAwait(false);
                }
                else if (path == SessionInitPath)
                {
                    await WriteAsync(stream, InitSession(headers), requestTimeout.Token).ConfigureAwait(false);
                }
                else if (path == ControlPath)
                {
                    // The control channel lives as long as the session, not the request timeout.
                    close.Dispose();
                    await HandleControlSessionAsync(client, stream, headers, remainder, ct).ConfigureAwait(false);
                }
                else
                {
                    Log($"{peer}: unknown request \"{requestLine}\".");
                    await WriteAsync(stream, Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"),
                        requestTimeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log($"{peer}: connection ended: {ex.Message}");
            }
            catch (Exception)
            {
                // The stand-in is stopping; the connection simply closes.
            }
        }
    }

    /// <summary>
    /// Registration: the first accepted pairing code that opens the request wins, and the client
    /// gets a fresh registration key and RP-Key; when none opens it the PIN was wrong.
    /// </summary>
    private byte[] Register(IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        foreach (var code in AcceptedPairingCodes())
        {
            var request = PlayStationRegistration.ReadRequest(headers, body, code);
            if (request == null)
                continue;

            // The key has no 00 byte, so the hex the host sends in session-init (its bytes up to the
            // first 00) is this whole key; the host pads it to 16 bytes with zeros when it stores it.
            var registKey = new byte[8];
            do RandomNumberGenerator.Fill(registKey);
            while (Array.IndexOf(registKey, (byte)0) >= 0);
            var registKeyHex = Convert.ToHexString(registKey).ToLowerInvariant();
            var morning = new byte[16];
            RandomNumberGenerator.Fill(morning);
            IssuedRegistrations[registKeyHex] = morning;
            Log($"Registered {request.ClientType} client \"{request.ClientName}\" for PSN account {request.PsnAccountId}: " +
                $"RegistKey {registKeyHex}, RP-Key {Convert.ToHexString(morning).ToLowerInvariant()}.");
            var nonce = Convert.FromBase64String(headers["RP-Nonce"].Trim());
            return PlayStationRegistration.BuildAnswer(nonce, code, registKeyHex, morning, _ps5Mac, IssuedRpKeyType);
        }

        Log("Registration refused: the request was not made with this console's Link Device PIN.");
        return PlayStationRegistration.BuildRefusal(403, "Forbidden", PlayStationRegistration.PairingCodeRejectedReason);
    }

    /// <summary>Session-init: a known registration key gets a fresh nonce, which the control channel then uses.</summary>
    private byte[] InitSession(IReadOnlyDictionary<string, string> headers)
    {
        headers.TryGetValue("RP-Registkey", out var registKeyHex);
        if (string.IsNullOrWhiteSpace(registKeyHex) || !IssuedRegistrations.TryGetValue(registKeyHex.Trim(), out var morning))
        {
            Log($"Session-init refused: unknown RP-Registkey \"{registKeyHex}\".");
            return Encoding.ASCII.GetBytes(
                "HTTP/1.1 403 Forbidden\r\nConnection: close\r\nContent-Length: 0\r\n" +
                $"RP-Application-Reason: {UnknownRegistKeyReason}\r\nRP-Version: 1.0\r\n\r\n");
        }

        var nonce = new byte[16];
        RandomNumberGenerator.Fill(nonce);
        // The full 16-byte key, as the host holds it and sends it again in the control channel.
        PendingSession = (RemotePlayRegistrationValidator.NormalizeRegistKey(registKeyHex), nonce, morning);
        Log($"Session-init accepted for RegistKey {registKeyHex.Trim()}; RP-Nonce {Convert.ToBase64String(nonce)}.");
        return Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 0\r\n" +
            $"RP-Nonce: {Convert.ToBase64String(nonce)}\r\nRP-Version: 1.0\r\n\r\n");
    }

    private static async Task WriteAsync(NetworkStream stream, byte[] message, CancellationToken ct)
    {
        await stream.WriteAsync(message, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    private static string NewLinkDevicePin()
    {
        var bytes = new byte[4];
        RandomNumberGenerator.Fill(bytes);
        return (BitConverter.ToUInt32(bytes, 0) % 100_000_000).ToString("D8");
    }

    private static string NewMac()
    {
        var mac = new byte[6];
        RandomNumberGenerator.Fill(mac);
        // Locally administered, unicast: never a real vendor's address.
        mac[0] = (byte)((mac[0] | 0x02) & 0xfe);
        return Convert.ToHexString(mac);
    }
}
