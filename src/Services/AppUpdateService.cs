using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Asks the server named by ServerConfig for the newest version of the program.
/// </summary>
public static class AppUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Version CurrentVersion => typeof(AppUpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>
    /// Returns the key of the AppUpdate* text for the outcome and, when the server answered, the
    /// version it offers. A check that got an answer is recorded in the settings, which are saved.
    /// </summary>
    public static async Task<(string StatusKey, AppVersionInfo? Latest)> CheckAsync(AppSettings settings)
    {
        if (!ServerConfig.IsConfigured)
            return ("AppUpdateNotConfigured", null);

        AppVersionInfo? latest;
        Version? latestVersion;
        try
        {
            var json = await Http.GetStringAsync(ServerConfig.ActivationServerBaseUrl.TrimEnd('/') + "/api/app/latest").ConfigureAwait(false);
            latest = JsonSerializer.Deserialize<AppVersionInfo>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (latest == null || !Version.TryParse(latest.Version, out latestVersion))
                return ("AppUpdateCheckFailed", null);
        }
        catch
        {
            // Unreachable server, an error status or an answer that is not an AppVersionInfo.
            return ("AppUpdateCheckFailed", null);
        }

        settings.LastAppUpdateCheckUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        SettingsService.Save(settings);
        return (latestVersion > CurrentVersion ? "AppUpdateAvailable" : "AppUpdateUpToDate", latest);
    }
}
