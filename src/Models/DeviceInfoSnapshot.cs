/*
 * Plain data holders describe the machine's operating system and hardware. Text fields start as
 * "-" so unset values show as a dash, and numbers start at zero. A snapshot holds one CPU, RAM and
 * motherboard record, plus lists of GPUs and disks.
 */
using System.Collections.Generic;

namespace WindowsMaintenanceTool.Models;

public class DeviceInfoSnapshot
{
    public string DeviceName { get; set; } = "-";
    public string WindowsVersion { get; set; } = "-";
    public string WindowsEdition { get; set; } = "-";
    public string BuildNumber { get; set; } = "-";
    public string SystemType { get; set; } = "-";

    public CpuInfo Cpu { get; set; } = new();
    public List<GpuInfo> Gpus { get; set; } = new();
    public RamInfo Ram { get; set; } = new();
    public MotherboardInfo Motherboard { get; set; } = new();
    public List<StorageDiskInfo> Disks { get; set; } = new();

    /// <summary>
    /// Stays null until set, and nothing here keeps it in step with the Gpus list.
    /// </summary>
    public GpuInfo? PrimaryGpu { get; set; }
}

public class CpuInfo
{
    public string Name { get; set; } = "-";
    public int Cores { get; set; }
    public int Threads { get; set; }
    public string ClockSpeed { get; set; } = "-";
}

public class GpuInfo
{
    public string Name { get; set; } = "-";
    public string Manufacturer { get; set; } = "-";
    public string VramText { get; set; } = "-";
    public string GpuType { get; set; } = "-";
}

public class RamInfo
{
    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
    public double FreeGb { get; set; }
    public int ModuleCount { get; set; }
}

public class MotherboardInfo
{
    public string Name { get; set; } = "-";
    public string Manufacturer { get; set; } = "-";
    public string Model { get; set; } = "-";
    public string Version { get; set; } = "-";
}

public class StorageDiskInfo
{
    public string Name { get; set; } = "-";
    public string DriveType { get; set; } = "-";
    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
    public double FreeGb { get; set; }
    /// <summary>
    /// Derived from UsedGb and TotalGb; for example, 120 used of 480 gives 25. A zero or negative
    /// total returns 0 rather than dividing by zero, and the result is not clamped to 100.
    /// </summary>
    public double UsedPercent => TotalGb > 0 ? UsedGb / TotalGb * 100.0 : 0;
}
