/*
 * Runs a prepared command as a hidden child process without the shell, waits for it to exit, and
 * returns its exit code. The interface lets the workflow take another runner in place of this one.
 */
using System.Diagnostics;

namespace LocalSetup.Core;

public interface ILocalSetupProcessRunner
{
    Task<int> RunAsync(LocalSetupProcessCommand command, CancellationToken cancellationToken = default);
}

public sealed class LocalSetupProcessRunner : ILocalSetupProcessRunner
{
    public async Task<int> RunAsync(LocalSetupProcessCommand command, CancellationToken cancellationToken = default)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo(command.FileName, command.Arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = command.WorkingDirectory
        };

        process.Start();
        // Cancellation ends only the wait by throwing; nothing here stops the started process.
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }
}
