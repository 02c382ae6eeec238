/*
 * Builds one UpdateCheckSnapshot from four checks: a Windows Update COM search, a WMI list of
 * signed drivers, the WMI BIOS record and a final summary. The COM search returns the titles of
 * pending updates in the Drivers category. Those titles are keyword-matched along with the
 * installed device names to rate the GPU and six hardware categories. The GPU item is handed on to
 * GpuDriverUpdateService. Each check has its own try block, so a failure in one still lets the
 * later checks run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services
{
    public static class UpdateCheckService
    {
        // ── Entry point ──────────────────────────────────────────────────────
        public static async Task<UpdateCheckSnapshot> RunFullScanAsync()
        {
            var snapshot = new UpdateCheckSnapshot();
            var driverUpdateTitles = new List<string>();

            // ── 1. COM Windows Update scan ────────────────────────────────────
            try
            {
                // If this scan throws, driverUpdateTitles stays empty, so no driver can be rated
                // UpdateAvailable from Windows Update titles.
                var (wuStatus, titles) = ScanWindowsUpdates();
                snapshot.WindowsUpdate = wuStatus;
                driverUpdateTitles     = titles;
            }
            catch (Exception ex)
            {
                snapshot.HasError     = true;
                snapshot.ErrorMessage = ex.Message;
                snapshot.WindowsUpdate = new WindowsMaintenanceTool.Models.WindowsUpdateStatus { CheckSucceeded = false };
            }

            // ── 2. GPU info via WMI ───────────────────────────────────────────
            try
            {
                var installedDrivers = GetInstalledDrivers();
                string[] gpuKeywords = { "NVIDIA", "AMD", "Radeon", "GeForce",
                                         "Intel(R) HD", "Intel(R) UHD", "Intel(R) Iris",
                                         "Intel(R) Arc", "Display" };

                // FirstOrDefault on a value tuple yields a default tuple with a null DeviceName
                // when nothing matches, which is why the next check tests DeviceName for null.
                var gpu = installedDrivers.FirstOrDefault(d =>
                    gpuKeywords.Any(k => d.DeviceName.Contains(k, StringComparison.OrdinalIgnoreCase)));

                // This is independent of which GPU matched: any pending driver title containing
                // any GPU keyword counts.
                bool hasUpdate = driverUpdateTitles.Any(title =>
                    gpuKeywords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase)));

                snapshot.GraphicsDriver = gpu.DeviceName != null
                    ? await BuildGraphicsDriverItemAsync(gpu.DeviceName, gpu.Version, hasUpdate)
                                  .ConfigureAwait(false)
                    : new DriverCheckItem { Name = "GPU Driver" };


                // ── 3. Other hardware drivers (WMI) ──────────────────────────
                snapshot.HardwareDrivers = new List<DriverCheckItem>
                {
                    BuildDriverItem("Chipset",       installedDrivers, driverUpdateTitles, ["Chipset", "System devices", "PCI"]),
                    BuildDriverItem("Motherboard",   installedDrivers, driverUpdateTitles, ["System Board", "Motherboard", "ACPI"]),
                    BuildDriverItem("Network Adapter", installedDrivers, driverUpdateTitles, ["Ethernet", "Network Adapter", "Net"]),
                    BuildDriverItem("Audio Driver",  installedDrivers, driverUpdateTitles, ["Audio", "Sound", "High Definition Audio"]),
                    BuildDriverItem("Bluetooth",     installedDrivers, driverUpdateTitles, ["Bluetooth"]),
                    BuildDriverItem("Wi-Fi",         installedDrivers, driverUpdateTitles, ["Wi-Fi", "WiFi", "Wireless", "802.11"]),
                };
            }
            catch (Exception ex)
            {
                snapshot.HasError = true;
                // ??= keeps the message from the Windows Update stage if that stage already
                // failed, so the first error wins.
                snapshot.ErrorMessage ??= ex.Message;
            }

            // ── 4. Firmware / BIOS ────────────────────────────────────────────
            try   { snapshot.Firmware = GetFirmwareStatus(); }
            catch { }

            // ── 5. Compute summary ────────────────────────────────────────────
            int needsUpdate = 0;
            // AvailableUpdatesCount covers every pending update, driver ones included, and driver
            // items marked UpdateAvailable are added on top of it.
            if (snapshot.WindowsUpdate.CheckSucceeded && !snapshot.WindowsUpdate.IsUpToDate)
                needsUpdate += snapshot.WindowsUpdate.AvailableUpdatesCount;

            var allDrivers = new List<DriverCheckItem> { snapshot.GraphicsDriver };
            allDrivers.AddRange(snapshot.HardwareDrivers);
            // For example, 1 pending Windows update plus a GPU item with UpdateAvailable gives 2,
            // which is UpdatesAvailable.
            needsUpdate += allDrivers.Count(d => d.Status == DriverUpdateStatus.UpdateAvailable);

            snapshot.ItemsNeedingUpdateCount = needsUpdate;
            // The thresholds work like this: 0 gives Excellent, 1 or 2 gives UpdatesAvailable,
            // and 3 or more gives AttentionRequired.
            snapshot.OverallStatus = needsUpdate == 0
                ? OverallDeviceStatus.Excellent
                : needsUpdate <= 2
                    ? OverallDeviceStatus.UpdatesAvailable
                    : OverallDeviceStatus.AttentionRequired;

            return snapshot;
        }

        /// <summary>
        /// Only the installed version, latest version and status are taken from the GPU service
        /// result, and the name is always "GPU Driver".
        /// </summary>
        private static async Task<DriverCheckItem> BuildGraphicsDriverItemAsync(
            string gpuName,
            string installedVersion,
            bool   windowsUpdateHasMatch)
        {
            var result = await GpuDriverUpdateService.CheckAsync(
                             gpuName, installedVersion, windowsUpdateHasMatch)
                             .ConfigureAwait(false);

            return new DriverCheckItem
            {
                Name             = "GPU Driver",
                InstalledVersion = result.InstalledVersion,
                LatestVersion    = result.LatestVersion,
                Status           = result.Status
            };
        }


        // ── Windows Update COM ────────────────────────────────────────────────
        private static (WindowsUpdateStatus status, List<string> driverTitles) ScanWindowsUpdates()
        {
            var driverUpdateTitles = new List<string>();
            var wu = new WindowsUpdateStatus();

            // A null result means the COM class is not registered, and the method returns
            // CheckSucceeded false without throwing, so HasError stays false.
            var updateSessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (updateSessionType == null)
            {
                wu.CheckSucceeded = false;
                return (wu, driverUpdateTitles);
            }

            dynamic session    = Activator.CreateInstance(updateSessionType)!;
            dynamic searcher   = session.CreateUpdateSearcher();
            // The criteria select updates that are neither installed nor hidden. The search call
            // blocks until it finishes.
            dynamic results    = searcher.Search("IsInstalled=0 and IsHidden=0");
            int     total      = (int)results.Updates.Count;

            wu.CheckSucceeded       = true;
            wu.AvailableUpdatesCount = total;
            wu.IsUpToDate           = total == 0;

            for (int i = 0; i < total; i++)
            {
                // A failure reading one update skips only its title, and total already counts it.
                try
                {
                    dynamic update = results.Updates.Item(i);
                    string  title  = update.Title ?? "";
                    dynamic cats   = update.Categories;
                    bool    isDrv  = false;

                    // An update counts as a driver update if any of its category names equals
                    // "Drivers", ignoring case.
                    for (int c = 0; c < (int)cats.Count; c++)
                        if (((string)(cats.Item(c).Name ?? "")).Equals("Drivers", StringComparison.OrdinalIgnoreCase))
                        { isDrv = true; break; }

                    if (isDrv && !string.IsNullOrWhiteSpace(title))
                        driverUpdateTitles.Add(title);
                }
                catch { }
            }

            return (wu, driverUpdateTitles);
        }

        // ── WMI driver list ───────────────────────────────────────────────────
        private static List<(string DeviceName, string Version)> GetInstalledDrivers()
        {
            var list = new List<(string, string)>();
            // Rows with a null DeviceName are filtered out in the query, and names that are blank
            // after trimming are dropped below.
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceName, DriverVersion, DeviceClass FROM Win32_PnPSignedDriver WHERE DeviceName IS NOT NULL");

            foreach (ManagementObject obj in searcher.Get())
            {
                string name    = obj["DeviceName"]?.ToString()?.Trim() ?? "";
                string version = obj["DriverVersion"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(name))
                    list.Add((name, string.IsNullOrWhiteSpace(version) ? "-" : version));
            }
            return list;
        }

        private static DriverCheckItem BuildDriverItem(
            string displayName,
            List<(string DeviceName, string Version)> installedDrivers,
            List<string> driverUpdateTitles,
            string[] matchKeywords)
        {
            var item = new DriverCheckItem { Name = displayName };

            // The first device in WMI result order whose name contains any keyword wins. Short
            // keywords such as "Net" or "PCI" can match unrelated devices.
            var installed = installedDrivers.FirstOrDefault(d =>
                matchKeywords.Any(k => d.DeviceName.Contains(k, StringComparison.OrdinalIgnoreCase)));

            if (installed.DeviceName != null)
                item.InstalledVersion = installed.Version;

            // A matching pending title takes precedence over the installed match. For example, a
            // Bluetooth title with no installed Bluetooth device gives UpdateAvailable while
            // InstalledVersion stays unset.
            bool hasUpdate = driverUpdateTitles.Any(title =>
                matchKeywords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase)));

            if (hasUpdate)
            {
                item.Status        = DriverUpdateStatus.UpdateAvailable;
                item.LatestVersion = "Available via Windows Update";
            }
            else if (installed.DeviceName != null)
            {
                // UpToDate here only means that a device matched and no pending driver title
                // matched.
                item.Status = DriverUpdateStatus.UpToDate;
            }
            else
            {
                item.Status = DriverUpdateStatus.Unknown;
            }

            return item;
        }

        // ── Firmware / BIOS ───────────────────────────────────────────────────
        private static FirmwareStatus GetFirmwareStatus()
        {
            var fw = new FirmwareStatus();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");

            foreach (ManagementObject obj in searcher.Get())
            {
                // If WMI returns several BIOS rows, the values from the last row overwrite the
                // earlier ones.
                fw.Manufacturer     = obj["Manufacturer"]?.ToString()?.Trim() ?? "-";
                fw.InstalledVersion = obj["SMBIOSBIOSVersion"]?.ToString()?.Trim() ?? "-";

                string? rawDate = obj["ReleaseDate"]?.ToString();
                // The first eight characters are read as year, month and day and joined with
                // hyphens. A shorter or blank value leaves ReleaseDate at its default.
                if (!string.IsNullOrWhiteSpace(rawDate) && rawDate.Length >= 8)
                    fw.ReleaseDate = $"{rawDate[..4]}-{rawDate[4..6]}-{rawDate[6..8]}";
            }
            return fw;
        }
    }
}
