using System.IO;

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
}
