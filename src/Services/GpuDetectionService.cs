/*
 * Enumerates graphics adapters through a DXGI factory, copying each adapter's description into a
 * tuple list and disposing each adapter and the factory before any filtering happens. Software
 * adapters and the basic render adapter are dropped, the rest are sorted by dedicated video
 * memory, and each becomes a GpuInfo. Null means DXGI failed or found no hardware adapter, which
 * the caller takes as the cue to use WMI.
 */
using Vortice.DXGI;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Reliable GPU + VRAM detection using DXGI adapter memory counters.
/// Works for NVIDIA (RTX/GTX), AMD Radeon/RX, and Intel Arc/UHD/Iris across Windows 10/11.
/// </summary>
public static class GpuDetectionService
{
    public static List<Models.GpuInfo>? TryGetGpusViaDxgi()
    {
        var adapters = new List<(string Name, uint VendorId, ulong DedicatedBytes, ulong DedicatedSystemBytes, ulong SharedBytes, bool IsSoftware)>();

        IDXGIFactory1? factory = null;
        try
        {
            factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            if (factory == null)
                return null;

            var index = 0u;
            // Indices are tried from 0 upward, and the first failing index marks the end of the
            // adapter list.
            while (true)
            {
                var hr = factory.EnumAdapters1(index, out var adapter);
                if (hr.Failure || adapter == null)
                    break;

                using (adapter)
                {
                    var desc = adapter.Description1;
                    const uint DXGI_ADAPTER_FLAG_SOFTWARE = 2;
                    // Flags is tested against the software-adapter bit so that software renderers
                    // can be excluded below.
                    var isSoftware = ((uint)desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0;

                    adapters.Add((
                        desc.Description?.Trim() ?? "-",
                        desc.VendorId,
                        ToULong(desc.DedicatedVideoMemory),
                        ToULong(desc.DedicatedSystemMemory),
                        ToULong(desc.SharedSystemMemory),
                        isSoftware));
                }

                index++;
            }
        }
        catch
        {
            // Any exception discards the adapters gathered so far, and the finally block still
            // disposes the factory.
            return null;
        }
        finally
        {
            factory?.Dispose();
        }

        var hardware = adapters
            .Where(a => !a.IsSoftware &&
                        !a.Name.Contains("Microsoft Basic Render", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (hardware.Count == 0)
            return null;

        // Highest dedicated memory first (discrete NVIDIA/AMD cards beat Intel iGPU shared memory).
        var sorted = hardware.OrderByDescending(a => a.DedicatedBytes).ToList();
        var results = new List<Models.GpuInfo>();

        foreach (var a in sorted)
        {
            // The threshold is 536870912 bytes: an adapter with 128 MiB of dedicated memory is
            // Integrated, and one with 8 GiB is Dedicated.
            var gpuType = a.DedicatedBytes >= 512UL * 1024 * 1024 // 512 MiB+ = real discrete VRAM
                ? "Dedicated"
                : "Integrated";

            // Zero dedicated memory shows as "-"; the list keeps the descending memory order, so
            // the first entry has the most dedicated memory.
            results.Add(new Models.GpuInfo
            {
                Name = a.Name,
                Manufacturer = MapVendorIdToName(a.VendorId),
                VramText = a.DedicatedBytes > 0 ? FormatBytesGb(a.DedicatedBytes) : "-",
                GpuType = gpuType
            });
        }

        return results;
    }

    /// <summary>
    /// Any vendor ID not listed here maps to "Unknown".
    /// </summary>
    private static string MapVendorIdToName(uint vendorId) => vendorId switch
    {
        0x10DE => "NVIDIA",
        0x1002 => "AMD",
        0x8086 => "Intel",
        0x13B5 => "ARM",
        0x5143 => "Qualcomm",
        _ => "Unknown"
    };

    private static ulong ToULong(nuint value) => (ulong)value;

    /// <summary>
    /// Rounds to whole GiB with Math.Round, so 6442450944 bytes gives "6 GB".
    /// </summary>
    private static string FormatBytesGb(ulong bytes) =>
        $"{Math.Round(bytes / 1024.0 / 1024 / 1024)} GB";
}
