using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows.Forms;
using PlayStationStandIn;
using Polyfills;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

// PSN sign-in against the stand-in's PSN on its own loopback address, with the host pointed at it
// through its setting and the sign-in window answered the way a user pastes the redirect URL.
public sealed class PsnOAuthTests : IDisposable
{
    private const string PsnBase = "http://127.0.0.4:9300";
    private readonly CancellationTokenSource _stop = new();
    private readonly StandInConsole _psn = new(IPAddress.Parse("127.0.0.4"), 9300, TextWriter.Null);
    private readonly Task _running;
    /// <summary>
    /// Saved before the constructor overwrites it, so Dispose can restore the process-wide
    /// variable; if it was unset, restoring null removes it.
    /// </summary>
    private readonly string? _savedBase = Environment.GetEnvironmentVariable(PsnOAuth.BaseUrlVariable);
    /// <summary>
    /// A directory named by a fresh Guid, so the recursive delete in Dispose removes only this
    /// test's files.
    /// </summary>
    private readonly string _credentials = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "credentials.json");

    public PsnOAuthTests()
    {
        _running = _psn.RunAsync(_stop.Token);
        Environment.SetEnvironmentVariable(PsnOAuth.BaseUrlVariable, PsnBase);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(PsnOAuth.BaseUrlVariable, _savedBase);
        _stop.Cancel();
        try { _running.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        // Guarded by File.Exists because the unknown-code test leaves no file behind, and
        // Directory.Delete throws when the directory is missing.
        if (File.Exists(_credentials)) Directory.Delete(Path.GetDirectoryName(_credentials)!, true);
    }

    [Fact]
    public async Task AccountLogin_PrintsAndStoresTheAccountPsnSignedIn()
    {
        var (exit, output, _) = await HostRun.AccountLoginAsync(_credentials);

        Assert.Equal(0, exit);
        var printed = JsonDocument.Parse(output).RootElement;
        var stored = CredentialStore.GetAccount(_credentials, printed.GetProperty("Id").GetString()!)!;
        // The token must be one this console issued; the console also reports which user it was
        // issued to.
        Assert.True(_psn.IsIssuedAccessToken(stored.AccessToken!, out var userId));
        Assert.Equal(userId, stored.Id);
        // PsnAccountId is eight base64 bytes read as a UInt64; for example, "AQAAAAAAAAA=" decodes
        // to 01 followed by seven zeros, which reads as 1 on a little-endian machine.
        Assert.Equal(ulong.Parse(userId), BitConverter.ToUInt64(Convert.FromBase64String(printed.GetProperty("PsnAccountId").GetString()!), 0));
        Assert.Equal(stored.DisplayName, printed.GetProperty("DisplayName").GetString());
        Assert.NotEmpty(stored.DisplayName);
    }

    [Fact]
    public async Task AccountLogin_WithAnUnknownCode_EndsWithPsnsErrorAndStoresNothing()
    {
        // The redirect carries a code the PSN never issued, so the exchange fails, the exit code
        // is 1 and PSN's own message reaches stderr.
        var (exit, _, error) = await HostRun.AccountLoginAsync(_credentials, PsnRedirectPrompt.RedirectPrefix + "?code=not-issued");

        Assert.Equal(1, exit);
        Assert.Contains("PSN: Invalid authorization code.", error);
        Assert.False(File.Exists(_credentials));
    }

    [Fact]
    public async Task AccountLogin_WaitsForANewRedirectWhenAnEarlierOneIsOnTheClipboard()
    {
        // The redirect URL of an earlier sign-in, its code spent, is on the clipboard when the window opens.
        OnStaThread(() => Clipboard.SetText(PsnRedirectPrompt.RedirectPrefix + "?code=used-before"));
        try
        {
            // Several of the window's clipboard checks pass before the new redirect URL is pasted.
            var (exit, _, error) = await HostRun.AccountLoginAsync(_credentials, answerAfter: TimeSpan.FromSeconds(2));

            // Exit 0 means the host signed in with the newly pasted code and not the spent one on
            // the clipboard.
            Assert.True(exit == 0, error);
        }
        finally
        {
            // Cleared even on failure, so the spent URL is not left on the process-wide clipboard
            // for later tests.
            OnStaThread(Clipboard.Clear);
        }
    }

    [Fact]
    public async Task RefreshIfNeeded_RenewsAnExpiredTokenAndKeepsAValidOne()
    {
        var (_, output, _) = await HostRun.AccountLoginAsync(_credentials);
        var account = CredentialStore.GetAccount(_credentials, JsonDocument.Parse(output).RootElement.GetProperty("Id").GetString()!)!;

        // The `with` expression copies the account with its expiry one minute in the past, which
        // forces a refresh.
        var refreshed = await PsnOAuth.RefreshIfNeededAsync(account with { AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });

        Assert.NotEqual(account.AccessToken, refreshed.AccessToken);
        Assert.True(_psn.IsIssuedAccessToken(refreshed.AccessToken!, out _));
        Assert.True(refreshed.AccessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(3));
        Assert.Equal(account.PsnAccountId, refreshed.PsnAccountId);
        // A still-valid account comes back as the very same instance.
        Assert.Same(refreshed, await PsnOAuth.RefreshIfNeededAsync(refreshed));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("never-issued-by-psn")]
    public async Task RefreshIfNeeded_WithoutAUsableRefreshToken_AsksToSignInAgain(string? refreshToken)
    {
        // The account has expired and carries either no refresh token or one the console never
        // issued; both cases must end by asking the user to sign in again.
        var account = new RemotePlayAccount
        {
            Id = "1", PsnAccountId = "AQAAAAAAAAA=", AccessToken = "old", RefreshToken = refreshToken,
            AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1)
        };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => PsnOAuth.RefreshIfNeededAsync(account));

        Assert.Contains("Sign in to PlayStation again", error.Message);
    }

    /// <summary>
    /// Runs the action on a new single-threaded-apartment thread and blocks until it ends, because
    /// the Windows Forms clipboard requires an STA thread.
    /// </summary>
    private static void OnStaThread(Action action)
    {
        var thread = new Thread(() => action());
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }
}
