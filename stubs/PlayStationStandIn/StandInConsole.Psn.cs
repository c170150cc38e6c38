// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN. This part plays PSN's
// sign-in service on http://Address:PsnPort/ under the paths of PsnOAuth's real addresses: authorize
// signs the stand-in's one account in at once and redirects with a fresh code, token runs the
// authorization-code and refresh-token grants, and the account lookup names the bearer's account.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DilemmaRemotePlayHost;

namespace PlayStationStandIn;

internal sealed partial class StandInConsole
{
    // Short on purpose, so a run soon needs the host's refresh path.
    private const int PsnTokenLifetimeSeconds = 300;

    // The one account this stand-in signs in, with a fresh user id on every run.
    private readonly ulong _psnUserId = BitConverter.ToUInt64(PsnRandomBytes(8), 0) >> 1;

    // Authorization codes (each with the redirect URI it was issued for), live access tokens with
    // their expiry, and refresh tokens; codes and refresh tokens are good for one use.
    private readonly ConcurrentDictionary<string, string> _psnCodes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _psnAccessTokens = new();
    private readonly ConcurrentDictionary<string, byte> _psnRefreshTokens = new();

    private string PsnOnlineId => "StandInPlayer" + (_psnUserId % 10000).ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>True for an access token this stand-in issued that has not expired; gives its account's user id.</summary>
    public bool IsIssuedAccessToken(string token, out string userId)
    {
        userId = _psnUserId.ToString(CultureInfo.InvariantCulture);
        return _psnAccessTokens.TryGetValue(token, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
    }

    private async Task RunPsnAsync(CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{Address}:{PsnPort}/");
        listener.Start();
        using var stop = ct.Register(listener.Close);
        Log($"PSN: sign-in service on http://{Address}:{PsnPort}/ (host setting {PsnOAuth.BaseUrlVariable}=http://{Address}:{PsnPort})");
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            _ = Task.Run(() => ServePsnAsync(context));
        }
    }

    private async Task ServePsnAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url.AbsolutePath;
            string? form = null;
            if (request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                form = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            var (status, body, location) =
                path == new Uri(PsnOAuth.AuthorizeAddress).AbsolutePath && request.HttpMethod == "GET"
                    ? PsnAuthorize(PsnOAuth.ParseQuery(request.Url.Query.TrimStart('?')))
                : path == new Uri(PsnOAuth.TokenAddress).AbsolutePath && form != null
                    ? PsnToken(PsnOAuth.ParseQuery(form), request.Headers["Authorization"])
                : path == new Uri(PsnOAuth.AccountAddress).AbsolutePath && request.HttpMethod == "GET"
                    ? PsnAccount(request.Headers["Authorization"])
                : PsnError(404, "not_found", "No such PSN service.");
            response.StatusCode = status;
            if (location != null)
            {
                response.RedirectLocation = location;
            }

            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("PSN: request failed: " + ex.Message);
        }
        finally
        {
            response.Close();
        }
    }

    private (int, object, string?) PsnAuthorize(IReadOnlyDictionary<string, string> query)
    {
        if (!query.TryGetValue("response_type", out var responseType) || responseType != "code")
        {
            return PsnError(400, "unsupported_response_type", "Only response_type=code is served.");
        }

        if (!query.TryGetValue("client_id", out var clientId) || clientId != PsnOAuth.ClientId)
        {
            return PsnError(400, "invalid_client", "Unknown client.");
        }

        if (!query.TryGetValue("redirect_uri", out var redirectUri) || !Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute))
        {
            return PsnError(400, "invalid_request", "redirect_uri is missing.");
        }

        // A real PSN shows its sign-in page here; the stand-in's account is signed in at once.
        var code = PsnRandomHex(16);
        _psnCodes[code] = redirectUri;
        var location = redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + code;
        Log($"PSN: signed in {PsnOnlineId} ({_psnUserId}); redirect URL: {location}");
        return (302, new { redirect = location }, location);
    }

    private (int, object, string?) PsnToken(IReadOnlyDictionary<string, string> form, string? authorization)
    {
        var client = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(PsnOAuth.ClientId + ":" + PsnOAuth.ClientSecret));
        if (authorization != client)
        {
            return PsnError(401, "invalid_client", "Unknown client.");
        }

        form.TryGetValue("grant_type", out var grant);
        if (grant == "authorization_code")
        {
            // The code is spent whether or not the redirect URI matches, as OAuth asks.
            if (!form.TryGetValue("code", out var code) || !_psnCodes.TryRemove(code, out var redirectUri) ||
                !form.TryGetValue("redirect_uri", out var givenRedirect) || givenRedirect != redirectUri)
            {
                Log("PSN: refused an unknown authorization code");
                return PsnError(400, "invalid_grant", "Invalid authorization code.");
            }
        }
        else if (grant == "refresh_token")
        {
            if (!form.TryGetValue("refresh_token", out var refreshToken) || !_psnRefreshTokens.TryRemove(refreshToken, out _))
            {
                Log("PSN: refused an unknown refresh token");
                return PsnError(400, "invalid_grant", "Invalid refresh token.");
            }
        }
        else
        {
            return PsnError(400, "unsupported_grant_type", "Only authorization_code and refresh_token grants are served.");
        }

        var accessToken = PsnRandomHex(32);
        var newRefreshToken = PsnRandomHex(32);
        _psnAccessTokens[accessToken] = DateTimeOffset.UtcNow.AddSeconds(PsnTokenLifetimeSeconds);
        _psnRefreshTokens[newRefreshToken] = 0;
        Log($"PSN: issued tokens for {PsnOnlineId} ({grant} grant, expiring in {PsnTokenLifetimeSeconds} s)");
        return (200, new
        {
            access_token = accessToken,
            token_type = "bearer",
            expires_in = PsnTokenLifetimeSeconds,
            refresh_token = newRefreshToken,
            scope = "psn:clientapp"
        }, null);
    }

    private (int, object, string?) PsnAccount(string? authorization)
    {
        const string bearer = "Bearer ";
        if (authorization == null || !authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase) ||
            !IsIssuedAccessToken(authorization.Substring(bearer.Length).Trim(), out var userId))
        {
            return PsnError(401, "invalid_token", "The access token is unknown or expired.");
        }

        return (200, new { user_id = userId, online_id = PsnOnlineId }, null);
    }

    private static (int, object, string?) PsnError(int status, string error, string description) =>
        (status, new { error, error_description = description }, null);

    private static string PsnRandomHex(int length) =>
        BitConverter.ToString(PsnRandomBytes(length)).Replace("-", string.Empty).ToLowerInvariant();

    private static byte[] PsnRandomBytes(int length)
    {
        var bytes = new byte[length];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }
}
