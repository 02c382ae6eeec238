using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// What one run of an external program gave back. Succeeded needs the program to have started,
/// not to have been cancelled, and to have exited with code 0.
/// </summary>
public class ProcessRunResult
{
    public int ExitCode { get; set; }
    public string StandardOutput { get; set; } = string.Empty;
    public string StandardError { get; set; } = string.Empty;
    public Exception? Exception { get; set; }
    public bool WasCancelled { get; set; }
    public bool Succeeded => Exception == null && !WasCancelled && ExitCode == 0;
}

/// <summary>
/// Starts a system program, collects its output and raises OutputReceived for each output line
/// while it runs. Cancelling the token kills the whole process tree.
/// </summary>
public class CommandRunner
{
    public event Action<string>? OutputReceived;

    public async Task<ProcessRunResult> RunAsync(string fileName, string arguments, CancellationToken token, bool showWindow)
    {
        var result = new ProcessRunResult();
        var output = new StringBuilder();
        var error = new StringBuilder();

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = !showWindow,
            }
        };

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
            OutputReceived?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (error) error.AppendLine(e.Data);
        };

        try
        {
            token.ThrowIfCancellationRequested();
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Also waits until both output streams are read to the end.
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            result.ExitCode = process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            result.WasCancelled = true;
            try { process.Kill(entireProcessTree: true); } catch { /* not started or already gone */ }
        }
        catch (Exception ex)
        {
            // For example the program does not exist.
            result.Exception = ex;
        }

        lock (output) result.StandardOutput = output.ToString();
        lock (error) result.StandardError = error.ToString();
        return result;
    }
}
