using System.IO;
using System.Net;
using System.Net.Http;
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
    private readonly string? _savedBase = Environment.GetEnvironmentVariable(PsnOAuth.BaseUrlVariable);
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
        if (File.Exists(_credentials)) Directory.Delete(Path.GetDirectoryName(_credentials)!, true);
    }

    [Fact]
    public async Task AccountLogin_PrintsAndStoresTheAccountPsnSignedIn()
    {
        var (exit, output, _) = await RunAccountLoginAsync(await RedirectWithCodeAsync());

        Assert.Equal(0, exit);
        var printed = JsonDocument.Parse(output).RootElement;
        var stored = CredentialStore.GetAccount(_credentials, printed.GetProperty("Id").GetString()!)!;
        Assert.True(_psn.IsIssuedAccessToken(stored.AccessToken!, out var userId));
        Assert.Equal(userId, stored.Id);
        Assert.Equal(ulong.Parse(userId), BitConverter.ToUInt64(Convert.FromBase64String(printed.GetProperty("PsnAccountId").GetString()!), 0));
        Assert.Equal(stored.DisplayName, printed.GetProperty("DisplayName").GetString());
        Assert.NotEmpty(stored.DisplayName);
    }

    [Fact]
    public async Task AccountLogin_WithAnUnknownCode_EndsWithPsnsErrorAndStoresNothing()
    {
        var (exit, _, error) = await RunAccountLoginAsync(PsnRedirectPrompt.RedirectPrefix + "?code=not-issued");

        Assert.Equal(1, exit);
        Assert.Contains("PSN: Invalid authorization code.", error);
        Assert.False(File.Exists(_credentials));
    }

    [Fact]
    public async Task RefreshIfNeeded_RenewsAnExpiredTokenAndKeepsAValidOne()
    {
        var login = PsnOAuth.LoginAsync();
        await AnswerSignInWindowAsync(await RedirectWithCodeAsync());
        var account = await login.WaitAsync(TimeSpan.FromSeconds(20));

        var refreshed = await PsnOAuth.RefreshIfNeededAsync(account with { AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });

        Assert.NotEqual(account.AccessToken, refreshed.AccessToken);
        Assert.True(_psn.IsIssuedAccessToken(refreshed.AccessToken!, out _));
        Assert.True(refreshed.AccessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(3));
        Assert.Equal(account.PsnAccountId, refreshed.PsnAccountId);
        Assert.Same(refreshed, await PsnOAuth.RefreshIfNeededAsync(refreshed));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("never-issued-by-psn")]
    public async Task RefreshIfNeeded_WithoutAUsableRefreshToken_AsksToSignInAgain(string? refreshToken)
    {
        var account = new RemotePlayAccount
        {
            Id = "1", PsnAccountId = "AQAAAAAAAAA=", AccessToken = "old", RefreshToken = refreshToken,
            AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1)
        };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => PsnOAuth.RefreshIfNeededAsync(account));

        Assert.Contains("Sign in to PlayStation again", error.Message);
    }

    private async Task<(int Exit, string Output, string Error)> RunAccountLoginAsync(string redirectUrl)
    {
        var (savedOut, savedError) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var main = Program.Main(new[] { "account-login", "--credentials", _credentials });
            await AnswerSignInWindowAsync(redirectUrl);
            return (await main.WaitAsync(TimeSpan.FromSeconds(20)), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedError);
        }
    }

    private static async Task<string> RedirectWithCodeAsync()
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var answer = await http.GetAsync(PsnBase + new Uri(PsnOAuth.AuthorizeAddress).AbsolutePath +
            "?response_type=code&client_id=" + PsnOAuth.ClientId + "&redirect_uri=" + Uri.EscapeDataString(PsnRedirectPrompt.RedirectPrefix));
        return answer.Headers.Location!.ToString();
    }

    // Pastes the URL into the sign-in window's box and clicks its button, on the window's own thread.
    private static async Task AnswerSignInWindowAsync(string redirectUrl)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (form is { IsHandleCreated: true, Visible: true })
            {
                form.Invoke(new Action(() =>
                {
                    Descendants(form).OfType<TextBox>().Single().Text = redirectUrl;
                    Descendants(form).OfType<Button>().Single(b => b.Text == "Complete Sign In").PerformClick();
                }));
                return;
            }

            Assert.True(DateTime.UtcNow < deadline, "The sign-in window did not open.");
            await Task.Delay(50);
        }
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
}
