/*
 * Runs MaintenanceService operations and checks their status, output and log. Some tests swap a
 * program for a script with TestEnvironment.WithTool or point to an empty folder with WithPath.
 * The cleaning tests build folders of files and check exactly what remains.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using Xunit;

namespace WindowsMaintenanceTool.Tests;

public class MaintenanceServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_command_operation_runs_its_program_and_logs_the_output()
    {
        var service = new MaintenanceService();
        var log = new ConcurrentQueue<string>();
        // Log lines can arrive on the threads that read the program's output, so a concurrent
        // queue collects them.
        service.LogLineReceived += log.Enqueue;

        var op = await service.RunSfcScanAsync(None);

        Assert.Equal(OperationStatus.Success, op.Status);
        Assert.Contains("sfc.exe stand-in: /scannow", op.Output);
        // EndsWith allows text before the program's own line in the log.
        Assert.Contains(log, line => line.EndsWith("sfc.exe stand-in: /scannow"));
    }

    /// <summary>
    /// A script that writes to stderr and exits with 3 must fail with that text; when stderr is
    /// empty, the message falls back to the exit code, 5 here.
    /// </summary>
    [Theory]
    [InlineData("echo 'image is locked' >&2; exit 3", "image is locked")]
    [InlineData("exit 5", "Exit code 5")]
    public async Task A_nonzero_exit_fails_the_operation_with_stderr_or_the_exit_code(string script, string message)
    {
        using var _ = TestEnvironment.WithTool("DISM.exe", script);

        var op = await new MaintenanceService().RunDismCheckHealthAsync(None);

        Assert.Equal(OperationStatus.Failed, op.Status);
        Assert.Equal(message, op.ErrorMessage);
    }

    [Fact]
    public async Task A_missing_program_fails_the_operation()
    {
        // The empty folder holds no program to start, so starting it throws and the operation
        // fails with a non-empty message.
        using var _ = TestEnvironment.WithPath(TestEnvironment.NewFolder());

        var op = await new MaintenanceService().FlushDnsAsync(None);

        Assert.Equal(OperationStatus.Failed, op.Status);
        Assert.NotEmpty(op.ErrorMessage);
    }

    [Fact]
    public async Task Cancelling_stops_a_running_program()
    {
        using var _ = TestEnvironment.WithTool("defrag.exe", "sleep 30");
        // The token fires after 300 ms while the script sleeps for 30 s; finishing within 10 s
        // shows that the process was killed rather than awaited.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var clock = Stopwatch.StartNew();

        var op = await new MaintenanceService().RunOptimizeDrivesAsync(cts.Token);

        Assert.Equal(OperationStatus.Cancelled, op.Status);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task CleanTempFolder_deletes_files_and_emptied_subfolders_but_keeps_the_folder()
    {
        var root = TestEnvironment.NewFolder();
        // Two files, one of them two levels down: the result text is formatted with 2, and the sub
        // and deeper folders must go as well.
        TestEnvironment.WriteFiles(root, "a.tmp", Path.Combine("sub", "deeper", "b.tmp"));

        var op = await new MaintenanceService().CleanTempFolderAsync(root, "CLEAN_TEMP", "Clean Temp", None);

        Assert.Equal(OperationStatus.Success, op.Status);
        Assert.Equal(LocalizationService.Instance.Get("CleanTempResult", 2, 0), op.Output);
        Assert.True(Directory.Exists(root));
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public async Task CleanTempFolder_does_not_follow_a_link_out_of_the_folder()
    {
        var root = TestEnvironment.NewFolder();
        var outside = TestEnvironment.NewFolder();
        TestEnvironment.WriteFiles(outside, "keep.txt");
        // Only the link inside root may be removed; keep.txt surviving shows that the cleaning did
        // not enter the linked folder.
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), outside);

        await new MaintenanceService().CleanTempFolderAsync(root, "CLEAN_TEMP", "Clean Temp", None);

        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
    }

    [Fact]
    public async Task CleanPaths_empties_the_folders_and_deletes_the_single_files()
    {
        var root = TestEnvironment.NewFolder();
        // r1.wer, r2.wer and MEMORY.DMP are the three deletions; the missing folder and gone.dmp
        // do not fail the operation, and other.txt is not listed, so it stays.
        TestEnvironment.WriteFiles(root, Path.Combine("reports", "r1.wer"), Path.Combine("reports", "q", "r2.wer"), "MEMORY.DMP", "other.txt");
        var folders = new[] { Path.Combine(root, "reports"), Path.Combine(root, "missing") };
        var files = new[] { Path.Combine(root, "MEMORY.DMP"), Path.Combine(root, "gone.dmp") };

        var op = await new MaintenanceService().CleanPathsAsync(folders, files, "CLEAN_CRASH_DUMPS", "Clean Crash Dumps", None);

        Assert.Equal(OperationStatus.Success, op.Status);
        Assert.Equal(LocalizationService.Instance.Get("CleanTempResult", 3, 0), op.Output);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "reports")));
        // The reports folder itself is kept and only emptied; Order sorts the names so the
        // comparison does not depend on listing order.
        Assert.Equal(new[] { "other.txt", "reports" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task CleanFilesByPattern_deletes_only_matching_names_in_the_top_folder()
    {
        var root = TestEnvironment.NewFolder();
        // The patterns apply only to the top folder: keep.db matches neither pattern, and
        // thumbcache_256.db in sub is not searched.
        TestEnvironment.WriteFiles(root, "thumbcache_96.db", "iconcache_32.db", "keep.db", Path.Combine("sub", "thumbcache_256.db"));

        var op = await new MaintenanceService().CleanFilesByPatternAsync(root, new[] { "thumbcache_*.db", "iconcache_*.db" }, "CLEAN_THUMBNAIL_CACHE", "Clean Thumbnail Cache", None);

        Assert.Equal(OperationStatus.Success, op.Status);
        Assert.Equal(new[] { "keep.db" }, Directory.GetFiles(root).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(root, "sub", "thumbcache_256.db")));
    }

    [Fact]
    public async Task CleanDirectXShaderCache_empties_the_local_D3DSCache_folder()
    {
        // The real LocalApplicationData path is used, since this operation takes no folder
        // argument.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        TestEnvironment.WriteFiles(cache, Path.Combine("game", "shader.bin"), "index.idx");

        var op = await new MaintenanceService().CleanDirectXShaderCacheAsync(None);

        Assert.Equal(OperationStatus.Success, op.Status);
        Assert.True(Directory.Exists(cache));
        Assert.Empty(Directory.GetFileSystemEntries(cache));
    }

    [Fact]
    public async Task RunAll_runs_every_step_in_order()
    {
        var report = await new MaintenanceService().RunAllAsync(None);

        // Nine steps, in exactly this order.
        Assert.Equal(
            new[] { "SFC", "DISM_CHECK", "DISM_SCAN", "DISM_RESTORE", "CLEAN_TEMP", "CLEAN_WIN_TEMP", "FLUSH_DNS", "DISK_CLEANUP", "OPTIMIZE_DRIVES" },
            report.Operations.Select(o => o.OperationKey));
        Assert.All(report.Operations, o => Assert.Equal(OperationStatus.Success, o.Status));
    }

    [Fact]
    public async Task RunAll_starts_no_step_after_a_cancel()
    {
        using var cts = new CancellationTokenSource();
        var service = new MaintenanceService();
        // The first progress report cancels the token; a report holding only SFC shows that no
        // later step starts after a cancel.
        service.OverallProgressChanged += _ => cts.Cancel();

        var report = await service.RunAllAsync(cts.Token);

        Assert.Equal(new[] { "SFC" }, report.Operations.Select(o => o.OperationKey));
    }

    [Fact]
    public async Task A_restore_point_is_created_through_powershell()
    {
        var service = new MaintenanceService();
        var log = new ConcurrentQueue<string>();
        service.LogLineReceived += log.Enqueue;

        Assert.True(await service.CreateRestorePointAsync(None));
        // Success needs both the true result and the RestorePointCreated text at the end of a log
        // line.
        Assert.Contains(log, line => line.EndsWith(LocalizationService.Instance.Get("RestorePointCreated")));
    }
}
