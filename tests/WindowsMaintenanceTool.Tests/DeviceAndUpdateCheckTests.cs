/*
 * Checks the device snapshot, the full update scan and the GPU driver check in an environment
 * where WMI and the Windows Update check give nothing. Each test asserts the values the services
 * fall back to.
 */
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using Xunit;

namespace WindowsMaintenanceTool.Tests;

public class DeviceAndUpdateCheckTests
{
    [Fact]
    public void The_device_snapshot_reads_what_this_machine_offers()
    {
        var snapshot = DeviceInfoService.GetSnapshot();

        Assert.Equal(Environment.MachineName, snapshot.DeviceName);
        Assert.Equal(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", snapshot.SystemType);
        // Only fixed drives that are ready count, so the snapshot must list exactly that many
        // disks.
        var fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToList();
        Assert.Equal(fixedDrives.Count, snapshot.Disks.Count);
        Assert.All(snapshot.Disks, d => Assert.InRange(d.UsedPercent, 0, 100));
        // WMI is not here: those sections keep their placeholders.
        Assert.Equal("-", snapshot.Cpu.Name);
    }

    [Fact]
    public async Task The_update_check_reports_a_failed_Windows_Update_check_and_nothing_to_update()
    {
        // A failed Windows Update check marks the snapshot as having an error, but it counts
        // nothing as needing an update, and the device is still rated Excellent.
        var snapshot = await UpdateCheckService.RunFullScanAsync();

        Assert.True(snapshot.HasError);
        Assert.False(snapshot.WindowsUpdate.CheckSucceeded);
        Assert.Equal(0, snapshot.ItemsNeedingUpdateCount);
        Assert.Equal(OverallDeviceStatus.Excellent, snapshot.OverallStatus);
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 4070", "NVIDIA")]
    [InlineData("AMD Radeon RX 7800 XT", "AMD")]
    [InlineData("Intel(R) UHD Graphics 770", "Intel")]
    [InlineData("Matrox G200eW3", "Unknown")]
    public void The_GPU_vendor_is_told_from_the_name(string gpuName, string vendor)
    {
        // A name that contains no known vendor, such as the Matrox one, maps to Unknown.
        Assert.Equal(vendor, GpuDriverUpdateService.DetectVendor(gpuName));
    }

    [Theory]
    [InlineData("27.20.100.9466", true, DriverUpdateStatus.UpdateAvailable)]
    [InlineData("27.20.100.9466", false, DriverUpdateStatus.UpToDate)]
    [InlineData("-", false, DriverUpdateStatus.NotDetected)]
    public async Task An_unknown_vendor_falls_back_to_Windows_Update(string installed, bool windowsUpdateHasMatch, DriverUpdateStatus expected)
    {
        // For an unknown vendor the status follows the installed version and the Windows Update
        // match: a match means an update is available, no match means up to date, and "-" means no
        // driver was detected.
        var result = await GpuDriverUpdateService.CheckAsync("Matrox G200eW3", installed, windowsUpdateHasMatch);

        Assert.Equal(expected, result.Status);
        Assert.Equal(GpuDriverUpdateService.CheckMethod.WindowsUpdateFallback, result.Method);
    }
}
