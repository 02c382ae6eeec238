/*
 * Defines the settings object, whose property initializers give the defaults for language, theme,
 * accent, window placement and disabled operations. It also defines a separate record that
 * describes an available app version.
 */
using System;
using System.Collections.Generic;

namespace WindowsMaintenanceTool.Models
{
    public class AppSettings
    {
        public string Language { get; set; } = "ar";
        public string Theme { get; set; } = "Dark";

        public string AccentColor { get; set; } = "Purple";

        public double WindowWidth { get; set; } = 1000;
        public double WindowHeight { get; set; } = 680;
        public double WindowLeft { get; set; } = 100;
        public double WindowTop { get; set; } = 100;
        public bool WindowMaximized { get; set; } = false;
        public List<string> DisabledOperations { get; set; } = new();

        /// <summary>
        /// This is kept as a string rather than a DateTime, and it stays null until something
        /// assigns it.
        /// </summary>
        public string? LastAppUpdateCheckUtc { get; set; }
    }

    public class AppVersionInfo
    {
        public string Version { get; set; } = "";
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotesUrl { get; set; }
        public string? Notes { get; set; }
        public DateTime PublishedAtUtc { get; set; }
    }
}
