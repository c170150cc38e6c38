using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Polyfills;
using System.Windows.Forms;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

/// <summary>
/// Runs a host command in-process as `DilemmaRemotePlayHost.exe COMMAND ...` would, capturing what it
/// prints on stdout and stderr.
/// </summary>
internal static class HostRun
{
    public static async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            var exitCode = await Program.Main(args);
            return (exitCode, output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    public static string TempFile(string name) =>
        Path.Combine(Path.GetTempPath(), "dilemma-tests-" + Guid.NewGuid().ToString("N"), name);

    /// <summary>
    /// Runs account-login and pastes the given redirect URL into its sign-in window; by default, as a user
    /// with no browser would, the one the stand-in's PSN answers to the address the host printed. The
    /// window is answered once it has stayed open for answerAfter.
    /// </summary>
    public static async Task<(int ExitCode, string Output, string Error)> AccountLoginAsync(string credentials, string? redirectUrl = null,
        TimeSpan answerAfter = default)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var main = Program.Main(new[] { "account-login", "--credentials", credentials });
            // The host prints where to sign in before the window opens.
            var form = await OpenDialogAsync();
            await Task.Delay(answerAfter);
            Answer(form, redirectUrl ?? await RedirectFromPrintedAddressAsync(error.ToString()), "Complete Sign In");
            return (await main.WaitAsync(TimeSpan.FromSeconds(20)), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    private static async Task<string> RedirectFromPrintedAddressAsync(string printed)
    {
        var address = Regex.Match(printed, @"Sign in at: (\S+)");
        Assert.True(address.Success, printed);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var answer = await http.GetAsync(address.Groups[1].Value);
        return answer.Headers.Location!.ToString();
    }

    /// <summary>Types the text into the open dialog's box and presses its button, on the dialog's own thread.</summary>
    public static async Task AnswerDialogAsync(string text, string button) => Answer(await OpenDialogAsync(), text, button);

    private static async Task<Form> OpenDialogAsync()
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(50))
        {
            var form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (form is { IsHandleCreated: true, Visible: true })
                return form;

            Assert.True(DateTime.UtcNow < deadline, "The dialog did not open.");
        }
    }

    private static void Answer(Form form, string text, string button) =>
        form.Invoke(new Action(() =>
        {
            Descendants(form).OfType<TextBox>().Single().Text = text;
            Descendants(form).OfType<Button>().Single(b => b.Text == button).PerformClick();
        }));

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>
    /// Stores an account (with a token that needs no refresh) and a registration for host "H" and
    /// account "42" as register-pin would, issued by the given stand-in console; returns the
    /// credentials path. Session-init sends the key up to its first zero byte, so it has none.
    /// </summary>
    public static string RegisterWith(PlayStationStandIn.StandInConsole console)
    {
        var registKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16).Select(b => (byte)(b | 1)).ToArray()).ToLowerInvariant();
        var morning = RandomNumberGenerator.GetBytes(16);
        console.IssuedRegistrations[registKey] = morning;
        var credentials = TempFile("c.json");
        CredentialStore.UpsertAccount(credentials, new RemotePlayAccount
        {
            Id = "42", PsnAccountId = "KgAAAAAAAAA=", AccessToken = "token", AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1)
        });
        CredentialStore.UpsertRegistration(credentials, new RemotePlayRegistration
        {
            HostId = "H", AccountId = "42", RegistKey = registKey, Morning = Convert.ToHexString(morning),
            Ps5Mac = "00:11:22:33:44:55", RpKeyType = "1"
        });
        return credentials;
    }
}
