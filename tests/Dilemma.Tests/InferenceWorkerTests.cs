/*
 * Runs InferenceWorker.dll as a child dotnet process and checks how it fails. The reply on stdout
 * is read as one status byte, then a BinaryReader length-prefixed string, before the exit is
 * awaited. Both tests expect exit code 1 and status 0: once for no arguments and once for
 * arguments naming shared memory that does not exist.
 */
using Xunit;

namespace Dilemma.Tests;

public class InferenceWorkerTests
{
    private static async Task<(int ExitCode, byte Status, string Message)> RunWorkerAsync(string arguments)
    {
        using var worker = SetupTests.StartDotnet("InferenceWorker.dll", arguments);
        // Stdin is closed before anything is read, so the worker gets end of input instead of
        // waiting for the test to write.
        worker.StandardInput.Close();
        using var reply = new BinaryReader(worker.StandardOutput.BaseStream);
        // The reads must follow the worker's write order: first the status byte, then a string
        // with a 7-bit-encoded length prefix.
        var status = reply.ReadByte();
        var message = reply.ReadString();
        await worker.WaitForExitAsync();
        return (worker.ExitCode, status, message);
    }

    [Fact]
    public async Task Worker_AnswersStatusZeroToMissingArguments()
    {
        var (exitCode, status, message) = await RunWorkerAsync("");

        Assert.Equal(1, exitCode);
        Assert.Equal(0, status);
        Assert.Equal("Missing DirectML worker arguments.", message);
    }

    [Fact]
    public async Task Worker_ReportsAStartFailureAsStatusZero()
    {
        var (exitCode, status, message) = await RunWorkerAsync("no-such-shared-memory model.onnx 640");

        Assert.Equal(1, exitCode);
        Assert.Equal(0, status);
        Assert.False(string.IsNullOrWhiteSpace(message));
    }
}
