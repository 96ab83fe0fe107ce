using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using NorviRex.Core.Logging;

namespace NorviRex.Core.Util;

/// <summary>Output of a finished program. <see cref="Success"/>: exit code 0 and not timed out.</summary>
public sealed record ProcessResult(bool Success, int ExitCode, string StdOut, string StdErr);

/// <summary>Runs a program without a window and collects its output. A program that can't start gives a failed result.</summary>
public static class ProcessRunner
{
    public static ProcessResult Run(string file, string args, TimeSpan timeout)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // Both pipes are read at once, before the wait. Reading only after exit can hang once
            // a pipe buffer fills and the child blocks on writing.
            var stdOut = process.StandardOutput.ReadToEndAsync();
            var stdErr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout))
            {
                // Child processes are killed too. Output already read is dropped, so a timeout
                // always gives exit code -1 with "Timed out" as StdErr.
                process.Kill(entireProcessTree: true);
                Log.Warn($"{file} timed out after {timeout}");
                return new ProcessResult(false, -1, "", "Timed out");
            }
            return new ProcessResult(process.ExitCode == 0, process.ExitCode, stdOut.Result, stdErr.Result);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // This covers a missing or unrunnable file, and a start that fails. A program that
            // does start and then fails only shows in its exit code.
            Log.Warn($"{file} could not start: {ex.Message}");
            return new ProcessResult(false, -1, "", ex.Message);
        }
    }

    /// <summary>Runs off the calling thread; without a timeout it waits for the program to end.</summary>
    public static Task<ProcessResult> RunAsync(string file, string args = "", TimeSpan? timeout = null) =>
        Task.Run(() => Run(file, args, timeout ?? Timeout.InfiniteTimeSpan));

    /// <summary>
    /// -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode. Quotes in the script
    /// then need no escaping on the command line.
    /// </summary>
    public static Task<ProcessResult> PowerShellAsync(string script, TimeSpan timeout) =>
        RunAsync("powershell.exe",
            "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            timeout);
}
