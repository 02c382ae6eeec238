/*
 * Tests activation, the licence check at start and the update check against a license.json in the
 * test settings folder. Tests that create a server object get HTTP answers; the others reach no
 * server. Each licence test writes or deletes the file first, because ActivationService reads it
 * on every call.
 */
using System.Text.Json;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using Xunit;
using Outcome = WindowsMaintenanceTool.Services.ActivationService.RevalidationOutcome;

namespace WindowsMaintenanceTool.Tests;

public class ActivationAndAppUpdateTests
{
    private static string LicenseFile => Path.Combine(TestEnvironment.SettingsFolder, "license.json");

    /// <summary>
    /// Writes the licence directly, without activation, so each test chooses the device ID and the
    /// last validation time.
    /// </summary>
    private static void StoreLicense(string hardwareId, DateTime? lastValidationUtc)
    {
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new LicenseInfo
        {
            ActivationKey = "TEST-KEY", HardwareId = hardwareId, ActivatedAtUtc = DateTime.UtcNow.AddDays(-30), LastSuccessfulValidationUtc = lastValidationUtc,
        }));
    }

    [Fact]
    public async Task The_stand_in_server_refuses_a_key_and_nothing_is_saved()
    {
        // Removes any licence left by another test, so the check below proves that ActivateAsync
        // saved nothing.
        File.Delete(LicenseFile);
        using var server = new StandInServer();

        var (success, errorKey) = await ActivationService.ActivateAsync("ABCD-EFGH-1234");

        // ActivationErrorInvalid comes from the default branch: the server answered with a status
        // that none of the named cases match.
        Assert.Equal((false, "ActivationErrorInvalid"), (success, errorKey));
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public async Task An_unreachable_server_gives_the_network_error()
    {
        var (success, errorKey) = await ActivationService.ActivateAsync("ABCD-EFGH-1234");

        // The network error comes only after ServerConfig.IsConfigured passed and PostAsync caught
        // a failure, so these tests run with a configured address that nothing serves.
        Assert.Equal((false, "ActivationErrorNetwork"), (success, errorKey));
    }

    [Fact]
    public async Task Without_a_stored_licence_the_program_is_not_activated()
    {
        File.Delete(LicenseFile);

        Assert.Equal(Outcome.NotActivated, await ActivationService.EnsureActivatedAsync());
    }

    [Fact]
    public async Task A_licence_stored_for_another_device_is_a_hardware_mismatch()
    {
        // This 16-character ID can never equal the 64-hex-character SHA-256 device ID, and the
        // hardware check runs before any server call.
        StoreLicense("0123456789ABCDEF", DateTime.UtcNow);

        Assert.Equal(Outcome.HardwareMismatch, await ActivationService.EnsureActivatedAsync());
        File.Delete(LicenseFile);
    }

    [Fact]
    public async Task The_stand_in_server_does_not_know_a_stored_licence()
    {
        // The real device ID passes the hardware check, so the outcome comes from the server's
        // not_found status.
        StoreLicense(ActivationService.GetDeviceId(), DateTime.UtcNow);
        using var server = new StandInServer();

        Assert.Equal(Outcome.NotFoundOnServer, await ActivationService.EnsureActivatedAsync());
        File.Delete(LicenseFile);
    }

    /// <summary>
    /// With no server, PostAsync yields null. A validation 8 days ago exceeds the 7-day grace
    /// period, 1 day ago is within it, and 30 days ahead fails the last &lt;= now check.
    /// </summary>
    [Theory]
    [InlineData(-8, Outcome.RequiresOnlineValidation)]
    [InlineData(-1, Outcome.OfflineGraceAllowed)]
    [InlineData(30, Outcome.RequiresOnlineValidation)]
    public async Task With_the_server_unreachable_only_a_recent_validation_lets_the_program_start(int validatedDaysFromNow, Outcome expected)
    {
        StoreLicense(ActivationService.GetDeviceId(), DateTime.UtcNow.AddDays(validatedDaysFromNow));

        Assert.Equal(expected, await ActivationService.EnsureActivatedAsync());
        File.Delete(LicenseFile);
    }

    [Fact]
    public async Task The_update_check_compares_the_servers_version_with_this_one_and_records_the_check()
    {
        var latestFile = Path.Combine(TestEnvironment.NewFolder(), "latest.json");
        File.WriteAllText(latestFile, "{\"Version\": \"99.1.0\", \"DownloadUrl\": \"https://example.com/setup.exe\"}");
        using var server = new StandInServer(latestFile);
        var settings = new AppSettings();

        var (status, latest) = await AppUpdateService.CheckAsync(settings);
        Assert.Equal(("AppUpdateAvailable", "https://example.com/setup.exe"), (status, latest?.DownloadUrl));
        Assert.True(DateTime.UtcNow - DateTime.Parse(settings.LastAppUpdateCheckUtc!).ToUniversalTime() < TimeSpan.FromMinutes(1));
        Assert.Equal(settings.LastAppUpdateCheckUtc, SettingsService.Load().LastAppUpdateCheckUtc);

        // The lowercase "version" still binds because the Web defaults match property names
        // case-insensitively; an equal version is not greater, so the check reports up to date.
        File.WriteAllText(latestFile, $"{{\"version\": \"{AppUpdateService.CurrentVersion}\"}}");
        Assert.Equal("AppUpdateUpToDate", (await AppUpdateService.CheckAsync(settings)).StatusKey);
    }

    [Fact]
    public async Task An_unreachable_update_server_fails_the_check_and_records_nothing()
    {
        var settings = new AppSettings();

        var (status, latest) = await AppUpdateService.CheckAsync(settings);

        Assert.Equal(("AppUpdateCheckFailed", null), (status, latest));
        // The check time is written only after a successful parse, so a failed check leaves it
        // null.
        Assert.Null(settings.LastAppUpdateCheckUtc);
    }
}
