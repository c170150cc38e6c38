// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN. This part plays PSN's
// Remote Play link service (PlayStationAutomaticRegistration.LinkAddress): for the bearer of a token
// the stand-in's PSN issued and the console it plays (HostId, --host-id) it issues a fresh one-time
// pairing code that the console part (AcceptedPairingCodes) accepts once in place of its Link Device
// PIN; for any other console it answers that automatic registration is unavailable.
using System.Collections.Concurrent;
using DilemmaRemotePlayHost;

namespace PlayStationStandIn;

internal sealed partial class StandInConsole
{
    /// <summary>The host id of the console this stand-in plays, unless --host-id names another.</summary>
    public const string DefaultHostId = "STANDIN-PS5";

    // Long enough for the host to reach the console after PSN's answer, short enough that a code
    // nobody used does not stay valid.
    private const int PsnPairingCodeLifetimeSeconds = 120;

    // One-time pairing codes PSN issued for this console, with their expiry.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _psnPairingCodes = new(StringComparer.Ordinal);

    /// <summary>The console's host id, the one PSN links clients to; printed when the PSN part starts.</summary>
    public string HostId { get; set; } = DefaultHostId;

    private (int, object, string?) PsnLink(IReadOnlyDictionary<string, string> form, string? authorization)
    {
        const string bearer = "Bearer ";
        if (authorization == null || !authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase) ||
            !IsIssuedAccessToken(authorization.Substring(bearer.Length).Trim(), out _))
        {
            return PsnError(401, "invalid_token", "The access token is unknown or expired.");
        }

        // The stand-in's one account is signed in to the one console it plays and to no other.
        if (!form.TryGetValue("host_id", out var hostId) || !string.Equals(hostId.Trim(), HostId, StringComparison.OrdinalIgnoreCase))
        {
            Log($"PSN: automatic registration unavailable for console \"{hostId}\"");
            return (200, new
            {
                link = "unavailable",
                reason = $"{PsnOnlineId} is not signed in to a PS5 with host id \"{hostId}\"."
            }, null);
        }

        var code = PsnRandomHex(8);
        _psnPairingCodes[code] = DateTimeOffset.UtcNow.AddSeconds(PsnPairingCodeLifetimeSeconds);
        Log($"PSN: linked a client of {PsnOnlineId} to console {HostId}; one-time pairing code {code}");
        return (200, new { link = "issued", pairing_code = code, expires_in = PsnPairingCodeLifetimeSeconds }, null);
    }

    /// <summary>The one-time pairing codes PSN issued for this console that have not expired.</summary>
    private IEnumerable<string> LivePsnPairingCodes() =>
        _psnPairingCodes.Where(entry => entry.Value > DateTimeOffset.UtcNow).Select(entry => entry.Key).ToList();

    /// <summary>Takes a one-time code out of use; false when another registration spent it first or it expired.</summary>
    private bool SpendPsnPairingCode(string code)
    {
        var spent = _psnPairingCodes.TryRemove(code, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
        Log(spent ? $"PSN pairing code {code} accepted in place of the Link Device PIN and spent" : $"PSN pairing code {code} was already spent or expired");
        return spent;
    }
}
