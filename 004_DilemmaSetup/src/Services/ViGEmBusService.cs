/*
 * Makes sure the ViGEmBus driver service is registered and running, and installs or repairs it
 * when it is not. EnsureInstalledAsync is the only public entry point. It queries the service
 * through sc.exe. If the service is missing or not running, it downloads the pinned installer into
 * a per-run temporary folder, checks its SHA-256, runs it silently and polls until sc.exe reports
 * RUNNING. If polling still fails, it uninstalls and reinstalls once with the same file before
 * throwing. Exit code 3010 counts as success, but a still-unhealthy bus then becomes a
 * restart-required error.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DilemmaSetup.Services;

/// <summary>
/// Handles DilemmaAim's pinned virtual Xbox controller (ViGEmBus) dependency.
/// The official installer is downloaded to temporary storage, verified against a pinned
/// SHA-256, and executed silently.
/// </summary>
public sealed class ViGEmBusService
{
    private const string ServiceName = "ViGEmBus";

    // ViGEmBus v1.22.0 official release asset.
    private const string InstallerUrl =
        "https://github.com/nefarius/ViGEmBus/releases/download/v1.22.0/ViGEmBus_1.22.0_x64_x86_arm64.exe";

    /// <summary>
    /// Compared case-insensitively against the hex digest of the downloaded file; any mismatch
    /// stops the installer from being run.
    /// </summary>
    private const string ExpectedSha256 =
        "89220A7865076B342892F98865F3499FB7C4CFD673159E89D352C360FD014C6A";

    /// <summary>
    /// Each entry goes through ArgumentList, so every flag reaches the installer as its own
    /// argument without shell quoting.
    /// </summary>
    private static readonly string[] InstallArguments =
    [
        "/exenoui",
        "/qn",
        "/norestart"
    ];

    /// <summary>
    /// Used only for the single clean-reinstall pass, after the first install run still leaves the
    /// service not running.
    /// </summary>
    private static readonly string[] UninstallArguments =
    [
        "/exenoui",
        "/x",
        "//",
        "/qn",
        "/norestart"
    ];

    /// <summary>
    /// Returns normally only after the service reports RUNNING. It throws on cancellation, on a
    /// download or hash failure, on an exit code other than 0 or 3010, on a required restart, or
    /// when the service is still unhealthy after the reinstall.
    /// </summary>
    public async Task EnsureInstalledAsync(InstallerLogger logger, CancellationToken cancellationToken)
    {
        // The result also picks the log wording used at the installer step.
        var serviceExists = await ServiceExistsAsync(cancellationToken);

        if (serviceExists)
        {
            logger.Write("ViGEmBus service is registered. Verifying actual client connectivity.");

            // Tolerates a fresh-boot race where ViGEmBus is still starting: the driver can be
            // registered before its service is actually RUNNING.
            await TryStartServiceAsync(logger, cancellationToken, logFailure: true);

            // Healthy here means the exit code of sc query is 0 and its output contains RUNNING.
            var health = await ProbeClientAsync(cancellationToken);

            if (health.Healthy)
            {
                logger.Write("ViGEmBus driver health verified. Installation skipped.");
                return;
            }

            logger.Write($"ViGEmBus service exists, but the driver service is not healthy. Probe result: {health.Diagnostic}");
            logger.Write("Attempting automatic ViGEmBus 1.22.0 repair/upgrade.");
        }
        else
        {
            logger.Write("ViGEmBus service not found. Installing official ViGEmBus 1.22.0.");
        }

        // Checked before the temporary folder exists, so a run cancelled here leaves nothing to
        // clean up.
        cancellationToken.ThrowIfCancellationRequested();

        // A fresh GUID in N format (32 hex digits, no hyphens) gives each run its own folder, so
        // the finally block deletes only this run's files.
        var tempRoot = Path.Combine(Path.GetTempPath(), "DilemmaAimSetup", ServiceName, Guid.NewGuid().ToString("N"));
        var installerPath = Path.Combine(tempRoot, "ViGEmBus_1.22.0_x64_x86_arm64.exe");
        // Created before the try, so the finally block runs only once the folder exists.
        Directory.CreateDirectory(tempRoot);

        try
        {
            // Order matters: the file is hashed only after it is fully downloaded and flushed, and
            // it runs only after the hash matches.
            await DownloadInstallerAsync(installerPath, logger, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            VerifyInstallerHash(installerPath, logger);
            cancellationToken.ThrowIfCancellationRequested();

            logger.Write(serviceExists
                ? "Starting verified ViGEmBus installer silently to repair/upgrade the existing installation."
                : "Starting verified ViGEmBus installer silently with restart disabled.");

            // Once the installer starts, it runs to completion regardless of the token; any exit
            // code other than 0 or 3010 throws on the next line.
            var installExitCode = await RunInstallerAsync(installerPath, InstallArguments, "install/repair", logger);
            EnsureSuccessfulExitCode(installExitCode, "installation/repair");

            // A healthy result here ends the method without taking the reinstall path.
            if (await WaitForHealthyBusAsync(logger, cancellationToken))
            {
                logger.Write("ViGEmBus verified and usable after installation/repair.");
                return;
            }

            // Reached only when polling failed. A 3010 exit turns the remaining unhealthiness into
            // a restart-required error instead of triggering the reinstall.
            if (installExitCode == 3010)
            {
                throw new InvalidOperationException(
                    "ViGEmBus installation/repair completed successfully, but Windows reported that a restart is required before the " +
                    "bus can be used. Restart Windows, then run DilemmaAim Setup again.");
            }

            logger.Write("ViGEmBus is still not usable after the normal setup pass. Performing one clean ViGEmBus reinstall automatically.");
            // Uninstall and reinstall reuse the file that was already verified, so there is no
            // second download or hash check.
            var uninstallExitCode = await RunInstallerAsync(installerPath, UninstallArguments, "uninstall", logger);
            EnsureSuccessfulExitCode(uninstallExitCode, "uninstall");

            if (uninstallExitCode == 3010)
            {
                throw new InvalidOperationException(
                    "ViGEmBus was removed successfully, but Windows requires a restart before it can be installed cleanly again. " +
                    "Restart Windows, then run DilemmaAim Setup again.");
            }

            // Checked between uninstall and reinstall, so a cancel does not start another
            // installer process.
            cancellationToken.ThrowIfCancellationRequested();

            var reinstallExitCode = await RunInstallerAsync(installerPath, InstallArguments, "reinstall", logger);
            EnsureSuccessfulExitCode(reinstallExitCode, "reinstall");

            if (await WaitForHealthyBusAsync(logger, cancellationToken))
            {
                logger.Write("ViGEmBus clean reinstall completed and driver health is verified.");
                return;
            }

            if (reinstallExitCode == 3010)
            {
                throw new InvalidOperationException(
                    "ViGEmBus was reinstalled successfully, but Windows requires a restart before the virtual controller bus can be used. " +
                    "Restart Windows, then run DilemmaAim Setup again.");
            }

            // One more probe supplies the diagnostic text for the final error message.
            var finalProbe = await ProbeClientAsync(cancellationToken);
            throw new InvalidOperationException(
                "ViGEmBus was automatically reinstalled, but vgamepad still cannot connect to the virtual controller bus. " +
                $"Final probe: {finalProbe.Diagnostic}");
        }
        finally
        {
            // Cleanup errors are only logged, so they never replace an exception thrown in the try
            // block.
            TryDeleteTemporaryDirectory(tempRoot, logger);
        }
    }

    /// <summary>
    /// Returns true at the first RUNNING result. Otherwise it makes 20 attempts with 500 ms between
    /// them (19 delays, about 9.5 s plus sc.exe time), logs the last diagnostic and returns false.
    /// </summary>
    private static async Task<bool> WaitForHealthyBusAsync(InstallerLogger logger, CancellationToken cancellationToken)
    {
        var lastDiagnostic = "not checked";

        for (var attempt = 1; attempt <= 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (await ServiceExistsAsync(cancellationToken))
            {
                // Start failures are logged only on the first attempt, so retries do not repeat
                // the same message.
                await TryStartServiceAsync(logger, cancellationToken, logFailure: attempt == 1);
                var result = await ProbeClientAsync(cancellationToken);
                lastDiagnostic = result.Diagnostic;

                if (result.Healthy)
                {
                    return true;
                }
            }
            else
            {
                // Overwrites any earlier probe text, so the logged diagnostic always reflects the
                // latest attempt.
                lastDiagnostic = "ViGEmBus service is not registered.";
            }

            // No delay follows the final attempt.
            if (attempt < 20)
            {
                // The delay observes the token, so a cancel while waiting throws instead of
                // finishing the loop.
                await Task.Delay(500, cancellationToken);
            }
        }

        logger.Write($"ViGEmBus health verification did not succeed after setup. Last probe: {lastDiagnostic}");
        return false;
    }

    /// <summary>
    /// Runs sc query. A non-zero exit returns the stderr text, or stdout when stderr is blank, as
    /// an unhealthy diagnostic.
    /// </summary>
    private static async Task<ProbeResult> ProbeClientAsync(CancellationToken cancellationToken)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "sc.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("query");
        startInfo.ArgumentList.Add(ServiceName);

        using var process = System.Diagnostics.Process.Start(startInfo);
        // Process.Start can return null; here that is reported as unhealthy rather than thrown.
        if (process is null)
        {
            return new ProbeResult(false, "Could not query the ViGEmBus service.");
        }

        // Both streams are read concurrently before waiting for exit, so a full pipe buffer cannot
        // stall the child process.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        await process.WaitForExitAsync(cancellationToken);

        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        if (process.ExitCode != 0)
        {
            return new ProbeResult(false, string.IsNullOrWhiteSpace(stderr) ? CollapseOutput(stdout) : CollapseOutput(stderr));
        }

        // Case-insensitive substring match on the whole output, so states such as STOPPED or
        // START_PENDING count as not running.
        var running = stdout.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
        return new ProbeResult(running, running ? "ViGEmBus driver service is running." : "ViGEmBus is registered but not running yet.");
    }


    /// <summary>
    /// Best effort only: a non-zero sc start result, such as for a service that is already running,
    /// is at most logged and never thrown.
    /// </summary>
    private static async Task TryStartServiceAsync(
        InstallerLogger logger,
        CancellationToken cancellationToken,
        bool logFailure = true)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "sc.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("start");
        startInfo.ArgumentList.Add(ServiceName);

        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process is null)
        {
            // Nothing to start or log when no process was created; the next probe reports the
            // actual state.
            return;
        }

        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        await process.WaitForExitAsync(cancellationToken);

        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        if (process.ExitCode != 0 && logFailure)
        {
            var details = !string.IsNullOrWhiteSpace(stderr) ? CollapseOutput(stderr) : CollapseOutput(stdout);
            // Skips the log line when both streams are blank.
            if (!string.IsNullOrWhiteSpace(details))
            {
                logger.Write($"ViGEmBus start attempt returned a non-zero result: {details}");
            }
        }
    }

    /// <summary>
    /// Streams the response to disk in 128 KB chunks instead of buffering it in memory. A
    /// non-success HTTP status throws before any file is created.
    /// </summary>
    private static async Task DownloadInstallerAsync(
        string destinationPath,
        InstallerLogger logger,
        CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromMinutes(5);
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("DilemmaAimSetup/1.15");

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is consumed as a
        // stream below.
        using var response = await httpClient.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites any existing file at the path; the final argument enables
        // asynchronous I/O.
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);

        await input.CopyToAsync(output, 128 * 1024, cancellationToken);
        // Flushed before the file length is read for the log and before VerifyInstallerHash opens
        // the file.
        await output.FlushAsync(cancellationToken);

        logger.Write($"ViGEmBus installer downloaded to temporary storage ({new FileInfo(destinationPath).Length:N0} bytes).");
    }

    /// <summary>
    /// Hashes the whole file and throws InvalidDataException on a mismatch, so the caller never
    /// reaches the installer step.
    /// </summary>
    private static void VerifyInstallerHash(string installerPath, InstallerLogger logger)
    {
        using var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha256 = SHA256.Create();

        // Convert.ToHexString yields uppercase hex; the comparison below ignores case anyway.
        var hash = Convert.ToHexString(sha256.ComputeHash(stream));
        logger.Write($"ViGEmBus installer SHA-256: {hash}");

        if (!hash.Equals(ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "ViGEmBus installer integrity check failed. " +
                $"Expected SHA-256 {ExpectedSha256}, but received {hash}. " +
                "The downloaded installer will not be executed.");
        }

        logger.Write("ViGEmBus installer SHA-256 verified.");
    }

    /// <summary>
    /// Returns the raw exit code and leaves the caller to decide what counts as success. The wait
    /// takes no cancellation token, so a cancel during a driver install is seen only after the
    /// installer exits.
    /// </summary>
    private static async Task<int> RunInstallerAsync(
        string installerPath,
        IEnumerable<string> arguments,
        string actionName,
        InstallerLogger logger)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(installerPath)!
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new System.Diagnostics.Process
        {
            StartInfo = startInfo
        };

        // False means no new process was started; that is raised as an exception carrying the
        // action name.
        if (!process.Start())
        {
            throw new InvalidOperationException($"The ViGEmBus {actionName} process could not be started.");
        }

        logger.Write(
            $"ViGEmBus {actionName} started as PID {process.Id}. " +
            "This driver-install phase will be allowed to finish safely.");

        await process.WaitForExitAsync();
        logger.Write($"ViGEmBus {actionName} exit code: {process.ExitCode}");
        return process.ExitCode;
    }

    /// <summary>
    /// Exit codes 0 and 3010 pass. Any other code, for example 1603, throws with the action name
    /// and the code in the message.
    /// </summary>
    private static void EnsureSuccessfulExitCode(int exitCode, string actionName)
    {
        // 3010 ERROR_SUCCESS_REBOOT_REQUIRED — treat as success, but health still must pass.
        if (exitCode == 0 || exitCode == 3010)
        {
            return;
        }

        throw new InvalidOperationException($"ViGEmBus {actionName} failed. Installer exit code: {exitCode}.");
    }

    /// <summary>
    /// Healthy drives control flow; Diagnostic is only text for logs and error messages.
    /// </summary>
    private sealed record ProbeResult(bool Healthy, string Diagnostic);

    /// <summary>
    /// Registered means sc query exits with 0. The output is drained but not inspected.
    /// </summary>
    private static async Task<bool> ServiceExistsAsync(CancellationToken cancellationToken)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "sc.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("query");
        startInfo.ArgumentList.Add(ServiceName);

        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process is null)
        {
            // A null process counts as not registered.
            return false;
        }

        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        await process.WaitForExitAsync(cancellationToken);
        await stdoutTask;
        await stderrTask;

        return process.ExitCode == 0;
    }

    /// <summary>
    /// Turns multi-line tool output into one log line. CRLF is replaced first so it becomes one
    /// separator, not two: "a\r\nb" becomes "a | b". Results longer than 1200 characters are cut
    /// and get "...", so 1500 characters become 1203.
    /// </summary>
    private static string CollapseOutput(string value)
    {
        var result = value
            .Replace("\r\n", " | ")
            .Replace("\n", " | ")
            .Replace("\r", " | ")
            .Trim();

        return result.Length <= 1200 ? result : $"{result[..1200]}...";
    }

    private static void TryDeleteTemporaryDirectory(string path, InstallerLogger logger)
    {
        // A folder that is already gone is not treated as an error.
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            logger.Write($"WARNING: Could not remove temporary ViGEmBus installer files: {ex.Message}");
        }
    }
}
