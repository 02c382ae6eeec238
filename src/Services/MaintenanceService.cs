/*
 * Runs Windows maintenance tasks by launching system tools through a shared CommandRunner or by
 * deleting files directly on thread-pool tasks, and turns each task into an OperationResult with
 * status, times, output and error. Command steps go through RunSimpleCommandAsync and
 * FinishOperation, which map the process result to Cancelled, Failed or Success. File-cleanup
 * steps count deleted and skipped entries through DeleteContentsRecursively. RunAllAsync awaits a
 * fixed list of these steps one after another and collects their results into a MaintenanceReport.
 * Progress and log lines leave the class only through its two events, which may be raised on
 * thread-pool threads because of Task.Run and ConfigureAwait(false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

public class MaintenanceService
{
    /// <summary>
    /// One runner instance is shared by every command step, so RunSimpleCommandAsync attaches its
    /// output handler for each call and detaches it afterwards.
    /// </summary>
    private readonly CommandRunner _runner = new();
    private readonly RestorePointService _restorePointService = new();

    /// <summary>
    /// Receives each log line already prefixed with the local time; subscribers may be called off
    /// the UI thread.
    /// </summary>
    public event Action<string>? LogLineReceived;
    /// <summary>
    /// Reports a rounded overall percent for RunAllAsync after each finished step.
    /// </summary>
    public event Action<int>? OverallProgressChanged;

    private void Log(string line)
    {
        // Example: at 14:05:09 the line "Flush DNS" is raised as "[14:05:09] Flush DNS".
        LogLineReceived?.Invoke($"[{DateTime.Now:HH:mm:ss}] {line}");
    }

    /// <summary>
    /// Returns only whether the restore point was created; it produces no OperationResult and is
    /// not one of the RunAllAsync steps.
    /// </summary>
    public async Task<bool> CreateRestorePointAsync(CancellationToken token)
    {
        Log(LocalizationService.Instance.Get("CreatingRestorePoint"));
        var success = await _restorePointService.TryCreateRestorePointAsync(token).ConfigureAwait(false);
        Log(success ? LocalizationService.Instance.Get("RestorePointCreated") : LocalizationService.Instance.Get("RestorePointFailed"));
        return success;
    }

    /// <summary>
    /// The key and display name go into the OperationResult, and the display name also fills the
    /// localized start and end log messages.
    /// </summary>
    public Task<OperationResult> RunSfcScanAsync(CancellationToken token)
        => RunSimpleCommandAsync("SFC", "SFC Scan", "sfc.exe", "/scannow", token);

    public Task<OperationResult> RunDismCheckHealthAsync(CancellationToken token)
        => RunSimpleCommandAsync("DISM_CHECK", "DISM CheckHealth", "DISM.exe", "/Online /Cleanup-Image /CheckHealth", token);

    public Task<OperationResult> RunDismScanHealthAsync(CancellationToken token)
        => RunSimpleCommandAsync("DISM_SCAN", "DISM ScanHealth", "DISM.exe", "/Online /Cleanup-Image /ScanHealth", token);

    public Task<OperationResult> RunDismRestoreHealthAsync(CancellationToken token)
        => RunSimpleCommandAsync("DISM_RESTORE", "DISM RestoreHealth", "DISM.exe", "/Online /Cleanup-Image /RestoreHealth", token);

    public Task<OperationResult> FlushDnsAsync(CancellationToken token)
        => RunSimpleCommandAsync("FLUSH_DNS", "Flush DNS", "ipconfig.exe", "/flushdns", token);

    /// <summary>
    /// Unlike the other command steps, this one runs without subscribing to the runner's live
    /// output, so only the start message and the final status message reach the log.
    /// </summary>
    public async Task<OperationResult> RunDiskCleanupAsync(CancellationToken token)
    {
        var op = CreateOperation("DISK_CLEANUP", "Disk Cleanup");
        Log(LocalizationService.Instance.Get("OperationStarting", op.DisplayName));
        var result = await _runner.RunAsync("cleanmgr.exe", "/sagerun:1", token, false).ConfigureAwait(false);
        FinishOperation(op, result);
        return op;
    }

    public Task<OperationResult> RunOptimizeDrivesAsync(CancellationToken token)
        => RunSimpleCommandAsync("OPTIMIZE_DRIVES", "Optimize Drives", "defrag.exe", "/C /O", token);

    /// <summary>Cleans the contents of a single folder (e.g. Temp, Windows Temp).</summary>
    public Task<OperationResult> CleanTempFolderAsync(string folderPath, string opKey, string displayName, CancellationToken token)
    {
        // The token is not handed to Task.Run: a cancel before the lambda starts still yields a
        // Cancelled result instead of a cancelled task that throws when awaited.
        return Task.Run(() =>
        {
            // The operation is created inside the task, so StartTime marks when the thread-pool
            // work began rather than when the method was called.
            var op = CreateOperation(opKey, displayName);
            Log(LocalizationService.Instance.Get("OperationStarting", displayName));

            int deleted = 0, skipped = 0;
            try
            {
                // A folder that does not exist ends as Success with zero deleted and zero skipped.
                if (Directory.Exists(folderPath))
                {
                    DeleteContentsRecursively(folderPath, token, ref deleted, ref skipped);
                }

                op.Output = LocalizationService.Instance.Get("CleanTempResult", deleted, skipped);
                Log(op.Output);
                op.EndTime = DateTime.Now;
                // Cancelled is chosen whenever the token is set by this point, even if every file
                // was already processed; the partial counts stay in Output either way.
                op.Status = token.IsCancellationRequested ? OperationStatus.Cancelled : OperationStatus.Success;
            }
            catch (Exception ex)
            {
                // Anything that escapes the per-file catches ends the operation as Failed with the
                // exception message, instead of faulting the returned task.
                op.EndTime = DateTime.Now;
                op.Status = OperationStatus.Failed;
                op.ErrorMessage = ex.Message;
            }

            // Only a successful operation gets a completion log line; Cancelled and Failed results
            // are returned without one here.
            LogOperationEnd(op);
            return op;
        });
    }

    /// <summary>Cleans a specific list of folders and files (absolute paths), e.g. Windows Error Reporting folders.</summary>
    public Task<OperationResult> CleanPathsAsync(IReadOnlyList<string> folderPaths, IReadOnlyList<string> filePaths, string opKey, string displayName, CancellationToken token)
    {
        // Folders are emptied first and then the individual files are deleted; a cancel stops
        // either loop before its next path.
        return Task.Run(() =>
        {
            var op = CreateOperation(opKey, displayName);
            Log(LocalizationService.Instance.Get("OperationStarting", displayName));

            int deleted = 0, skipped = 0;
            try
            {
                foreach (var folder in folderPaths)
                {
                    if (token.IsCancellationRequested) break;
                    // Missing folders and files are passed over without touching the skipped
                    // count, which only counts entries that failed to delete.
                    if (!Directory.Exists(folder)) continue;
                    DeleteContentsRecursively(folder, token, ref deleted, ref skipped);
                }

                foreach (var file in filePaths)
                {
                    if (token.IsCancellationRequested) break;
                    if (!File.Exists(file)) continue;
                    try
                    {
                        // Resetting attributes clears read-only, hidden and system flags, since
                        // File.Delete refuses a read-only file.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        deleted++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                op.Output = LocalizationService.Instance.Get("CleanTempResult", deleted, skipped);
                Log(op.Output);
                op.EndTime = DateTime.Now;
                op.Status = token.IsCancellationRequested ? OperationStatus.Cancelled : OperationStatus.Success;
            }
            catch (Exception ex)
            {
                op.EndTime = DateTime.Now;
                op.Status = OperationStatus.Failed;
                op.ErrorMessage = ex.Message;
            }

            LogOperationEnd(op);
            return op;
        });
    }

    /// <summary>Deletes files in a folder matching one of the glob-style <paramref name="patterns"/> (e.g. thumbcache_*.db).</summary>
    public Task<OperationResult> CleanFilesByPatternAsync(string folderPath, IReadOnlyList<string> patterns, string opKey, string displayName, CancellationToken token)
    {
        return Task.Run(() =>
        {
            var op = CreateOperation(opKey, displayName);
            Log(LocalizationService.Instance.Get("OperationStarting", displayName));

            int deleted = 0, skipped = 0;
            try
            {
                if (Directory.Exists(folderPath))
                {
                    // Each pattern is listed only after the previous pattern's matches were
                    // deleted, so a file matched by two patterns is deleted once, but it is
                    // counted as skipped once per pattern if its deletion keeps failing.
                    foreach (var pattern in patterns)
                    {
                        if (token.IsCancellationRequested) break;

                        string[] files;
                        // GetFiles with a pattern searches only the top level of folderPath; a
                        // pattern it rejects, or a folder it cannot list, moves on to the next
                        // pattern.
                        try { files = Directory.GetFiles(folderPath, pattern); }
                        catch { continue; }

                        foreach (var file in files)
                        {
                            if (token.IsCancellationRequested) break;
                            try
                            {
                                File.SetAttributes(file, FileAttributes.Normal);
                                File.Delete(file);
                                deleted++;
                            }
                            catch
                            {
                                skipped++;
                            }
                        }
                    }
                }

                op.Output = LocalizationService.Instance.Get("CleanTempResult", deleted, skipped);
                Log(op.Output);
                op.EndTime = DateTime.Now;
                op.Status = token.IsCancellationRequested ? OperationStatus.Cancelled : OperationStatus.Success;
            }
            catch (Exception ex)
            {
                op.EndTime = DateTime.Now;
                op.Status = OperationStatus.Failed;
                op.ErrorMessage = ex.Message;
            }

            LogOperationEnd(op);
            return op;
        });
    }

    /// <summary>
    /// Empties folderPath depth-first: first the files at this level, then each subfolder's
    /// contents, then the subfolder itself if it ended up empty. folderPath itself is never
    /// removed. A level whose files or subfolders cannot be listed is abandoned without changing
    /// the counts, and a cancel returns at once with the counts reached so far.
    /// </summary>
    private void DeleteContentsRecursively(string folderPath, CancellationToken token, ref int deleted, ref int skipped)
    {
        string[] files;
        try { files = Directory.GetFiles(folderPath); }
        catch { return; }

        foreach (var file in files)
        {
            if (token.IsCancellationRequested) return;
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                deleted++;
            }
            catch
            {
                skipped++;
            }
        }

        string[] subFolders;
        try { subFolders = Directory.GetDirectories(folderPath); }
        catch { return; }

        foreach (var subFolder in subFolders)
        {
            if (token.IsCancellationRequested) return;
            // A junction or symbolic link is not followed, so nothing outside folderPath is deleted.
            if (new DirectoryInfo(subFolder).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;

            // The child's counts are gathered in fresh locals and then added, so the totals
            // accumulate across the whole tree; example: 3 files deleted here, plus 2 deleted and
            // 1 skipped below, give deleted 5 and skipped 1.
            int subDeleted = 0, subSkipped = 0;
            DeleteContentsRecursively(subFolder, token, ref subDeleted, ref subSkipped);
            deleted += subDeleted;
            skipped += subSkipped;

            // Also attempt to remove the now-empty folder itself.
            try
            {
                // A subfolder that still holds a locked file or a skipped junction child has
                // entries left, so it is kept.
                if (Directory.GetFileSystemEntries(subFolder).Length == 0)
                {
                    Directory.Delete(subFolder);
                }
            }
            catch
            {
                // Folder not empty or in use - ignore.
            }
        }
    }

    /// <summary>
    /// Only the contents of the per-user and machine-wide report archive and queue folders are
    /// removed; the folders themselves stay.
    /// </summary>
    public Task<OperationResult> CleanWindowsErrorReportingAsync(CancellationToken token)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Falls back to the default location when the ProgramData environment variable is missing,
        // and WINDIR below falls back the same way.
        var programData = Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";

        var folders = new[]
        {
            Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
            Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"),
            Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"),
            Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"),
        };

        return CleanPathsAsync(folders, Array.Empty<string>(), "CLEAN_WER", "Clean Windows Error Reporting", token);
    }

    public Task<OperationResult> CleanCrashDumpsAsync(CancellationToken token)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windowsDir = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";

        var folders = new[]
        {
            Path.Combine(localAppData, "CrashDumps"),
            Path.Combine(windowsDir, "Minidump"),
        };

        // MEMORY.DMP is a single file, so it goes through the file list rather than the folder
        // list.
        var files = new[]
        {
            Path.Combine(windowsDir, "MEMORY.DMP"),
        };

        return CleanPathsAsync(folders, files, "CLEAN_CRASH_DUMPS", "Clean Crash Dumps", token);
    }

    public Task<OperationResult> CleanThumbnailCacheAsync(CancellationToken token)
    {
        var explorerFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Explorer");

        // These patterns match only files that sit directly inside the Explorer folder.
        var patterns = new[] { "thumbcache_*.db", "iconcache_*.db" };

        return CleanFilesByPatternAsync(explorerFolder, patterns, "CLEAN_THUMBNAIL_CACHE", "Clean Thumbnail Cache", token);
    }

    public Task<OperationResult> CleanDeliveryOptimizationCacheAsync(CancellationToken token)
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows",
            "SoftwareDistribution", "DeliveryOptimization", "Cache");

        return CleanPathsAsync(new[] { folder }, Array.Empty<string>(), "CLEAN_DELIVERY_OPTIMIZATION", "Clean Delivery Optimization Cache", token);
    }

    public Task<OperationResult> CleanDirectXShaderCacheAsync(CancellationToken token)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");

        return CleanPathsAsync(new[] { folder }, Array.Empty<string>(), "CLEAN_SHADER_CACHE", "Clean DirectX Shader Cache", token);
    }

    /// <summary>
    /// Runs the nine steps strictly one after another, awaiting each one before the next starts.
    /// </summary>
    public async Task<MaintenanceReport> RunAllAsync(CancellationToken token)
    {
        var report = new MaintenanceReport
        {
            StartTime = DateTime.Now,
            WindowsVersion = Environment.OSVersion.VersionString,
        };

        // Method groups and lambdas share one signature here; the lambdas bind the folder path,
        // key and name for the two temp-folder steps, and TEMP falls back to Path.GetTempPath when
        // it is unset.
        var steps = new List<Func<CancellationToken, Task<OperationResult>>>
        {
            RunSfcScanAsync,
            RunDismCheckHealthAsync,
            RunDismScanHealthAsync,
            RunDismRestoreHealthAsync,
            ct => CleanTempFolderAsync(Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath(), "CLEAN_TEMP", "Clean Temp", ct),
            ct => CleanTempFolderAsync(Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Temp"), "CLEAN_WIN_TEMP", "Clean Windows Temp", ct),
            FlushDnsAsync,
            RunDiskCleanupAsync,
            RunOptimizeDrivesAsync,
        };

        int total = steps.Count;
        int current = 0;

        foreach (var step in steps)
        {
            // Cancellation is checked only between steps: a step that sees the cancel still
            // returns a result, which is recorded, and the remaining steps are skipped, so
            // progress then stops below 100.
            if (token.IsCancellationRequested)
            {
                break;
            }

            var result = await step(token).ConfigureAwait(false);
            report.Operations.Add(result);

            current++;
            // Example with 9 steps: after step 1 this is round(11.11) = 11, after step 5 it is
            // round(55.56) = 56, and after step 9 it is exactly 100.
            int percent = (int)Math.Round(current * 100.0 / total);
            OverallProgressChanged?.Invoke(percent);
        }

        report.EndTime = DateTime.Now;
        return report;
    }

    /// <summary>
    /// Every operation starts as Running with StartTime set to now; the caller must later set
    /// EndTime and a final status.
    /// </summary>
    private static OperationResult CreateOperation(string key, string displayName) => new()
    {
        OperationKey = key,
        DisplayName = displayName,
        StartTime = DateTime.Now,
        Status = OperationStatus.Running,
    };

    private async Task<OperationResult> RunSimpleCommandAsync(string key, string displayName, string fileName, string arguments, CancellationToken token)
    {
        var op = CreateOperation(key, displayName);
        Log(LocalizationService.Instance.Get("OperationStarting", displayName));

        // Forward live raw output lines from the process into the log.
        void OnOutput(string line) => Log(line);

        // A named local function gives one delegate instance that the finally block can remove
        // again, even when RunAsync throws, so handlers do not pile up on the shared runner.
        _runner.OutputReceived += OnOutput;
        try
        {
            var result = await _runner.RunAsync(fileName, arguments, token, false).ConfigureAwait(false);
            FinishOperation(op, result);
        }
        finally
        {
            _runner.OutputReceived -= OnOutput;
        }

        return op;
    }

    /// <summary>
    /// The checks are ordered so that cancellation wins over an exception and an exception wins
    /// over the exit code, which means a cancelled run is never reported as Failed even if it
    /// exited nonzero; Output is kept in every case.
    /// </summary>
    private void FinishOperation(OperationResult op, ProcessRunResult result)
    {
        op.EndTime = DateTime.Now;
        op.Output = result.StandardOutput;

        if (result.WasCancelled)
        {
            op.Status = OperationStatus.Cancelled;
            Log(LocalizationService.Instance.Get("OperationCancelledMsg", op.DisplayName));
            return;
        }

        if (result.Exception != null)
        {
            op.Status = OperationStatus.Failed;
            op.ErrorMessage = result.Exception.Message;
            Log(LocalizationService.Instance.Get("OperationFailed", op.DisplayName, op.ErrorMessage));
            return;
        }

        if (result.ExitCode != 0)
        {
            op.Status = OperationStatus.Failed;
            // Example: exit code 5 with only whitespace on standard error gives the message "Exit
            // code 5"; otherwise the trimmed error text is used.
            op.ErrorMessage = string.IsNullOrWhiteSpace(result.StandardError)
                ? $"Exit code {result.ExitCode}"
                : result.StandardError.Trim();
            Log(LocalizationService.Instance.Get("OperationFailed", op.DisplayName, op.ErrorMessage));
            return;
        }

        op.Status = OperationStatus.Success;
        LogOperationEnd(op);
    }

    /// <summary>
    /// Logs only successful operations, with their duration as hh:mm:ss; failed and cancelled ones
    /// are logged, if at all, by FinishOperation.
    /// </summary>
    private void LogOperationEnd(OperationResult op)
    {
        if (op.Status == OperationStatus.Success)
        {
            Log(LocalizationService.Instance.Get("OperationCompleted", op.DisplayName, op.Duration.ToString(@"hh\:mm\:ss")));
        }
    }
}
