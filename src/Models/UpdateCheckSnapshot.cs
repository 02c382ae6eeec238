/*
 * Collects the results of one update check: Windows Update, the graphics driver, other hardware
 * drivers and firmware. It also holds an overall status and a count of items needing updates.
 * HasError and ErrorMessage record a failed check.
 */
using System.Collections.Generic;

namespace WindowsMaintenanceTool.Models;

public class UpdateCheckSnapshot
{
    public WindowsUpdateStatus WindowsUpdate { get; set; } = new();
    /// <summary>
    /// Pre-named so the entry has a label before detection fills in its versions.
    /// </summary>
    public DriverCheckItem GraphicsDriver { get; set; } = new() { Name = "GPU Driver" };
    public List<DriverCheckItem> HardwareDrivers { get; set; } = new();
    public FirmwareStatus Firmware { get; set; } = new();
    public OverallDeviceStatus OverallStatus { get; set; }
    public int ItemsNeedingUpdateCount { get; set; }
    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
}

public class WindowsUpdateStatus
{
    public bool IsUpToDate { get; set; }
    /// <summary>
    /// Both flags default to false, so a new instance reads as neither checked nor up to date.
    /// </summary>
    public bool CheckSucceeded { get; set; }
    public int AvailableUpdatesCount { get; set; }
}

public class DriverCheckItem
{
    public string Name { get; set; } = "-";
    public string InstalledVersion { get; set; } = "-";
    public string LatestVersion { get; set; } = "-";
    /// <summary>
    /// Starts as Unknown until a check assigns a definite state.
    /// </summary>
    public DriverUpdateStatus Status { get; set; } = DriverUpdateStatus.Unknown;
}

public class FirmwareStatus
{
    public string InstalledVersion { get; set; } = "-";
    public string Manufacturer { get; set; } = "-";
    public string ReleaseDate { get; set; } = "-";
}

public enum DriverUpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Unknown,
    NotDetected
}
