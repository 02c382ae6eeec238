/*
 * Tests that SettingsService saves and loads settings and falls back to defaults, and that
 * LocalizationService switches language and looks texts up. The settings tests read and write
 * settings.json in the folder TestEnvironment points the application data path to, never the
 * user's real one. The language tests change the shared singleton and set it back to Arabic
 * afterwards.
 */
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using Xunit;

namespace WindowsMaintenanceTool.Tests;

public class SettingsAndLocalizationTests
{
    /// <summary>
    /// This is the file Save writes and Load reads; the malformed-file test writes into it
    /// directly.
    /// </summary>
    private static string SettingsFile => Path.Combine(TestEnvironment.SettingsFolder, "settings.json");

    [Fact]
    public void Saved_settings_load_back()
    {
        var saved = new AppSettings
        {
            Language = "en", Theme = "Light", AccentColor = "Green", WindowWidth = 1234, WindowLeft = 40,
            WindowMaximized = true, DisabledOperations = { "SFC", "CLEAN_PREFETCH" }, LastAppUpdateCheckUtc = "2026-12-13T10:00:00.0000000Z",
        };

        SettingsService.Save(saved);
        var loaded = SettingsService.Load();

        // All scalar fields are checked in one assert; the list is left out because tuple equality
        // would compare the two list instances by reference.
        Assert.Equal(
            (saved.Language, saved.Theme, saved.AccentColor, saved.WindowWidth, saved.WindowLeft, saved.WindowMaximized, saved.LastAppUpdateCheckUtc),
            (loaded.Language, loaded.Theme, loaded.AccentColor, loaded.WindowWidth, loaded.WindowLeft, loaded.WindowMaximized, loaded.LastAppUpdateCheckUtc));
        Assert.Equal(saved.DisabledOperations, loaded.DisabledOperations);
    }

    /// <summary>
    /// A syntax error, the JSON null literal and a string where a number belongs must each give
    /// defaults rather than throw.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"WindowWidth\": \"wide\"}")]
    public void A_malformed_settings_file_gives_the_defaults(string content)
    {
        File.WriteAllText(SettingsFile, content);

        var loaded = SettingsService.Load();

        // The defaults are Arabic, Dark, Purple and a width of 1000.
        Assert.Equal(("ar", "Dark", "Purple", 1000.0), (loaded.Language, loaded.Theme, loaded.AccentColor, loaded.WindowWidth));
        // Removes the file so later Load calls do not read the malformed content.
        File.Delete(SettingsFile);
    }

    [Fact]
    public void Switching_the_language_switches_every_text()
    {
        var loc = LocalizationService.Instance;
        try
        {
            loc.SetLanguage("en");
            Assert.Equal(("en", "Ready"), (loc.CurrentLanguage, loc["StatusReady"]));

            // Anything but "ar" or "en" falls back to Arabic.
            loc.SetLanguage("en-US");
            // CurrentLanguage also reports ar, so "en-US" is not matched by its "en" prefix.
            Assert.Equal(("ar", "جاهز"), (loc.CurrentLanguage, loc["StatusReady"]));
        }
        finally
        {
            loc.SetLanguage("ar");
        }
    }

    [Fact]
    public void Texts_are_formatted_and_an_unknown_key_shows_itself()
    {
        var loc = LocalizationService.Instance;
        loc.SetLanguage("en");
        try
        {
            // The arguments fill the English template's placeholders in order: the name, then the
            // duration.
            Assert.Equal("Completed: SFC Scan (Duration: 00:01:05)", loc.Get("OperationCompleted", "SFC Scan", "00:01:05"));
            Assert.Equal("NoSuchText", loc["NoSuchText"]);
            // With no arguments, an unknown key comes back unchanged, braces included, instead of
            // being formatted.
            Assert.Equal("NoSuchText {0}", loc.Get("NoSuchText {0}"));
        }
        finally
        {
            loc.SetLanguage("ar");
        }
    }
}
