/*
 * Records one maintenance run as a list of per-operation results, framed by the run's start and
 * end times. OperationCatalog pairs each operation key with the key of its display name. Each
 * OperationResult moves through the OperationStatus values, and the report's derived properties
 * filter the list by that status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsMaintenanceTool.Models;

public class MaintenanceReport
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Only meaningful once both times are set; if EndTime keeps its default, the difference is
    /// negative.
    /// </summary>
    public TimeSpan TotalDuration => EndTime - StartTime;
    /// <summary>
    /// Taken from the environment when the report is constructed, not when it is saved.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string WindowsVersion { get; set; } = string.Empty;
    public List<OperationResult> Operations { get; set; } = new();
    /// <summary>
    /// Filtered lazily on each enumeration, so it reflects the list's current contents; Pending,
    /// Running and Cancelled results appear in neither this nor FailedOperations.
    /// </summary>
    public IEnumerable<OperationResult> SucceededOperations => Operations.Where(o => o.Status == OperationStatus.Success);
    public IEnumerable<OperationResult> FailedOperations => Operations.Where(o => o.Status == OperationStatus.Failed);
}

public static class OperationCatalog
{
    /// <summary>
    /// Fourteen fixed entries; each first string is an operation key, and each second string is a
    /// lookup key for its display name.
    /// </summary>
    public static readonly (string Key, string DisplayNameKey)[] All =
    {
        ("SFC", "BtnSfc"),
        ("DISM_CHECK", "BtnDismCheck"),
        ("DISM_SCAN", "BtnDismScan"),
        ("DISM_RESTORE", "BtnDismRestore"),
        ("CLEAN_TEMP", "BtnCleanTemp"),
        ("CLEAN_WIN_TEMP", "BtnCleanWinTemp"),
        ("CLEAN_PREFETCH", "BtnCleanPrefetch"),
        ("FLUSH_DNS", "BtnFlushDns"),
        ("DISK_CLEANUP", "BtnDiskCleanup"),
        ("OPTIMIZE_DRIVES", "BtnOptimizeDrives"),
        ("CLEAN_WER", "BtnCleanWer"),
        ("CLEAN_CRASH_DUMPS", "BtnCleanCrashDumps"),
        ("CLEAN_THUMBNAIL_CACHE", "BtnCleanThumbnailCache"),
        ("CLEAN_DELIVERY_OPTIMIZATION", "BtnCleanDeliveryOptimization")
    };
}

public class OperationResult
{
    public string OperationKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public OperationStatus Status { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    /// <summary>
    /// Reads as zero while the operation has no end time, for example while it is still running.
    /// </summary>
    public TimeSpan Duration =>
        EndTime.HasValue ? EndTime.Value - StartTime : TimeSpan.Zero;
    public string Output { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public bool IsSuccess => Status == OperationStatus.Success;
}

public enum OperationStatus
{
    Pending,
    Running,
    Success,
    Failed,
    Cancelled
}
