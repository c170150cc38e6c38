/*
 * Runs the register-pin command in-process against a StandInConsole that listens on a loopback
 * address used by no other test. xUnit builds a new instance for each test, so each one starts its
 * own console and stores an account with an unexpired access token in its own temporary
 * credentials file. Dispose cancels the console, waits up to five seconds for it and deletes the
 * file. The tests check three cases: a correct PIN yields a registration whose key opens a
 * session; a wrong PIN stores nothing; and a listener that never answers makes registration time
 * out.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using PlayStationStandIn;
using Polyfills;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public sealed class PinRegistrationTests : IDisposable
{
    // A loopback address of these tests' own, so the stand-in's fixed ports clash with no other test.
    private const string Host = "127.0.0.23";
    /// <summary>
    /// A fresh Guid in the name keeps each instance's file apart; Dispose deletes it.
    /// </summary>
    private readonly string _credentials = Path.Combine(Path.GetTempPath(), $"pin-registration-{Guid.NewGuid():N}.json");
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// TextWriter.Null discards everything the console logs.
    /// </summary>
    private readonly StandInConsole _console = new(IPAddress.Parse(Host), 9323, TextWriter.Null);
    private readonly Task _running;

    public PinRegistrationTests()
    {
        // Started before any test runs, so the console is already listening; the task is kept so
        // Dispose can wait for it to end.
        _running = _console.RunAsync(_stop.Token);
        // A token that is still valid, so the command needs no PSN refresh.
        CredentialStore.UpsertAccount(_credentials, new RemotePlayAccount
        {
            Id = "account-1",
            PsnAccountId = Convert.ToBase64String([1, 2, 3, 4, 5, 6, 7, 8]),
            AccessToken = "access",
            RefreshToken = "refresh",
            AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        });
    }

    [Fact]
    public async Task RegisterPin_StoresARegistrationTheConsoleThenAcceptsInSessionInit()
    {
        var (code, output, error) = await RunAsync("register-pin", "--credentials", _credentials, "--host", Host,
            "--host-id", "ps5-1", "--account-id", "account-1", "--pin", _console.LinkDevicePin);
        Assert.True(code == 0, error);
        Assert.Contains("\"ok\":true", output);

        var registration = CredentialStore.GetRegistration(_credentials, "ps5-1", "account-1");
        // The validator's out error becomes the failure message, so a bad field is named in the
        // report.
        Assert.True(RemotePlayRegistrationValidator.IsValid(registration, "ps5-1", "account-1", out var invalid), invalid);
        Assert.Contains("\"registered\":true",
            (await RunAsync("registration-status", "--credentials", _credentials, "--host-id", "ps5-1", "--account-id", "account-1")).Output);

        // The issued key opens a session whose RP-Key is the one stored; a key never issued does not.
        var init = await PlayStationSessionInit.RequestAsync(Host, registration!.RegistKey);
        // The nonce the host got back must equal the one the console holds for its pending
        // session, which shows this console accepted the stored key.
        Assert.Equal(init.Nonce, _console.PendingSession?.Nonce);
        // Case is ignored because Convert.ToHexString returns uppercase, and the stored hex may
        // use either case.
        Assert.Equal(registration.Morning, Convert.ToHexString(_console.PendingSession!.Value.Morning), ignoreCase: true);
        // Sixteen hex digits padded with sixteen zeros form a key this console never issued; its
        // HTTP 403 surfaces as InvalidOperationException.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => PlayStationSessionInit.RequestAsync(Host, "0102030405060708" + new string('0', 16)));
        Assert.Contains("HTTP 403", refused.Message);
    }

    [Fact]
    public async Task RegisterPin_WithAWrongPin_ReportsTheConsolesRefusalAndStoresNothing()
    {
        // Adds one and wraps within eight digits, so the result is always a different PIN; for
        // example, 12345678 becomes 12345679 and 99999999 becomes 00000000, because D8 keeps the
        // leading zeros.
        var wrongPin = ((int.Parse(_console.LinkDevicePin) + 1) % 100_000_000).ToString("D8");
        var (code, _, error) = await RunAsync("register-pin", "--credentials", _credentials, "--host", Host,
            "--host-id", "ps5-1", "--account-id", "account-1", "--pin", wrongPin);
        Assert.Equal(1, code);
        Assert.Contains("the Link Device PIN was not accepted", error);
        Assert.Null(CredentialStore.GetRegistration(_credentials, "ps5-1", "account-1"));
    }

    [Fact]
    public async Task RegisterAsync_TimesOutWhenTheConsoleNeverAnswers()
    {
        // A console that takes the connection and stays silent must not hold the caller forever.
        var silent = new TcpListener(IPAddress.Parse("127.0.0.24"), PlayStationRegistration.RemotePlayPort);
        // The started listener lets connections complete in its backlog but never reads or writes
        // on them, so the host waits for an answer that never comes.
        silent.Start();
        try
        {
            var account = CredentialStore.GetAccount(_credentials, "account-1")!;
            var registering = PlayStationRegistration.RegisterAsync("127.0.0.24", "ps5-1", "", account, "12345678");
            // Bounded here too, so a 5 second budget that never fires fails the test instead of hanging it.
            Assert.Same(registering, await Task.WhenAny(registering, Task.Delay(TimeSpan.FromSeconds(15))));
            // By this point the task has already faulted, so awaiting it rethrows its
            // TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => registering);
        }
        finally
        {
            // Stopping in finally frees the address and port even when an assertion fails.
            silent.Stop();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Wait rethrows the console's cancellation inside an AggregateException, which is expected
        // and swallowed; the five-second cap keeps a console that never stops from stalling
        // disposal.
        try { _running.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        File.Delete(_credentials);
    }

    /// <summary>
    /// Keeps stdout and stderr apart so tests can match the JSON result and the error text
    /// separately. Console.SetOut is process-wide, so the old writers are restored in finally.
    /// </summary>
    private static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOutput, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = await Program.Main(args);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }
}
