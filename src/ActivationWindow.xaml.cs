/*
 * Asks for a licence key and activates it for this device through ActivationService.ActivateAsync,
 * showing the device ID so the user can copy it. Progress and errors share one status line.
 * Success sets ActivationSucceeded and closes the dialog with a true result; Exit closes it with
 * false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsMaintenanceTool.Services;

namespace WindowsMaintenanceTool
{
    /// <summary>
    /// Shown at start while this device has no valid licence: the user enters a key, which the
    /// licence server must accept before the main window opens.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        public bool ActivationSucceeded { get; private set; }

        /// <summary>
        /// A non-null errorText is shown at once, in the error colour, before the user has entered
        /// anything.
        /// </summary>
        public ActivationWindow(string? errorText)
        {
            InitializeComponent();

            Loaded += (_, _) => GlassWindowEffects.ApplyDarkChrome(this);

            var loc = LocalizationService.Instance;
            Title = loc["ActivationTitle"];
            TitleText.Text = loc["ActivationTitle"];
            SubtitleText.Text = loc["ActivationSubtitle"];
            DeviceIdLabel.Text = loc["ActivationDeviceId"];
            CopyBtn.Content = loc["ActivationCopy"];
            KeyLabel.Text = loc["ActivationKeyLabel"];
            ActivateBtn.Content = loc["ActivationActivateBtn"];
            ExitBtn.Content = loc["ActivationExitBtn"];
            // The first call reads WMI and hashes the identifiers; later calls reuse the stored
            // value.
            DeviceIdText.Text = ActivationService.GetDeviceId();

            if (errorText != null) ShowStatus(errorText, "ErrorBrush");
        }

        private void ShowStatus(string text, string brushKey)
        {
            StatusText.Text = text;
            // A resource reference rather than a fixed brush, so the text colour follows the named
            // resource if it is replaced.
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            StatusText.Visibility = Visibility.Visible;
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard can be held by another program for a moment; copying is not worth a crash.
            try { Clipboard.SetText(DeviceIdText.Text); } catch { }
        }

        private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            var loc = LocalizationService.Instance;
            // Disabled during the request so only one activation runs at a time; it is turned back
            // on only after a failure.
            ActivateBtn.IsEnabled = false;
            ShowStatus(loc["ActivationConnecting"], "TextSecondaryBrush");

            var (success, errorKey) = await ActivationService.ActivateAsync(KeyBox.Text.Trim());
            if (success)
            {
                ActivationSucceeded = true;
                // Setting DialogResult closes the dialog, and the caller of ShowDialog reads true
                // as success.
                DialogResult = true;
                return;
            }

            // ActivateAsync always returns an error key whenever success is false, so the key is
            // never null here.
            ShowStatus(loc[errorKey!], "ErrorBrush");
            ActivateBtn.IsEnabled = true;
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
        }
    }
}
