using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Activates a key with the licence server for this device and checks the stored licence again
/// at every start. The licence is kept as license.json beside the settings, written only after the
/// server accepted a key.
/// </summary>
public static class ActivationService
{
    public enum RevalidationOutcome
    {
        NotActivated,
        RevalidatedOk,
        OfflineGraceAllowed,
        Disabled,
        Blocked,
        NotFoundOnServer,
        HardwareMismatch,
        RequiresOnlineValidation
    }

    /// <summary>
    /// How long after the last successful validation the program still starts while the server
    /// can't be reached.
    /// </summary>
    public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly string LicenseFilePath = Path.Combine(SettingsService.SettingsDirectory, "license.json");

    /// <summary>
    /// Read from WMI once: the start check, the activation window and the activation all use it.
    /// </summary>
    private static readonly Lazy<string> DeviceId = new(ComputeDeviceId);

    public static string GetDeviceId() => DeviceId.Value;

    /// <summary>
    /// A SHA-256 hex hash of this machine's name and of the hardware identifiers WMI gives, so the
    /// same machine always gets the same ID.
    /// </summary>
    private static string ComputeDeviceId()
    {
        var parts = new List<string> { Environment.MachineName };
        var sources = new[]
        {
            ("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
            ("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
            ("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
        };

        foreach (var (query, property) in sources)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject obj in searcher.Get())
                    parts.Add(obj[property]?.ToString()?.Trim() ?? "");
            }
            catch
            {
                // WMI missing or refusing: the identifiers that could be read still make the ID.
            }
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))));
    }

    /// <summary>
    /// Sends the key and this device's ID to the server. On failure ErrorKey names the
    /// ActivationError* text to show.
    /// </summary>
    public static async Task<(bool Success, string? ErrorKey)> ActivateAsync(string key)
    {
        if (!ServerConfig.IsConfigured)
            return (false, "ActivationErrorNotConfigured");

        var deviceId = GetDeviceId();
        var status = await PostAsync("/api/activate", key, deviceId).ConfigureAwait(false);
        switch (status)
        {
            case "ok":
                var now = DateTime.UtcNow;
                SaveLicense(new LicenseInfo
                {
                    ActivationKey = key,
                    HardwareId = deviceId,
                    ActivatedAtUtc = now,
                    LastSuccessfulValidationUtc = now,
                });
                return (true, null);
            case null: return (false, "ActivationErrorNetwork");
            case "used": return (false, "ActivationErrorUsed");
            case "blocked": return (false, "ActivationErrorBlocked");
            case "disabled": return (false, "ActivationErrorDisabled");
            case "not_found": return (false, "ActivationErrorNotFound");
            case "hardware_mismatch": return (false, "ActivationErrorHardwareMismatch");
            default: return (false, "ActivationErrorInvalid");
        }
    }

    /// <summary>
    /// Checks the stored licence: its device, then the server. While the server can't be reached,
    /// the program starts only within the grace period after the last successful validation.
    /// </summary>
    public static async Task<RevalidationOutcome> EnsureActivatedAsync()
    {
        var license = LoadLicense();
        if (license == null)
            return RevalidationOutcome.NotActivated;
        if (license.HardwareId != GetDeviceId())
            return RevalidationOutcome.HardwareMismatch;

        var status = ServerConfig.IsConfigured
            ? await PostAsync("/api/validate", license.ActivationKey, license.HardwareId).ConfigureAwait(false)
            : null;
        switch (status)
        {
            case "ok":
                license.LastSuccessfulValidationUtc = DateTime.UtcNow;
                SaveLicense(license);
                return RevalidationOutcome.RevalidatedOk;
            case "blocked": return RevalidationOutcome.Blocked;
            case "disabled": return RevalidationOutcome.Disabled;
            case "not_found": return RevalidationOutcome.NotFoundOnServer;
            case "hardware_mismatch": return RevalidationOutcome.HardwareMismatch;
            case null:
                var now = DateTime.UtcNow;
                // A validation time in the future is not trusted.
                return license.LastSuccessfulValidationUtc is { } last && last <= now && now - last <= OfflineGracePeriod
                    ? RevalidationOutcome.OfflineGraceAllowed
                    : RevalidationOutcome.RequiresOnlineValidation;
            default: return RevalidationOutcome.NotActivated;
        }
    }

    /// <summary>
    /// Posts {"key", "hardwareId"} and returns the "status" of the answer, or null when the server
    /// can't be reached or gives no such answer.
    /// </summary>
    private static async Task<string?> PostAsync(string path, string key, string hardwareId)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(
                ServerConfig.ActivationServerBaseUrl.TrimEnd('/') + path, new { key, hardwareId }).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return doc.RootElement.GetProperty("status").GetString();
        }
        catch
        {
            return null;
        }
    }

    private static LicenseInfo? LoadLicense()
    {
        try
        {
            return File.Exists(LicenseFilePath)
                ? JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(LicenseFilePath))
                : null;
        }
        catch
        {
            // An unreadable licence counts as none.
            return null;
        }
    }

    private static void SaveLicense(LicenseInfo license)
    {
        Directory.CreateDirectory(SettingsService.SettingsDirectory);
        File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true }));
    }
}
