/*
 * Hosts the main window of a maintenance tool. Each button starts one MaintenanceService task, and
 * "Run All" runs every enabled task from a shared registry in sequence. Both paths share the busy
 * flag, the cancellation source and the last report, and they reset these in their finally blocks.
 * Service log lines are passed to the UI thread and appended to the log box. The last report can
 * be saved as text or HTML. Window size, position and language are restored from settings at
 * startup and written back on change or close.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using WindowsMaintenanceTool.Views;

namespace WindowsMaintenanceTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor and then changed in place by the language toggle, the
        /// settings window and the closing handler. Each of these persists it through
        /// SettingsService.Save.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly MaintenanceService _maintenanceService = new();
        /// <summary>
        /// Exists only while a single operation or a Run All is active. It is created at the start
        /// and disposed and nulled in finally. The Cancel button and the closing handler cancel
        /// through it with ?., so null means nothing to cancel.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Replaced by each single operation or Run All that finishes without throwing, failed or
        /// cancelled results included. It stays null until then, which SaveReportButton_Click
        /// checks.
        /// </summary>
        private MaintenanceReport? _lastReport;
        /// <summary>
        /// The real re-entry guard for both runners and for the close prompt. Button enabling in
        /// SetBusy is only its visible side.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Created on the first visit to the device page and reused afterwards, so the page keeps
        /// its state between navigations.
        /// </summary>
        private DeviceInfoPage? _deviceInfoPage;

        // Operations registry for Run All + settings visibility
        private readonly List<(string Name, Button Button, Func<CancellationToken, Task<OperationResult>> Run)> _operations = new();

        public MainWindow()
        {
            // Must run first so that the named controls used by SetStatus and BuildOperationsList
            // exist.
            InitializeComponent();

            Loaded += (_, _) =>
            {
                // Dark title bar + Mica backdrop
                GlassWindowEffects.ApplyDarkChrome(this);
                GlassWindowEffects.ApplyMicaBackdrop(this);
            };

            // Assigned here because the field is readonly. RestoreWindowPlacement and
            // ApplyOperationVisibility both read it, so this load must come before them.
            _settings = SettingsService.Load();
            RestoreWindowPlacement();

            // OnLogLineReceived marshals each line through the Dispatcher, so the service can
            // raise this event from any thread.
            _maintenanceService.LogLineReceived += OnLogLineReceived;
            _maintenanceService.OverallProgressChanged += OnOverallProgressChanged;

            SetStatus(LocalizationService.Instance.Get("StatusReady"), StatusKind.Idle);
            // The registry must be filled before ApplyOperationVisibility walks it.
            BuildOperationsList();
            ApplyOperationVisibility();
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// The order of the Add calls is the order Run All executes in. The three folder paths are
        /// resolved once here, whereas the button handlers resolve them again on each click.
        /// </summary>
        private void BuildOperationsList()
        {
            // TEMP falls back to Path.GetTempPath() when unset. WINDIR falls back to a literal
            // Windows folder.
            string tempPath = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath();
            string winTempPath = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows", "Temp");
            string prefetchPath = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows", "Prefetch");

            _operations.Add(("SFC", SfcButton, _maintenanceService.RunSfcScanAsync));
            _operations.Add(("DISM_CHECK", DismCheckButton, _maintenanceService.RunDismCheckHealthAsync));
            _operations.Add(("DISM_SCAN", DismScanButton, _maintenanceService.RunDismScanHealthAsync));
            _operations.Add(("DISM_RESTORE", DismRestoreButton, _maintenanceService.RunDismRestoreHealthAsync));
            // The lambda captures the path resolved above and passes an id that matches the
            // registry name.
            _operations.Add(("CLEAN_TEMP", CleanTempButton, ct => _maintenanceService.CleanTempFolderAsync(tempPath, "CLEAN_TEMP", "Clean Temp", ct)));
            _operations.Add(("CLEAN_WIN_TEMP", CleanWinTempButton, ct => _maintenanceService.CleanTempFolderAsync(winTempPath, "CLEAN_WIN_TEMP", "Clean Windows Temp", ct)));
            _operations.Add(("CLEAN_PREFETCH", CleanPrefetchButton, ct => _maintenanceService.CleanTempFolderAsync(prefetchPath, "CLEAN_PREFETCH", "Clean Prefetch", ct)));
            _operations.Add(("FLUSH_DNS", FlushDnsButton, _maintenanceService.FlushDnsAsync));
            _operations.Add(("DISK_CLEANUP", DiskCleanupButton, _maintenanceService.RunDiskCleanupAsync));
            _operations.Add(("OPTIMIZE_DRIVES", OptimizeDrivesButton, _maintenanceService.RunOptimizeDrivesAsync));
            _operations.Add(("CLEAN_WER", CleanWerButton, _maintenanceService.CleanWindowsErrorReportingAsync));
            _operations.Add(("CLEAN_CRASH_DUMPS", CleanCrashDumpsButton, _maintenanceService.CleanCrashDumpsAsync));
            _operations.Add(("CLEAN_THUMBNAIL_CACHE", CleanThumbnailCacheButton, _maintenanceService.CleanThumbnailCacheAsync));
            _operations.Add(("CLEAN_DELIVERY_OPTIMIZATION", CleanDeliveryOptimizationButton, _maintenanceService.CleanDeliveryOptimizationCacheAsync));
        }

        /// <summary>
        /// Collapses each registered button whose name is in DisabledOperations and shows the rest.
        /// It runs at startup and again after the settings dialog closes, so changes appear without
        /// a restart.
        /// </summary>
        private void ApplyOperationVisibility()
        {
            foreach (var op in _operations)
            {
                op.Button.Visibility = _settings.DisabledOperations.Contains(op.Name)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        private enum StatusKind { Idle, Running, Success, Failed }

        private void SetStatus(string text, StatusKind kind)
        {
            StatusTextBlock.Text = text;
            // Cancelled runs pass Idle and get the secondary text brush. FindResource throws if a
            // key is absent from the resources.
            StatusDot.Fill = kind switch
            {
                StatusKind.Running => (Brush)FindResource("WarningBrush"),
                StatusKind.Success => (Brush)FindResource("SuccessBrush"),
                StatusKind.Failed => (Brush)FindResource("ErrorBrush"),
                _ => (Brush)FindResource("TextSecondaryBrush")
            };
        }

        /// <summary>
        /// Cancel is enabled exactly when the listed buttons are disabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            RunAllButton.IsEnabled = !busy;
            SfcButton.IsEnabled = !busy;
            DismCheckButton.IsEnabled = !busy;
            DismScanButton.IsEnabled = !busy;
            DismRestoreButton.IsEnabled = !busy;
            CleanTempButton.IsEnabled = !busy;
            CleanWinTempButton.IsEnabled = !busy;
            CleanPrefetchButton.IsEnabled = !busy;
            FlushDnsButton.IsEnabled = !busy;
            DiskCleanupButton.IsEnabled = !busy;
            OptimizeDrivesButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
        }

        private void OnLogLineReceived(string line)
        {
            // Invoke blocks the caller until the line is appended. Calls made from the catch
            // blocks are already on the UI thread and run directly. ScrollToEnd keeps the newest
            // line in view.
            Dispatcher.Invoke(() =>
            {
                LogTextBox.Text += line + Environment.NewLine;
                LogScrollViewer.ScrollToEnd();
            });
        }

        private void OnOverallProgressChanged(int percent)
        {
        }

        // ---- Single-operation runner ----

        private async Task RunSingleOperationAsync(Func<CancellationToken, Task<OperationResult>> operation)
        {
            // A click while busy is ignored, and the returned task completes at once.
            if (_isBusy) return;

            SetBusy(true);
            SetStatus(LocalizationService.Instance.Get("StatusRunning"), StatusKind.Running);

            // A fresh source per run, because the previous one is disposed in finally.
            _cts = new CancellationTokenSource();
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the control and field
                // updates below require.
                OperationResult result = await operation(_cts.Token).ConfigureAwait(true);
                // Wraps the single result in a report. If the operation left EndTime null, the
                // current time is used.
                var report = new MaintenanceReport
                {
                    StartTime = result.StartTime,
                    EndTime = result.EndTime ?? DateTime.Now,
                    WindowsVersion = Environment.OSVersion.VersionString
                };
                report.Operations.Add(result);
                _lastReport = report;

                // Only Success counts as completed and Cancelled shows as idle. Any other status,
                // not just Failed, is shown as failed.
                if (result.Status == OperationStatus.Success)
                    SetStatus(LocalizationService.Instance.Get("StatusCompleted"), StatusKind.Success);
                else if (result.Status == OperationStatus.Cancelled)
                    SetStatus(LocalizationService.Instance.Get("StatusCancelled"), StatusKind.Idle);
                else
                    SetStatus(LocalizationService.Instance.Get("StatusFailed"), StatusKind.Failed);
            }
            catch (Exception ex)
            {
                // An operation that throws instead of returning a result still ends as Failed,
                // with its message in the log.
                OnLogLineReceived(ex.Message);
                SetStatus(LocalizationService.Instance.Get("StatusFailed"), StatusKind.Failed);
            }
            finally
            {
                // Runs even after an exception, so the buttons come back. Nulling the source
                // leaves a late Cancel click nothing to signal.
                SetBusy(false);
                _cts?.Dispose();
                _cts = null;
            }
        }

        // ---- Button handlers ----

        private void SfcButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.RunSfcScanAsync);

        /// <summary>
        /// The task is discarded. Exceptions thrown by the operation are caught inside
        /// RunSingleOperationAsync.
        /// </summary>
        private void DismCheckButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.RunDismCheckHealthAsync);

        private void DismScanButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.RunDismScanHealthAsync);

        private void DismRestoreButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.RunDismRestoreHealthAsync);

        private void FlushDnsButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.FlushDnsAsync);

        private void DiskCleanupButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.RunDiskCleanupAsync);

        private void OptimizeDrivesButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.RunOptimizeDrivesAsync);

        private void CleanTempButton_Click(object sender, RoutedEventArgs e)
        {
            // Resolved on each click, unlike the copy captured in the Run All registry.
            string tempPath = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath();
            _ = RunSingleOperationAsync(ct => _maintenanceService.CleanTempFolderAsync(tempPath, "CLEAN_TEMP", "Clean Temp", ct));
        }

        private void CleanWinTempButton_Click(object sender, RoutedEventArgs e)
        {
            string winTempPath = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows", "Temp");
            _ = RunSingleOperationAsync(ct => _maintenanceService.CleanTempFolderAsync(winTempPath, "CLEAN_WIN_TEMP", "Clean Windows Temp", ct));
        }

        private void CleanPrefetchButton_Click(object sender, RoutedEventArgs e)
        {
            string prefetchPath = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows", "Prefetch");
            _ = RunSingleOperationAsync(ct => _maintenanceService.CleanTempFolderAsync(prefetchPath, "CLEAN_PREFETCH", "Clean Prefetch", ct));
        }

        private void CleanWerButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.CleanWindowsErrorReportingAsync);

        private void CleanCrashDumpsButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.CleanCrashDumpsAsync);

        private void CleanThumbnailCacheButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.CleanThumbnailCacheAsync);

        private void CleanDeliveryOptimizationButton_Click(object sender, RoutedEventArgs e) =>
            _ = RunSingleOperationAsync(_maintenanceService.CleanDeliveryOptimizationCacheAsync);

        private void CleanShaderCacheButton_Click(object sender, RoutedEventArgs e)
        {
            // Ask for confirmation before clearing the shader cache
            var loc = LocalizationService.Instance;
            // Owner keeps the dialog tied to the main window while it is shown modally.
            var dialog = new ConfirmDialogWindow(
                loc.Get("ShaderCacheWarningTitle"),
                loc.Get("ShaderCacheWarningMessage"),
                loc.Get("ContinueBtn"),
                loc.Get("Cancel")
            )
            {
                Owner = this
            };

            // Proceeds only when ShowDialog returns true and the dialog also reports Confirmed.
            if (dialog.ShowDialog() != true || !dialog.Confirmed) return;
            // This operation is not in the registry. Run All never includes it, and the settings
            // visibility does not apply to its button.
            _ = RunSingleOperationAsync(_maintenanceService.CleanDirectXShaderCacheAsync);
        }

        /// <summary>
        /// async void as an event handler. The try block catches what the awaited calls throw.
        /// </summary>
        private async void RunAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            var loc = LocalizationService.Instance;

            var dialog = new RunAllConfirmDialog
            {
                Owner = this
            };
            // Returns before SetBusy, so declining leaves the state untouched.
            if (dialog.ShowDialog() != true) return;

            SetBusy(true);
            SetStatus(loc.Get("StatusRunning"), StatusKind.Running);
            // One source covers the restore point and every operation in the run.
            _cts = new CancellationTokenSource();

            try
            {
                // Create restore point if available
                await _maintenanceService.CreateRestorePointAsync(_cts.Token).ConfigureAwait(true);

                // StartTime is taken after the restore point, so its duration is not counted.
                var report = new MaintenanceReport
                {
                    StartTime = DateTime.Now,
                    WindowsVersion = Environment.OSVersion.VersionString
                };

                bool anyFailed = false;
                foreach (var op in _operations)
                {
                    // Disabled names are checked against the settings as they are now, not as they
                    // were at startup.
                    if (_settings.DisabledOperations.Contains(op.Name)) continue;
                    // Cancellation is checked only between operations, and results already
                    // collected stay in the report. For example, with A succeeded and B running
                    // when Cancel is pressed, B gets the token itself and the loop stops before C.
                    if (_cts.Token.IsCancellationRequested) break;

                    var result = await op.Run(_cts.Token).ConfigureAwait(true);
                    report.Operations.Add(result);
                    // Only Failed marks the run; Cancelled or other statuses do not.
                    if (result.Status == OperationStatus.Failed) anyFailed = true;
                }

                report.EndTime = DateTime.Now;
                _lastReport = report;

                // Cancellation takes precedence. A run where B failed and the user then cancelled
                // shows Cancelled, not Failed.
                if (_cts.IsCancellationRequested)
                    SetStatus(loc.Get("StatusCancelled"), StatusKind.Idle);
                else if (anyFailed)
                    SetStatus(loc.Get("StatusFailed"), StatusKind.Failed);
                else
                    SetStatus(loc.Get("StatusCompleted"), StatusKind.Success);
            }
            catch (Exception ex)
            {
                // As with a single operation, one that throws ends the run as Failed.
                OnLogLineReceived(ex.Message);
                SetStatus(loc.Get("StatusFailed"), StatusKind.Failed);
            }
            finally
            {
                // Same reset as the single runner, reached on success, failure or exception.
                SetBusy(false);
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only signals. The active runner finishes and resets its state in its own finally
            // block.
            _cts?.Cancel();
        }

        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the displayed text only; the stored report is unaffected.
            LogTextBox.Clear();
        }

        private void SaveReportButton_Click(object sender, RoutedEventArgs e)
        {
            var loc = LocalizationService.Instance;

            // Still null until some run finishes without throwing.
            if (_lastReport == null)
            {
                MessageBox.Show(loc.Get("ReportSaveFailed", "No report available yet."));
                return;
            }

            // The default name carries a timestamp so repeated saves do not collide by default.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Text File (*.txt)|*.txt|HTML File (*.html)|*.html",
                FileName = $"MaintenanceReport_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // The format follows the chosen name, case-insensitively. "r.HTML" gets HTML,
                // while "r.htm" or "r.txt" gets text.
                string content = dialog.FileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                    ? ReportService.BuildHtmlReport(_lastReport)
                    : ReportService.BuildTextReport(_lastReport);

                // Overwrites an existing file. I/O or access errors land in the catch and are
                // shown to the user.
                File.WriteAllText(dialog.FileName, content);
                MessageBox.Show(loc.Get("ReportSaved", dialog.FileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(loc.Get("ReportSaveFailed", ex.Message));
            }
        }

        private void NavMaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            MaintenanceBodyGrid.Visibility = Visibility.Visible;
            DeviceInfoHost.Visibility = Visibility.Collapsed;

            // Runs after the visibility swap so the now-visible page fades in.
            AnimatePageTransition(MaintenanceBodyGrid);

            NavMaintenanceButton.Style = (Style)FindResource("PrimaryButtonStyle");
            NavDeviceInfoButton.Style = (Style)FindResource("NavButtonStyle");
        }

        private void NavDeviceInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Created once and reused; assigning Content again on later visits is harmless.
            _deviceInfoPage ??= new DeviceInfoPage();
            DeviceInfoHost.Content = _deviceInfoPage;
            MaintenanceBodyGrid.Visibility = Visibility.Collapsed;
            DeviceInfoHost.Visibility = Visibility.Visible;

            AnimatePageTransition(DeviceInfoHost);

            NavDeviceInfoButton.Style = (Style)FindResource("PrimaryButtonStyle");
            NavMaintenanceButton.Style = (Style)FindResource("NavButtonStyle");
        }

        /// <summary>
        /// The page starts 6 device-independent pixels lower and slides up into place over 200 ms.
        /// </summary>
        private const double PageSlideOffset = 6.0;
        private static readonly TimeSpan PageTransitionDuration = TimeSpan.FromMilliseconds(200);

        private static void AnimatePageTransition(UIElement page)
        {
            // Respects the system animation setting. When it is off, the page simply appears.
            if (!SystemParameters.ClientAreaAnimation)
                return;

            // The page starts shifted down and fully transparent. The two animations below bring
            // it to offset 0 and opacity 1.
            var translate = new TranslateTransform(0, PageSlideOffset);
            page.RenderTransform = translate;
            page.Opacity = 0;

            var ease = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            };

            var opacity = new System.Windows.Media.Animation.DoubleAnimation(0, 1, PageTransitionDuration)
            {
                EasingFunction = ease
            };
            var slide = new System.Windows.Media.Animation.DoubleAnimation(PageSlideOffset, 0, PageTransitionDuration)
            {
                EasingFunction = ease
            };

            // BeginAnimation replaces any animation still running on the property, so fast
            // switching restarts cleanly.
            page.BeginAnimation(UIElement.OpacityProperty, opacity);
            translate.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        private void LanguageToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Any language other than "ar" switches to "ar", and "ar" switches to "en". The choice
            // is saved right away.
            string newLang = LocalizationService.Instance.CurrentLanguage == "ar" ? "en" : "ar";
            LocalizationService.Instance.SetLanguage(newLang);
            _settings.Language = newLang;
            SettingsService.Save(_settings);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The window receives the same settings object. Visibility is reapplied after it
            // closes, whatever the dialog result.
            var window = new SettingsWindow(_settings) { Owner = this };
            window.ShowDialog();
            ApplyOperationVisibility();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new AboutWindow(_settings) { Owner = this };
            window.ShowDialog();
        }

        // ---- Window placement persistence ----

        private void RestoreWindowPlacement()
        {
            // A zero or negative saved size leaves the size from the markup in place.
            if (_settings.WindowWidth > 0) Width = _settings.WindowWidth;
            if (_settings.WindowHeight > 0) Height = _settings.WindowHeight;

            // Use the saved position when both coordinates are non-negative.
            if (_settings.WindowLeft >= 0 && _settings.WindowTop >= 0)
            {
                // Manual placement is required for the Left and Top values to take effect.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = _settings.WindowLeft;
                Top = _settings.WindowTop;
            }

            // Set after the size, so the restored normal bounds remain for when the user
            // un-maximizes.
            if (_settings.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Bounds are saved only in the Normal state, so maximized or minimized bounds never
            // overwrite the last normal ones.
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                _settings.WindowWidth = Width;
                _settings.WindowHeight = Height;
                _settings.WindowLeft = Left;
                _settings.WindowTop = Top;
            }
            // Settings are saved before the busy prompt, so they are written even if the user
            // keeps the window open. A later close saves them again.
            SettingsService.Save(_settings);

            if (_isBusy)
            {
                var loc = LocalizationService.Instance;
                // The prompt text is chosen by CurrentLanguage, while the caption comes from the
                // localization table.
                var confirm = MessageBox.Show(
                    loc.CurrentLanguage == "ar"
                        ? "هناك عملية صيانة قيد التنفيذ. هل تريد إلغاءها والخروج؟"
                        : "A maintenance operation is running. Cancel it and exit?",
                    loc.Get("BtnCancel"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                {
                    // Cancelling the close keeps the window and the running operation alive.
                    e.Cancel = true;
                    return;
                }
                // Signals cancellation and lets the window close without waiting for the operation
                // to finish.
                _cts?.Cancel();
            }
        }
    }
}
