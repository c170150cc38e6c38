using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DilemmaRemotePlayHost;

/// <summary>
/// Registration without the Link Device PIN: PSN, which knows which consoles the account is signed
/// in to, links this client to the console and hands back a one-time pairing code; the console
/// accepts that code in place of the PIN, so the pairing itself is PlayStationRegistration's usual
/// exchange keyed with the code. Every way this cannot work ends in one of the two exceptions the
/// callers fall back to the PIN on.
/// </summary>
internal static class PlayStationAutomaticRegistration
{
    // PSN's Remote Play link service; PsnOAuth's base-URL setting points it at the stand-in like the
    // sign-in addresses.
    internal const string LinkAddress = "https://dms.api.playstation.com/api/v1/devices/remoteplay/link";

    // The "link" field of PSN's answer: a code was issued, or PSN does not offer automatic
    // registration for this console and account (the console is not signed in to it, or it is off).
    private const string LinkIssued = "issued";
    private const string LinkUnavailable = "unavailable";

    public static async Task<RemotePlayRegistration> RegisterAsync(string host, string hostId, string hostName,
        RemotePlayAccount account, CancellationToken ct = default)
    {
        string code;
        try
        {
            using var request = BuildLinkRequest(hostId.Trim(), account.AccessToken!);
            code = ReadPairingCode(await PsnOAuth.SendAsync(request, ct).ConfigureAwait(false));
        }
        // The token only ends through the callers' deadline (which may carry their own cancel too;
        // a canceled caller then leaves the fallback itself), so an end here is the time-out.
        catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
        {
            throw TimedOut(ex);
        }
        catch (Exception ex) when (ex is not AutomaticRegistrationUnavailableException)
        {
            // PSN refused (an unknown token, its own error) or could not be reached or read.
            throw new AutomaticRegistrationFailedException("PSN did not link this device to the PS5: " + ex.Message, ex);
        }

        try
        {
            return await PlayStationRegistration.RegisterAsync(host, hostId, hostName, account, code, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
        {
            throw TimedOut(ex);
        }
        catch (Exception ex)
        {
            throw new AutomaticRegistrationFailedException("The PS5 did not accept the pairing code PSN issued: " + ex.Message, ex);
        }
    }

    public static bool SelfTest()
    {
        try
        {
            // The request: a POST to the link path under the same base-URL rule as the sign-in,
            // carrying the account's bearer token and the console's host id.
            using var request = BuildLinkRequest("self-test-host", "self-test-token");
            var form = PsnOAuth.ParseQuery(request.Content!.ReadAsStringAsync().GetAwaiter().GetResult());
            if (request.Method != HttpMethod.Post ||
                request.RequestUri!.AbsolutePath != new Uri(LinkAddress).AbsolutePath ||
                request.Headers.Authorization?.ToString() != "Bearer self-test-token" ||
                !form.TryGetValue("host_id", out var hostId) || hostId != "self-test-host")
                return false;

            // The answers: an issued code is handed on as it came, "unavailable" must become the
            // exception that means "not tried", and an issued answer without a code must fail.
            if (ReadPairingCode(Json("{\"link\":\"issued\",\"pairing_code\":\"5f1e2d3c4b5a6978\"}")) != "5f1e2d3c4b5a6978")
                return false;
            try
            {
                ReadPairingCode(Json("{\"link\":\"unavailable\",\"reason\":\"self-test\"}"));
                return false;
            }
            catch (AutomaticRegistrationUnavailableException ex) when (ex.Message.Contains("self-test"))
            {
            }

            try
            {
                ReadPairingCode(Json("{\"link\":\"issued\"}"));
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

        static JsonElement Json(string text)
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
    }

    private static HttpRequestMessage BuildLinkRequest(string hostId, string accessToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, PsnOAuth.Endpoint(LinkAddress))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["host_id"] = hostId })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    /// <summary>The pairing code of an "issued" answer; "unavailable" means automatic registration cannot be tried.</summary>
    private static string ReadPairingCode(JsonElement answer)
    {
        var link = PsnOAuth.Text(answer, "link");
        if (link == LinkUnavailable)
            throw new AutomaticRegistrationUnavailableException("PSN does not offer automatic registration for this PS5: " +
                (PsnOAuth.Text(answer, "reason") ?? "no reason given."));
        var code = PsnOAuth.Text(answer, "pairing_code");
        if (link != LinkIssued || string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("PSN's link answer carries no pairing code.");
        return code!.Trim();
    }

    private static AutomaticRegistrationFailedException TimedOut(OperationCanceledException cause) =>
        new("Automatic registration timed out before PSN and the PS5 completed the pairing.", cause);
}
