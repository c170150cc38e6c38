using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DilemmaRemotePlayHost;

/// <summary>
/// PSN sign-in for Remote Play: OAuth's authorization-code flow through the user's browser and
/// PsnRedirectPrompt, the refresh-token grant, and the account lookup that gives the PSN user id
/// Remote Play identifies the player by.
/// </summary>
internal static class PsnOAuth
{
    // PSN's client id and secret for Remote Play are not part of this code base. Like the key tables
    // in PlayStationSessionCrypto they stay placeholders; only the PlayStation stand-in accepts them.
    internal const string ClientId = "00000000-0000-0000-0000-000000000000";
    internal const string ClientSecret = "PLACEHOLDER-CLIENT-SECRET";
    private const string Scope = "psn:clientapp";

    // PSN's own addresses. The setting named here (for example http://127.0.0.1:9300 for the
    // stand-in) replaces the scheme, host and port of every one of them and keeps each path.
    internal const string BaseUrlVariable = "DILEMMA_PSN_BASE_URL";
    internal const string AuthorizeAddress = "https://auth.api.sonyentertainment.com/2.0/oauth/authorize";
    internal const string TokenAddress = "https://auth.api.sonyentertainment.com/2.0/oauth/token";
    internal const string AccountAddress = "https://dms.api.playstation.com/api/v1/devices/accounts/me";

    // A token with less than this left is renewed first, so it cannot lapse in the middle of a
    // registration or the start of a session.
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<RemotePlayAccount> LoginAsync(CancellationToken ct = default)
    {
        var authorize = Endpoint(AuthorizeAddress) +
            "?response_type=code" +
            "&client_id=" + Uri.EscapeDataString(ClientId) +
            "&redirect_uri=" + Uri.EscapeDataString(PsnRedirectPrompt.RedirectPrefix) +
            "&scope=" + Uri.EscapeDataString(Scope);
        OpenBrowser(authorize);

        var redirectUrl = await PsnRedirectPrompt.GetRedirectUrlAsync(ct).ConfigureAwait(false);
        var redirect = ParseQuery(new Uri(redirectUrl).Query.TrimStart('?'));
        if (!redirect.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("The PlayStation redirect URL carries no sign-in code.");
        }

        var tokens = await RequestTokensAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = PsnRedirectPrompt.RedirectPrefix
        }, ct).ConfigureAwait(false);

        using var lookup = new HttpRequestMessage(HttpMethod.Get, Endpoint(AccountAddress));
        lookup.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        var me = await SendAsync(lookup, ct).ConfigureAwait(false);
        // Remote Play sends the account as the user id's 8 little-endian bytes, so an id that is not
        // a 64-bit number could never register or start a session.
        if (!ulong.TryParse(Text(me, "user_id"), NumberStyles.None, CultureInfo.InvariantCulture, out var userId))
        {
            throw new InvalidOperationException("PSN returned an account without a numeric user id.");
        }

        var accountBytes = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(accountBytes, userId);
        return new RemotePlayAccount
        {
            Id = userId.ToString(CultureInfo.InvariantCulture),
            DisplayName = Text(me, "online_id") ?? string.Empty,
            PsnAccountId = Convert.ToBase64String(accountBytes),
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            AccessTokenExpiresAt = tokens.ExpiresAt
        };
    }

    public static async Task<RemotePlayAccount> RefreshIfNeededAsync(RemotePlayAccount account, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(account.AccessToken) &&
            account.AccessTokenExpiresAt - DateTimeOffset.UtcNow > RefreshMargin)
        {
            return account;
        }

        if (string.IsNullOrWhiteSpace(account.RefreshToken))
        {
            throw new InvalidOperationException(
                $"The PlayStation sign-in of {Name(account)} has expired and cannot be renewed. Sign in to PlayStation again.");
        }

        TokenSet tokens;
        try
        {
            tokens = await RequestTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = account.RefreshToken!,
                ["scope"] = Scope
            }, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // A refused refresh token (revoked, or already traded) can only be replaced by a new
            // sign-in, so the user is told so along with PSN's reason.
            throw new InvalidOperationException(
                $"{ex.Message} The PlayStation sign-in of {Name(account)} cannot be renewed. Sign in to PlayStation again.", ex);
        }

        // PSN may keep the refresh token it was given instead of issuing a new one.
        return account with
        {
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken ?? account.RefreshToken,
            AccessTokenExpiresAt = tokens.ExpiresAt
        };
    }

    /// <summary>Reads name=value pairs of a URL query or a form body; the stand-in reads its requests with it too.</summary>
    internal static Dictionary<string, string> ParseQuery(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var name = equals < 0 ? pair : pair.Substring(0, equals);
            var value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
            values[Unescape(name)] = Unescape(value);
        }

        return values;

        static string Unescape(string part) => Uri.UnescapeDataString(part.Replace('+', ' '));
    }

    private static async Task<TokenSet> RequestTokensAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(TokenAddress))
        {
            Content = new FormUrlEncodedContent(form)
        };
        // The client authenticates to the token endpoint with HTTP Basic, as OAuth asks of a client
        // that holds a secret.
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret)));
        var answer = await SendAsync(request, ct).ConfigureAwait(false);
        var accessToken = Text(answer, "access_token");
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("PSN's token answer carries no access token.");
        }

        // A missing lifetime counts as already expired, so the next use renews the token rather
        // than trusting it indefinitely.
        var lifetime = answer.TryGetProperty("expires_in", out var expiresIn) && expiresIn.TryGetInt64(out var seconds) ? seconds : 0;
        return new TokenSet(accessToken!, Text(answer, "refresh_token"), DateTimeOffset.UtcNow.AddSeconds(lifetime));
    }

    /// <summary>Sends one request and returns PSN's JSON answer; PSN's error answers throw with PSN's message.</summary>
    private static async Task<JsonElement> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement answer;
        try
        {
            using var document = JsonDocument.Parse(body);
            answer = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            answer = default;
        }

        if (answer.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException($"PSN answered HTTP {(int)response.StatusCode} without a JSON object.");
        }

        // OAuth errors carry "error" and usually "error_description"; the description is the
        // message meant for people.
        if (!response.IsSuccessStatusCode || answer.TryGetProperty("error", out _))
        {
            throw new InvalidOperationException("PSN: " +
                (Text(answer, "error_description") ?? Text(answer, "error") ?? $"HTTP {(int)response.StatusCode}"));
        }

        return answer;
    }

    private static string Endpoint(string address)
    {
        // Read at every call, not cached, so a setting made after start-up still takes effect.
        var baseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable);
        return string.IsNullOrWhiteSpace(baseUrl) ? address : baseUrl!.Trim().TrimEnd('/') + new Uri(address).AbsolutePath;
    }

    private static void OpenBrowser(string address)
    {
        // The prompt's paste box still takes the redirect URL when no browser starts, so a failure
        // here only tells the user where to sign in.
        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Could not open a browser ({ex.Message}). Sign in at: {address}");
        }
    }

    private static string? Text(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : null;

    private static string Name(RemotePlayAccount account) =>
        string.IsNullOrWhiteSpace(account.DisplayName) ? account.Id : account.DisplayName;

    private sealed record TokenSet(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt);
}
