using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// The accent colours the user can pick in Settings. The chosen one is put into the application's
/// resources as AccentBrush, which the pages and styles read through DynamicResource.
/// </summary>
public static class AccentColorService
{
    private const string DefaultKey = "Purple";

    /// <summary>
    /// Each key matches a LocalizationService text named "AccentColor" + Key.
    /// </summary>
    public static readonly (string Key, Color Color)[] Palette =
    {
        ("Purple", Color.FromRgb(0x8B, 0x5C, 0xF6)),
        ("Pink", Color.FromRgb(0xEC, 0x48, 0x99)),
        ("DarkBlue", Color.FromRgb(0x25, 0x63, 0xEB)),
        ("DarkRed", Color.FromRgb(0xB9, 0x1C, 0x1C)),
        ("Green", Color.FromRgb(0x22, 0xC5, 0x5E)),
        ("Yellow", Color.FromRgb(0xEA, 0xB3, 0x08)),
        ("Cyan", Color.FromRgb(0x06, 0xB6, 0xD4)),
    };

    public static void ApplyStartupAccent(string key) => ApplyAccent(key);

    /// <summary>
    /// Replacing the resource makes every DynamicResource reference repaint at once.
    /// </summary>
    public static void ApplyAccentLive(string key) => ApplyAccent(key);

    private static void ApplyAccent(string key)
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        // An unknown key falls back to the default colour.
        var entry = Palette.FirstOrDefault(p => p.Key == key);
        var color = entry.Key != null ? entry.Color : Palette.First(p => p.Key == DefaultKey).Color;
        app.Resources["AccentBrush"] = new SolidColorBrush(color);
    }
}
