/*
 * Persists AppSettings as indented JSON in settings.json under the roaming application-data
 * folder, and never lets a read or write failure reach the caller. Load falls back to default
 * settings when the file is missing, unreadable or not valid JSON.
 */
using System;
using System.IO;
using System.Text.Json;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

public static class SettingsService
{
    internal static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WindowsMaintenanceTool");

    private static readonly string SettingsFilePath = Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(SettingsFilePath);
            // A file that holds the JSON literal null deserializes to null, which also falls back
            // to defaults.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // Creating the folder first lets the first save succeed on a fresh profile.
            if (!Directory.Exists(SettingsDirectory))
            {
                Directory.CreateDirectory(SettingsDirectory);
            }

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // Settings persistence failure should never break the app.
        }
    }
}
