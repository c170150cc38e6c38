using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PlayStationStandIn;
using Polyfills;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

// register-auto against the stand-in (console and PSN) on its own loopback address, with an
// account signed in through the stand-in's PSN.
public sealed class AutomaticRegistrationTests : IDisposable
{
    private const string Host = "127.0.0.35";
    private const string Psn = "http://127.0.0.35:9335";
    private readonly CancellationTokenSource _stop = new();
    private readonly StandInConsole _console = new(IPAddress.Parse(Host), 9335, TextWriter.Null) { HostId = "ps5-auto" };
    private readonly Task _running;
    /// <summary>
    /// Saved so that Dispose can put back whatever the variable held, including null, which unsets
    /// it.
    /// </summary>
    private readonly string? _savedBase = Environment.GetEnvironmentVariable(PsnOAuth.BaseUrlVariable);
    private readonly string _credentials = HostRun.TempFile("credentials.json");

    public AutomaticRegistrationTests()
    {
        _running = _console.RunAsync(_stop.Token);
        Environment.SetEnvironmentVariable(PsnOAuth.BaseUrlVariable, Psn);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(PsnOAuth.BaseUrlVariable, _savedBase);
        _stop.Cancel();
        // Waits at most 5 s. A cancelled or faulted run surfaces as AggregateException and is
        // ignored.
        try { _running.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    [Fact]
    public async Task RegisterAuto_ForTheConsolePsnKnows_PairsWithoutAPin()
    {
        var account = await SignInAsync();

        // A wrong --pin keeps a failing automatic path from waiting on the PIN dialog.
        var (code, output) = await HostRun.RunAsync("register-auto", "--credentials", _credentials, "--host", Host,
            "--host-id", "ps5-auto", "--account-id", account.Id, "--pin", "not-a-pin");

        // The output is the assert message, so a non-zero exit shows why it failed.
        Assert.True(code == 0, output);
        Assert.Contains("\"method\":\"automatic\"", output);
        var registration = CredentialStore.GetRegistration(_credentials, "ps5-auto", account.Id);
        // The console's dictionary is keyed by the first 16 hex characters of the stored
        // registration key, compared case-insensitively.
        Assert.True(_console.IssuedRegistrations.ContainsKey(registration!.RegistKey.Substring(0, 16)));
    }

    [Fact]
    public async Task RegisterAuto_ForAConsolePsnDoesNotKnow_FallsBackToThePinTypedInTheDialog()
    {
        var account = await SignInAsync();

        // Started without awaiting, because it blocks on the PIN dialog that the next line
        // answers.
        var run = HostRun.RunAsync("register-auto", "--credentials", _credentials, "--host", Host,
            "--host-id", "ps5-other", "--account-id", account.Id);
        // Types the console's link-device PIN into the dialog and presses Register.
        await HostRun.AnswerDialogAsync(_console.LinkDevicePin, "Register");
        var (code, output) = await run.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.True(code == 0, output);
        var printed = JsonDocument.Parse(output).RootElement;
        Assert.Equal("pin", printed.GetProperty("method").GetString());
        // The automatic attempt's error is still printed even though the PIN path succeeded.
        Assert.Contains("not signed in to a PS5 with host id \"ps5-other\"", printed.GetProperty("automaticFailure").GetString());
        Assert.NotNull(CredentialStore.GetRegistration(_credentials, "ps5-other", account.Id));
    }

    [Fact]
    public async Task Facade_ForAConsolePsnDoesNotKnow_RegistersWithThePinTypedInTheDialog()
    {
        var account = await SignInAsync();
        using var facade = new RemotePlayFacade(_credentials);

        var registering = facade.RegisterAutomaticallyAsync(Host, "ps5-other", "", account.Id);
        await HostRun.AnswerDialogAsync(_console.LinkDevicePin, "Register");
        var summary = await registering.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("pin", summary.RegistrationMethod);
        Assert.True(facade.IsRegistered("ps5-other", account.Id));
    }

    [Fact]
    public async Task RegisterAsync_WhenPsnDoesNotAnswerBeforeTheDeadline_FailsAsTimedOut()
    {
        // A PSN that takes the connection and never answers.
        var silent = new TcpListener(IPAddress.Parse("127.0.0.36"), 9336);
        // Once started, the listener takes connections into its backlog without the test calling
        // Accept, so the HTTP request connects and never gets an answer.
        silent.Start();
        try
        {
            // Overrides the URL set in the constructor. Dispose restores the saved value
            // afterwards.
            Environment.SetEnvironmentVariable(PsnOAuth.BaseUrlVariable, "http://127.0.0.36:9336");
            // The 500 ms token is the deadline that registration must honour and report as a
            // timeout.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

            var error = await Assert.ThrowsAsync<AutomaticRegistrationFailedException>(() =>
                PlayStationAutomaticRegistration.RegisterAsync(Host, "ps5-auto", "", Account("1", "token"), deadline.Token));

            Assert.Contains("timed out", error.Message);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task RegisterAsync_WithATokenPsnNeverIssued_FailsWithPsnsRefusal()
    {
        var error = await Assert.ThrowsAsync<AutomaticRegistrationFailedException>(() =>
            PlayStationAutomaticRegistration.RegisterAsync(Host, "ps5-auto", "", Account("1", "not-issued")));

        // The PSN's own refusal text appears after a PSN: prefix.
        Assert.Contains("PSN: The access token is unknown or expired.", error.Message);
    }

    /// <summary>
    /// PsnAccountId is the id as an 8-byte ulong in machine byte order, then base64-encoded.
    /// </summary>
    private static RemotePlayAccount Account(string id, string? token) => new()
    {
        Id = id, AccessToken = token, AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(4),
        PsnAccountId = Convert.ToBase64String(BitConverter.GetBytes(ulong.Parse(id)))
    };

    // Signs the stand-in's account in through account-login, which stores it.
    private async Task<RemotePlayAccount> SignInAsync()
    {
        var (code, output, error) = await HostRun.AccountLoginAsync(_credentials);
        Assert.True(code == 0, error);
        // Looks up the printed account's Id, so the test uses the record as the store kept it.
        return CredentialStore.GetAccount(_credentials, JsonDocument.Parse(output).RootElement.GetProperty("Id").GetString()!)!;
    }
}
