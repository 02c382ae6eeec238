/*
 * Builds a one-shot description of the machine's OS, CPU, GPUs, RAM, motherboard and fixed volumes
 * from WMI, the registry, performance counters, DXGI (through GpuDetectionService) and DriveInfo.
 * GetSnapshot creates one snapshot and runs each section through SafeFill, so an exception in one
 * section leaves only that part unfilled while the later sections still run. The sections share no
 * state except the snapshot being filled; each queries its own source. Missing or unreadable text
 * generally becomes "-", and missing or unparsable numbers become 0 through ToInt and ToULong.
 */
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

public static class DeviceInfoService
{
    /// <summary>
    /// Blocking and uncached: every call runs all the WMI queries again on the calling thread and
    /// returns a new snapshot.
    /// </summary>
    public static DeviceInfoSnapshot GetSnapshot()
    {
        var snapshot = new DeviceInfoSnapshot();

        // The steps don't depend on each other, so one throwing, such as a WMI connection error,
        // does not stop the ones after it.
        SafeFill(() => FillOsInfo(snapshot));
        SafeFill(() => snapshot.Cpu = GetCpuInfo());
        SafeFill(() =>
        {
            snapshot.Gpus = GetGpuInfo();
            // PrimaryGpu is simply the first list entry: with DXGI that is the adapter with the
            // most dedicated memory, and with the WMI fallback it is the first controller WMI
            // lists. If GetGpuInfo throws, neither property is assigned.
            snapshot.PrimaryGpu = snapshot.Gpus.FirstOrDefault();
        });
        SafeFill(() => snapshot.Ram = GetRamInfo());
        SafeFill(() => snapshot.Motherboard = GetMotherboardInfo());
        SafeFill(() => snapshot.Disks = GetStorageInfo());

        return snapshot;
    }

    /// <summary>
    /// Every exception is swallowed, including one thrown part-way through an action, so a section
    /// can be left partly filled, as FillOsInfo can be.
    /// </summary>
    private static void SafeFill(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // Individual details fail silently so that the overall UI still loads.
        }
    }

    private static void FillOsInfo(DeviceInfoSnapshot snapshot)
    {
        // These two come from the runtime and are set before any WMI call, so they survive a later
        // WMI failure in this method.
        snapshot.DeviceName = Environment.MachineName;
        snapshot.SystemType = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";

        using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem");
        // If WMI returns several rows the last one wins; with no rows the three WMI-based fields
        // keep whatever the snapshot already held.
        foreach (ManagementObject obj in searcher.Get())
        {
            var caption = obj["Caption"]?.ToString();
            // Only Caption is trimmed; Version and BuildNumber are stored as WMI returns them.
            snapshot.WindowsEdition = caption?.Trim() ?? "-";
            snapshot.WindowsVersion = obj["Version"]?.ToString() ?? "-";
            snapshot.BuildNumber = obj["BuildNumber"]?.ToString() ?? "-";
        }

        // For Windows 11 DisplayVersion often matches release more clearly (e.g. 23H2/24H2).
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            var display = key?.GetValue("DisplayVersion")?.ToString();
            // The WMI Version is replaced only when the registry value exists and is not blank; a
            // failure to read the key is ignored and the WMI text stays.
            if (!string.IsNullOrWhiteSpace(display))
                snapshot.WindowsVersion = display;
        }
        catch
        {
            // optional
        }
    }

    private static CpuInfo GetCpuInfo()
    {
        var result = new CpuInfo();
        using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");

        // The break means only the first processor row is read, so on a machine reporting several
        // rows the cores and threads come from that row alone.
        foreach (ManagementObject obj in searcher.Get())
        {
            result.Name = obj["Name"]?.ToString()?.Trim() ?? "-";
            result.Cores = ToInt(obj["NumberOfCores"]);
            result.Threads = ToInt(obj["NumberOfLogicalProcessors"]);

            var mhz = ToInt(obj["MaxClockSpeed"]);
            // MaxClockSpeed is in MHz: 3600 becomes "3.60 GHz", and 0 or an unparsable value gives
            // "-".
            result.ClockSpeed = mhz > 0 ? $"{mhz / 1000.0:0.00} GHz" : "-";
            break;
        }

        return result;
    }

    private static List<GpuInfo> GetGpuInfo()
    {
        // Prefer DXGI for reliable VRAM+name on any adapter (NVIDIA/AMD/Intel).
        // WMI/PerfCounters commonly misreport multi-GB cards as 1 GB or omit iGPU shared memory.
        var dxgiGpus = GpuDetectionService.TryGetGpusViaDxgi();
        // A null or empty DXGI result falls through to WMI.
        if (dxgiGpus != null && dxgiGpus.Count > 0)
            return dxgiGpus;

        return GetGpuInfoFromWmiFallback();
    }

    private static List<GpuInfo> GetGpuInfoFromWmiFallback()
    {
        var result = new List<GpuInfo>();

        using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility, AdapterRAM, PNPDeviceID FROM Win32_VideoController");
        foreach (ManagementObject obj in searcher.Get())
        {
            var name = obj["Name"]?.ToString()?.Trim() ?? "-";
            var manufacturer = obj["AdapterCompatibility"]?.ToString()?.Trim() ?? "-";
            // A missing AdapterRAM parses to 0, which the check below turns into "-"; 2147483648
            // bytes rounds to "2 GB", while exactly 4294967295 fails the "<" test and also gives
            // "-".
            var adapterRamBytes = ToULong(obj["AdapterRAM"]);

            // AdapterRAM is a 32-bit hint in WMI; values near 4 GiB include overflow artifacts.
            // Keep it only for small cards; large modern VRAM gets replaced by PerfCounters below.
            var vramText = (adapterRamBytes > 0 && adapterRamBytes < 4294967295UL)
                ? $"{Math.Round(adapterRamBytes / 1024.0 / 1024 / 1024)} GB"
                : "-";

            // Dedicated is tested first in GpuType, so a name matching both lists, such as "Intel
            // Arc A770", is Dedicated. "AMD" counts as dedicated only when the name lacks
            // "Radeon(TM) Graphics", which this code treats as integrated.
            var isKnownDedicatedVendor =
                name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) &&
                 !name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)) ||
                name.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Arc", StringComparison.OrdinalIgnoreCase);

            var isKnownIntegratedVendor =
                name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("UHD", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Iris", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase);

            result.Add(new GpuInfo
            {
                Name = name,
                Manufacturer = manufacturer,
                VramText = vramText,
                GpuType = isKnownDedicatedVendor ? "Dedicated" : isKnownIntegratedVendor ? "Integrated" : "Unknown"
            });
        }

        // Replace misleading 1 GB / shared-only values with dedicated GPU memory from WDDM counters.
        var dedicatedLimit = GetGpuDedicatedLimitFromPerformanceCounters();
        // The limit is the largest across adapters, so it goes to the first dedicated card, else to
        // the first adapter. When no counter can be read, the limit is 0 and the WMI text is kept.
        var largestGpu = result.FirstOrDefault(g => g.GpuType == "Dedicated") ?? result.FirstOrDefault();
        if (largestGpu != null && dedicatedLimit > 0)
            largestGpu.VramText = FormatBytesGb(dedicatedLimit);

        return result;
    }

    /// <summary>
    /// Max dedicated VRAM limit across GPU adapters (requires Administrator on some systems).
    /// </summary>
    private static ulong GetGpuDedicatedLimitFromPerformanceCounters()
    {
        try
        {
            // Returns 0 when the counter category is absent or anything throws, and the caller
            // reads 0 as "keep the WMI text".
            if (!System.Diagnostics.PerformanceCounterCategory.Exists("GPU Adapter Memory"))
                return 0;

            var category = new System.Diagnostics.PerformanceCounterCategory("GPU Adapter Memory");
            var instances = category.GetInstanceNames();
            ulong maxLimit = 0;

            foreach (var instance in instances)
            {
                try
                {
                    using var counter = new System.Diagnostics.PerformanceCounter(
                        "GPU Adapter Memory",
                        "Dedicated Usage Limit",
                        instance,
                        readOnly: true);

                    // NextValue returns a float, which the cast truncates; instances that throw
                    // are skipped, so the maximum covers only the readable ones.
                    var limit = (ulong)counter.NextValue();
                    if (limit > maxLimit)
                        maxLimit = limit;
                }
                catch
                {
                    // Skip instances we cannot read.
                }
            }

            return maxLimit;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Rounds to whole GiB: 8589934592 bytes gives "8 GB". Math.Round rounds halves to even, so 2.5
    /// GiB gives "2 GB" and 1.5 GiB gives "2 GB".
    /// </summary>
    private static string FormatBytesGb(ulong bytes) =>
        $"{Math.Round(bytes / 1024.0 / 1024 / 1024)} GB";

    private static RamInfo GetRamInfo()
    {
        var result = new RamInfo();

        using (var osSearcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
        {
            foreach (ManagementObject obj in osSearcher.Get())
            {
                // KB -> GB
                var totalKb = ToULong(obj["TotalVisibleMemorySize"]);
                var freeKb = ToULong(obj["FreePhysicalMemory"]);

                // Win32_OperatingSystem reports kilobytes, so two divisions by 1024 give GiB:
                // 16777216 KB becomes 16.0.
                result.TotalGb = totalKb / 1024.0 / 1024;
                result.FreeGb = freeKb / 1024.0 / 1024;
                // Clamped at 0 so a free value read larger than the total can never produce
                // negative usage.
                result.UsedGb = Math.Max(0, result.TotalGb - result.FreeGb);
            }
        }

        // This query runs after the totals are set; if it throws, GetRamInfo throws too and
        // snapshot.Ram is never assigned, so the totals are lost with it.
        using var moduleSearcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
        result.ModuleCount = moduleSearcher.Get().Count;

        return result;
    }

    private static MotherboardInfo GetMotherboardInfo()
    {
        var info = new MotherboardInfo();
        using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product, Version FROM Win32_BaseBoard");

        // With several baseboard rows the last one wins.
        foreach (ManagementObject obj in searcher.Get())
        {
            info.Manufacturer = CleanHardwareString(obj["Manufacturer"]?.ToString());
            info.Model = CleanHardwareString(obj["Product"]?.ToString());
            info.Version = CleanHardwareString(obj["Version"]?.ToString());

            // Placeholders and blanks are dropped before joining, so a real manufacturer with
            // Model "-" yields just the manufacturer, and two placeholders yield an empty string
            // that becomes "-".
            var fullName = string.Join(" ", new[] { info.Manufacturer, info.Model }.Where(s => s != "-" && !string.IsNullOrWhiteSpace(s)));
            info.Name = fullName.Trim();
            if (string.IsNullOrWhiteSpace(info.Name))
                info.Name = "-";
        }

        return info;
    }

    /// <summary>
    /// Returns "-" for null or blank input, or when the trimmed value contains any placeholder as a
    /// case-insensitive substring, so "Default String" and "To Be Filled By O.E.M." both give "-";
    /// anything else is returned trimmed.
    /// </summary>
    private static string CleanHardwareString(string? raw)
    {
        var value = raw?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value))
            return "-";

        // Common placeholder values from vendor firmware.
        var placeholders = new[]
        {
            "to be filled by o.e.m",
            "default string",
            "system manufacturer",
            "system product name",
            "system version",
            "not specified",
            "unknown",
            "n/a",
            "o.e.m",
            "none"
        };

        if (placeholders.Any(p => value.Contains(p, StringComparison.OrdinalIgnoreCase)))
            return "-";

        return value;
    }

    private static List<StorageDiskInfo> GetStorageInfo()
    {
        var result = new List<StorageDiskInfo>();
        // Keyed by FriendlyName, ignoring case; a later disk with the same name overwrites the
        // earlier entry.
        var mediaMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Windows Storage (MSFT_PhysicalDisk) provides Intended MediaType: 4=SSD, 3=HDD, 5=SCM.
        try
        {
            var scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
            // Connect throws when the namespace is unavailable; the catch below then leaves the
            // map empty, so every volume is Unknown unless an NVMe hint matches.
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FriendlyName, MediaType FROM MSFT_PhysicalDisk"));

            foreach (ManagementObject obj in searcher.Get())
            {
                var name = obj["FriendlyName"]?.ToString() ?? "";
                var mediaType = ToInt(obj["MediaType"]);
                var type = mediaType switch
                {
                    4 => "SSD",
                    3 => "HDD",
                    5 => "SCM",
                    _ => "Unknown"
                };

                // Disks with blank names are never stored, so an empty model from GetDiskModel
                // can't match a map entry.
                if (!string.IsNullOrWhiteSpace(name))
                    mediaMap[name] = type;
            }
        }
        catch
        {
            // Not all systems expose this namespace (e.g. some VMs/older Windows editions).
        }

        // NVMe is a protocol: Storage often leaves MediaType Unknown while Win32_DiskDrive reports InterfaceType NVMe.
        var nvmeModelHints = new List<string>();
        try
        {
            using var diskSearcher = new ManagementObjectSearcher("SELECT Model, InterfaceType FROM Win32_DiskDrive");
            foreach (ManagementObject obj in diskSearcher.Get())
            {
                var model = obj["Model"]?.ToString() ?? "";
                var iface = obj["InterfaceType"]?.ToString() ?? "";
                // A disk counts as NVMe when either its model or its interface text contains
                // "NVMe", ignoring case.
                if (model.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ||
                    iface.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
                {
                    nvmeModelHints.Add(model);
                }
            }
        }
        catch
        {
            // optional
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only fixed, ready drives are kept; IsReady is tested before TotalSize is read,
            // because DriveInfo throws when sizes are read on a drive that isn't ready.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                continue;

            // Bytes become GiB: 512110190592 bytes is about 476.9.
            var totalGb = drive.TotalSize / 1024.0 / 1024 / 1024;
            var freeGb = drive.TotalFreeSpace / 1024.0 / 1024 / 1024;
            var usedGb = Math.Max(0, totalGb - freeGb);

            // A volume labelled "Data" at D:\ shows as "Data (D:)"; an unlabelled one shows as
            // "D:".
            var displayName = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                ? drive.Name.TrimEnd('\\')
                : drive.VolumeLabel + " (" + drive.Name.TrimEnd('\\') + ")";

            // Default until refined below: the Storage media type of the disk holding this volume.
            var diskModel = GetDiskModel(drive.Name.TrimEnd('\\'));
            // The disk model must equal a Storage FriendlyName, ignoring case, for the media type
            // to carry over.
            string mediaLabel = mediaMap.TryGetValue(diskModel, out var media) ? media : "Unknown";

            // An NVMe hint for that disk takes precedence over the Storage media type.
            if (nvmeModelHints.Contains(diskModel, StringComparer.OrdinalIgnoreCase))
                mediaLabel = "NVMe";

            result.Add(new StorageDiskInfo
            {
                Name = displayName,
                DriveType = mediaLabel,
                TotalGb = totalGb,
                UsedGb = usedGb,
                FreeGb = freeGb
            });
        }

        return result;
    }

    /// <summary>
    /// Model of the physical disk that holds the volume (e.g. "C:"), found through its partition;
    /// "" when WMI can't tell.
    /// </summary>
    private static string GetDiskModel(string volume)
    {
        try
        {
            // The volume must be passed without its trailing backslash, as in "C:", to form the
            // WMI object path; the first disk found under the first partition is returned at once.
            using var logicalDisk = new ManagementObject($"Win32_LogicalDisk.DeviceID=\"{volume}\"");
            foreach (ManagementObject partition in logicalDisk.GetRelated("Win32_DiskPartition"))
                foreach (ManagementObject disk in partition.GetRelated("Win32_DiskDrive"))
                    return disk["Model"]?.ToString() ?? "";
        }
        catch
        {
            // optional
        }

        // Reached when no partition or disk is related, or when WMI throws.
        return "";
    }

    private static int ToInt(object? value)
    {
        if (value == null)
            return 0;

        // Parses the text form, so a boxed 8 and "8" both give 8; non-numeric text or a value
        // beyond int range gives 0.
        return int.TryParse(value.ToString(), out var n) ? n : 0;
    }

    private static ulong ToULong(object? value)
    {
        if (value == null)
            return 0;

        // Negative or non-numeric text gives 0.
        return ulong.TryParse(value.ToString(), out var n) ? n : 0;
    }
}
