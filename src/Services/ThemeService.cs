/*
 * Swaps the application's theme by removing every merged dictionary whose source names either
 * theme file and then inserting the selected one.
 */
using System;
using System.Linq;
using System.Windows;

namespace WindowsMaintenanceTool.Services;

public static class ThemeService
{
    public static void ApplyStartupTheme(string themeName)
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        // Walking backwards keeps the remaining indices valid while RemoveAt shifts later entries
        // down.
        for (int i = app.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            var dict = app.Resources.MergedDictionaries[i];
            if (dict.Source != null &&
                (dict.Source.OriginalString.Contains("DarkTheme.xaml") ||
                 dict.Source.OriginalString.Contains("LightTheme.xaml")))
            {
                app.Resources.MergedDictionaries.RemoveAt(i);
            }
        }

        // Any name other than "Light" selects the dark theme.
        var uri = themeName == "Light"
            ? new Uri("Themes/LightTheme.xaml", UriKind.Relative)
            : new Uri("Themes/DarkTheme.xaml", UriKind.Relative);

        // Inserted first, where WPF gives it the lowest priority among merged dictionaries, so
        // later dictionaries can override its keys.
        app.Resources.MergedDictionaries.Insert(0, new ResourceDictionary { Source = uri });
    }
}
