/*
 * Finds running Dilemma PC processes, by name or by an executable under the install root, and
 * stops them. CloseOwnedProcessesAsync takes the list FindDilemmaProcesses returns, asking each
 * process to close its window before killing it.
 */
using System.Diagnostics;
using System.IO;
namespace DilemmaSetup.Services;

public sealed class ProcessService
{
    /// <summary>
    /// Normalized to end in exactly one separator, so the prefix test matches
    /// C:\DilemmaAimPC\app.exe but not C:\DilemmaAimPCOld\app.exe.
    /// </summary>
    private static readonly string Root = Path.GetFullPath("C:\\DilemmaAimPC").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

    public IReadOnlyList<OwnedProcess> FindDilemmaProcesses()
    {
        var list = new List<OwnedProcess>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == Environment.ProcessId) continue;
                string? path = null;
                // MainModule can throw for processes this one cannot inspect; the path then stays
                // null and only the name test applies.
                try { path = process.MainModule?.FileName; } catch { }
                var name = process.ProcessName;
                var isDilemma = name.Equals("DilemmaAimPC", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(path) && Path.GetFullPath(path).StartsWith(Root, StringComparison.OrdinalIgnoreCase));
                if (isDilemma) list.Add(new OwnedProcess(process.Id, name, path));
            }
            catch { }
            finally { process.Dispose(); }
        }

        return list;
    }

    public async Task WaitForProcessExitAsync(int processId, InstallerLogger logger, CancellationToken token)
    {
        // ArgumentException means no process has that id any more, which counts as already exited.
        try { using var process = Process.GetProcessById(processId); await process.WaitForExitAsync(token); }
        catch (ArgumentException) { }
    }

    public async Task CloseOwnedProcessesAsync(IReadOnlyList<OwnedProcess> processes, InstallerLogger logger, CancellationToken token)
    {
        foreach (var item in processes)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var process = Process.GetProcessById(item.Id);
                if (process.CloseMainWindow())
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The graceful close gets at most 3 seconds; that timeout is swallowed, but
                    // cancellation of the caller's token still propagates.
                    wait.CancelAfter(TimeSpan.FromSeconds(3));
                    try { await process.WaitForExitAsync(wait.Token); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                }
                if (!process.HasExited)
                {
                    // Kills the whole tree when there was no main window or the process ignored
                    // the close request.
                    process.Kill(true);
                    await process.WaitForExitAsync(token);
                }
                logger.Write($"Stopped PC process {item.Name} PID={item.Id}");
            }
            catch (ArgumentException) { }
        }
    }
}
