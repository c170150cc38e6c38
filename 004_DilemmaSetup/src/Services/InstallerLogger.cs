using System.IO;

namespace DilemmaSetup.Services;

/// <summary>
/// Writes each message as a timestamped line to the console and to DilemmaAimSetup.log beside the
/// setup's temporary files.
/// </summary>
public sealed class InstallerLogger
{
    private readonly object _gate = new();
    private readonly string _logPath = Path.Combine(Path.GetTempPath(), "DilemmaAimSetup", "DilemmaAimSetup.log");

    public void Write(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        lock (_gate)
        {
            Console.WriteLine(line);
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            File.AppendAllText(_logPath, line + Environment.NewLine);
        }
    }
}
