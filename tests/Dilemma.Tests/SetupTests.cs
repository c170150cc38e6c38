/*
 * Tests the DilemmaSetup program end to end and its command-line parser. RepositoryRoot and
 * StartDotnet are shared helpers. StartDotnet runs a built assembly from the test output folder
 * through the dotnet host with stdin and stdout redirected, and other test classes use it too. The
 * end-to-end test runs setup with a fake DilemmaAimPC process, a service-state file and the stubs
 * folder first on PATH. It then checks the output, the process states, the state file and the
 * setup log.
 */
using System.Diagnostics;
using DilemmaSetup.Models;
using DilemmaSetup.Services;
using Xunit;

namespace Dilemma.Tests;

public class SetupTests
{
    internal static string RepositoryRoot()
    {
        // Climbs parent folders until one holds Program.sln. If none does, Parent becomes null at
        // the filesystem root and the loop throws NullReferenceException.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Program.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }

    internal static Process StartDotnet(string assembly, string arguments, Action<ProcessStartInfo>? configure = null)
    {
        // The assembly path is quoted, so a base directory containing spaces stays one argument.
        var startInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, assembly)}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        // configure runs after the defaults are set, so it can still change the environment before
        // the process starts.
        configure?.Invoke(startInfo);
        return Process.Start(startInfo)!;
    }

    [Fact]
    public async Task Setup_WaitsForItsCallerClosesDilemmaAimPcAndSkipsTheInstallOfARunningBus()
    {
        var temp = Directory.CreateTempSubdirectory("dilemma-setup-");
        var fakeApp = Path.Combine(temp.FullName, "DilemmaAimPC");
        // A copy of sleep named DilemmaAimPC runs for 60 seconds, so it exits during the test only
        // if setup stops it.
        File.Copy("/bin/sleep", fakeApp);
        File.SetUnixFileMode(fakeApp, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var stateFile = Path.Combine(temp.FullName, "sc-state");
        // The state file starts as stopped, and the checks at the end expect it to read running.
        File.WriteAllText(stateFile, "stopped\n");
        using var app = Process.Start(fakeApp, "60");
        // The caller outlives the setup's own start, so only a setup that waited finishes after it.
        using var caller = Process.Start("sleep", "5");

        using var setup = StartDotnet("DilemmaSetup.dll", $"--mode full --wait-pid {caller.Id}", startInfo =>
        {
            // Putting stubs first on PATH makes setup find those tools before any system ones of
            // the same name.
            startInfo.Environment["PATH"] = Path.Combine(RepositoryRoot(), "stubs") + ":" + startInfo.Environment["PATH"];
            startInfo.Environment["DILEMMA_SC_STATE_FILE"] = stateFile;
            // TMPDIR points at the temp folder, which is where the test later finds
            // DilemmaAimSetup/DilemmaAimSetup.log.
            startInfo.Environment["TMPDIR"] = temp.FullName;
        });
        var output = await setup.StandardOutput.ReadToEndAsync();
        await setup.WaitForExitAsync();

        Assert.Equal(0, setup.ExitCode);
        Assert.True(caller.HasExited);
        Assert.True(app.HasExited);
        Assert.Contains($"Stopped PC process DilemmaAimPC PID={app.Id}", output);
        Assert.Contains("ViGEmBus driver health verified. Installation skipped.", output);
        Assert.Equal("running", File.ReadAllText(stateFile).Trim());
        Assert.Contains("Setup finished.", File.ReadAllText(Path.Combine(temp.FullName, "DilemmaAimSetup", "DilemmaAimSetup.log")));
    }

    [Fact]
    public void SetupCommandLine_ReadsModesFlagsAndOnlyPositiveProcessIds()
    {
        // Flags and mode values are matched regardless of case, so --AUTO-UPDATE and FULL parse to
        // true and InstallMode.Full.
        var full = SetupCommandLine.Parse(["--AUTO-UPDATE", "--mode", "FULL", "--wait-pid", "42", "--restart"]);
        Assert.Equal(new SetupCommandLine(true, InstallMode.Full, 42, true), full);

        // A wait-pid of 0 is not kept, the trailing --wait-pid with no value is ignored, and the
        // absent flags parse as false.
        var other = SetupCommandLine.Parse(["--mode", "dilemma", "--wait-pid", "0", "--wait-pid"]);
        Assert.Equal(new SetupCommandLine(false, InstallMode.DilemmaOnly, null, false), other);
    }
}
