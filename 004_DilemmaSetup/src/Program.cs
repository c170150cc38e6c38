/*
 * Runs setup in order: optionally waits for a given process to exit, closes the processes
 * ProcessService finds, and installs the ViGEm bus only in full mode.
 */
using DilemmaSetup.Models;
using DilemmaSetup.Services;

var logger = new InstallerLogger();
try
{
    var commandLine = SetupCommandLine.Parse(args);
    var processes = new ProcessService();
    if (commandLine.WaitForProcessId is int waitPid)
    {
        logger.Write($"Waiting for process {waitPid} to exit.");
        await processes.WaitForProcessExitAsync(waitPid, logger, CancellationToken.None);
    }

    await processes.CloseOwnedProcessesAsync(processes.FindDilemmaProcesses(), logger, CancellationToken.None);
    if (commandLine.Mode == InstallMode.Full)
        await new ViGEmBusService().EnsureInstalledAsync(logger, CancellationToken.None);
    logger.Write("Setup finished.");
    return 0;
}
catch (Exception ex)
{
    // Any failure, even in parsing the command line, is logged and ends the run with exit code 1.
    logger.Write("Setup failed: " + ex.Message);
    return 1;
}
