/*
 * Checks that a console host is usable for remote play before any session starts. An optional
 * account ID must be Base64 for exactly 8 bytes, and the host is resolved through DNS. The code
 * then tries a TCP connect to the fixed port on each IPv4 or IPv6 address in turn, giving each
 * attempt 1800 ms, and returns the first success with its rounded connect time. Every failure goes
 * through Fail, which sets Ok to false, keeps the fixed port and reports an elapsed time of 0.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DilemmaRemotePlayHost;

/// <summary>
/// Ok is true only when a TCP connect succeeded, and Error is null only in that case;
/// TcpConnectMilliseconds is 0 on every failure path.
/// </summary>
internal sealed record PlayStationProtocolPreflightResult(
    bool Ok,
    string Host,
    int Port,
    bool PsnAccountIdValid,
    bool TcpReachable,
    long TcpConnectMilliseconds,
    string? Error);

internal static class PlayStationProtocolPreflight
{
    internal const int RemotePlayPort = 9295;

    public static async Task<PlayStationProtocolPreflightResult> RunAsync(
        string host,
        string? psnAccountId = null,
        CancellationToken ct = default)
    {
        // An empty host fails before any lookup and reports the account as invalid even though it
        // was never checked.
        if (string.IsNullOrWhiteSpace(host))
        {
            return Fail(host, false, false, 0, "PS5 address is empty.");
        }

        // A missing account ID counts as valid; only a supplied value is decoded and checked.
        var accountValid = string.IsNullOrWhiteSpace(psnAccountId) || IsValidPsnAccountId(psnAccountId);
        if (!accountValid)
        {
            return Fail(
                host,
                accountValid: false,
                tcpReachable: false,
                elapsed: 0,
                "The PSN Account-ID is invalid. Remote Play requires a Base64 value representing exactly 8 bytes.");
        }

        IPAddress[] addresses;
        try
        {
            // WaitAsync only stops the wait on cancellation; the resulting
            // OperationCanceledException is not caught here and reaches the caller.
            addresses = await Dns.GetHostAddressesAsync(host).WaitAsync(ct);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return Fail(host, accountValid, tcpReachable: false, 0, "Could not resolve the PS5 address.");
        }

        var candidates = addresses
            .Where(static a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            .ToArray();
        if (candidates.Length == 0)
        {
            return Fail(host, accountValid, tcpReachable: false, 0, "The PS5 address did not resolve to an IPv4/IPv6 endpoint.");
        }

        // Only the failure of the last address tried is kept, so the final message reflects that
        // attempt alone.
        Exception? lastError = null;
        foreach (var endpoint in candidates)
        {
            var started = Stopwatch.GetTimestamp();
            using var tcp = new TcpClient(endpoint.AddressFamily) { NoDelay = true };
            // The timeout is per address, so the total wait grows with the address count: two
            // unreachable addresses can take about 3.6 s.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMilliseconds(1800));
            try
            {
                await tcp.ConnectAsync(endpoint, RemotePlayPort, timeout.Token);
                // Elapsed time is rounded to whole milliseconds, so 12.6 ms becomes 13.
                var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                return new PlayStationProtocolPreflightResult(
                    true,
                    host,
                    RemotePlayPort,
                    accountValid,
                    TcpReachable: true,
                    Math.Max(0, (long)Math.Round(elapsed)),
                    null);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastError = new TimeoutException("Connection timed out.");
            }
            catch (SocketException ex)
            {
                lastError = ex;
            }
        }

        // If earlier addresses timed out but the last one refused the connection, the refused
        // message is chosen.
        var message = lastError is TimeoutException
            ? "The PS5 Remote Play endpoint did not answer before the timeout. Make sure Remote Play is enabled and the PS5 is awake/on the same network."
            : $"The PS5 was found, but its Remote Play TCP endpoint on port {RemotePlayPort} is not accepting connections.";
        return Fail(host, accountValid, tcpReachable: false, 0, message);
    }

    public static bool IsValidPsnAccountId(string value)
    {
        try
        {
            // The value is trimmed before decoding; 12 Base64 characters ending in one '=' decode
            // to 8 bytes and pass, while 8 characters give 6 bytes and fail.
            return Convert.FromBase64String(value.Trim()).Length == 8;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static PlayStationProtocolPreflightResult Fail(
        string host,
        bool accountValid,
        bool tcpReachable,
        long elapsed,
        string error) => new(
            false,
            host,
            RemotePlayPort,
            accountValid,
            tcpReachable,
            elapsed,
            error);
}
