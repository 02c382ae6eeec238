/*
 * Shows the program's name and version, and lets the user ask the server whether a newer version
 * exists. The constructor fills the labels from LocalizationService and shows when the last check
 * happened. The check button calls AppUpdateService.CheckAsync and shows the outcome. It reveals
 * the download button only when a newer version came with a download address, which that button
 * then opens. The last check time is read from the same settings object that CheckAsync updates.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;

namespace WindowsMaintenanceTool
{
    /// <summary>
    /// The program's name and version, and the check for a newer version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Set after each check and non-blank only when an update is available, which is also the
        /// only time the download button is visible.
        /// </summary>
        private string? _downloadUrl;

        public AboutWindow(AppSettings settings)
        {
            InitializeComponent();

            Loaded += (_, _) => GlassWindowEffects.ApplyDarkChrome(this);

            _settings = settings;

            var loc = LocalizationService.Instance;
            TitleText.Text = loc["AboutWindowTitle"];
            AppInfoSectionText.Text = loc["AboutAppInfoSection"];
            ProgramNameLabel.Text = loc["AboutProgramName"];
            ProgramNameText.Text = loc["AppTitle"];
            CurrentVersionLabel.Text = loc["AboutCurrentVersionLabel"];
            CurrentVersionText.Text = AppUpdateService.CurrentVersion.ToString(3);
            UpdatesSectionText.Text = loc["AboutProgramUpdatesSection"];
            LatestVersionLabel.Text = loc["AppUpdateLatestVersion"];
            LastCheckedLabel.Text = loc["AppUpdateLastChecked"];
            CheckUpdateBtn.Content = loc["AppUpdateCheckButton"];
            DownloadUpdateBtn.Content = loc["AboutDownloadUpdate"];
            CloseBtn.Content = loc["AboutCloseBtn"];
            ShowLastChecked();
        }

        private void ShowLastChecked()
        {
            // RoundtripKind keeps the UTC kind of the stored "o" timestamp, so ToLocalTime shifts
            // it to local time; a null or unparsable value shows the never-checked text instead.
            LastCheckedText.Text = DateTime.TryParse(_settings.LastAppUpdateCheckUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var checkedUtc)
                ? checkedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : LocalizationService.Instance["AppUpdateNeverChecked"];
        }

        private async void CheckUpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            var loc = LocalizationService.Instance;
            // Disabled until the answer arrives, so a second check cannot overlap; the download
            // button stays hidden unless this check finds an update.
            CheckUpdateBtn.IsEnabled = false;
            DownloadUpdateBtn.Visibility = Visibility.Collapsed;
            UpdateStatusText.Text = loc["AppUpdateChecking"];

            var (statusKey, latest) = await AppUpdateService.CheckAsync(_settings);

            UpdateStatusText.Text = loc[statusKey];
            if (latest != null) LatestVersionText.Text = latest.Version;
            // Offered only when the server names a newer version and where to get it.
            _downloadUrl = statusKey == "AppUpdateAvailable" ? latest?.DownloadUrl : null;
            if (!string.IsNullOrWhiteSpace(_downloadUrl)) DownloadUpdateBtn.Visibility = Visibility.Visible;
            // Refreshed because a check that got an answer has just stored a new time in
            // _settings.
            ShowLastChecked();
            CheckUpdateBtn.IsEnabled = true;
        }

        private void DownloadUpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the download in the user's browser.
            try { Process.Start(new ProcessStartInfo(_downloadUrl!) { UseShellExecute = true }); } catch { }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove throws when the button is no longer down; together, the check and the catch
            // keep such a drag from crashing the window.
            try { DragMove(); } catch { }
        }
    }
}
