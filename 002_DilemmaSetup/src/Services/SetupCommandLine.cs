/*
 * Turns setup arguments into a SetupCommandLine, reading --auto-update and --restart anywhere as
 * flags, and --mode and --wait-pid as options that each take the next argument.
 */
using DilemmaSetup.Models;

namespace DilemmaSetup.Services;

public sealed record SetupCommandLine(bool AutoUpdate, InstallMode Mode, int? WaitForProcessId, bool RestartAfterInstall)
{
    public static SetupCommandLine Parse(IEnumerable<string> args)
    {
        var values = args.ToArray();
        var autoUpdate = values.Any(x => x.Equals("--auto-update", StringComparison.OrdinalIgnoreCase));
        var restart = values.Any(x => x.Equals("--restart", StringComparison.OrdinalIgnoreCase));
        var mode = InstallMode.Full;
        int? waitPid = null;
        // Each option skips its value with ++i; a repeated option keeps the last accepted value.
        for (var i = 0; i < values.Length; i++)
        {
            // Any --mode value except "full" gives DilemmaOnly, so "--mode x" yields DilemmaOnly;
            // a --wait-pid value that is not a positive int is skipped and ignored.
            if (values[i].Equals("--mode", StringComparison.OrdinalIgnoreCase) && i + 1 < values.Length)
                mode = values[++i].Equals("full", StringComparison.OrdinalIgnoreCase) ? InstallMode.Full : InstallMode.DilemmaOnly;
            else if (values[i].Equals("--wait-pid", StringComparison.OrdinalIgnoreCase) && i + 1 < values.Length)
                if (int.TryParse(values[++i], out var pid) && pid > 0) waitPid = pid;
        }
        return new SetupCommandLine(autoUpdate, mode, waitPid, restart);
    }
}
