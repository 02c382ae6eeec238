/*
 * Shows a hardware summary (device name, Windows version, CPU, GPU, RAM, motherboard, one doughnut
 * card per disk) and an update status panel for Windows Update, the graphics driver, hardware
 * drivers and firmware. Each half has its own flow: a service call runs on a worker thread, and a
 * render method fills named XAML controls back on the UI thread. LoadAsync and RunUpdateScanAsync
 * each disable their own button while they run, so they can overlap but neither can be re-entered.
 * Driver rows and disk cards are built in code from theme resources looked up with FindResource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;

namespace WindowsMaintenanceTool.Views;

public partial class DeviceInfoPage : UserControl
{
    public DeviceInfoPage()
    {
        InitializeComponent();
        // Each time Loaded fires, the hardware snapshot loads first and the update scan starts
        // only after it has rendered.
        Loaded += async (_, _) =>
        {
            await LoadAsync();
            await RunUpdateScanAsync();
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUpdateScanAsync();
    }

    /// <summary>
    /// The slow snapshot call runs on the thread pool. The await returns to the UI thread, so
    /// Render can set control properties directly.
    /// </summary>
    private async Task LoadAsync()
    {
        RefreshButton.IsEnabled = false;
        try
        {
            var snapshot = await Task.Run(DeviceInfoService.GetSnapshot);
            Render(snapshot);
        }
        finally
        {
            // This runs in finally so the button is enabled again even when GetSnapshot or Render
            // throws.
            RefreshButton.IsEnabled = true;
        }
    }

    private void Render(DeviceInfoSnapshot s)
    {
        DeviceNameText.Text = s.DeviceName;
        // A "-" or blank edition counts as missing, leaving the version alone. An edition of "Pro"
        // with version "X" shows "Pro (X)".
        WinVersionText.Text = s.WindowsEdition != "-" && !string.IsNullOrWhiteSpace(s.WindowsEdition)
            ? $"{s.WindowsEdition} ({s.WindowsVersion})"
            : s.WindowsVersion;

        CpuNameText.Text = s.Cpu.Name;

        var primaryGpu = s.PrimaryGpu;
        GpuNameText.Text = primaryGpu?.Name ?? "-";
        // With three GPUs the text becomes the primary GPU's name followed by "  (+2)". A null
        // PrimaryGpu still shows "-" here, but the suffix depends only on Gpus.Count.
        if (s.Gpus.Count > 1)
        {
            GpuNameText.Text += $"  (+{s.Gpus.Count - 1})";
        }
        GpuVramText.Text = primaryGpu?.VramText ?? "-";

        // Math.Round uses banker's rounding with no decimals, so 15.9 shows "16 GB" and 16.5 shows
        // "16 GB".
        RamTotalText.Text = $"{Math.Round(s.Ram.TotalGb)} GB";

        MotherboardText.Text = s.Motherboard.Name;

        // Clearing first keeps a refresh from adding a second set of disk cards.
        DisksItemsControl.Items.Clear();
        foreach (var disk in s.Disks)
        {
            DisksItemsControl.Items.Add(BuildDiskCard(disk));
        }
    }

    private async Task RunUpdateScanAsync()
    {
        CheckUpdatesButton.IsEnabled = false;
        // This shows a scanning state with gray dot, empty subtext and localized text until
        // RenderUpdateCheck overwrites it.
        OverallStatusText.Text = LocalizationService.Instance["UpdateCheckScanning"];
        OverallStatusSubText.Text = "";
        OverallStatusDot.Fill = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

        try
        {
            // Task.Run unwraps the returned task, so the synchronous start of the scan also runs
            // off the UI thread and result is the finished snapshot.
            var result = await Task.Run(() => UpdateCheckService.RunFullScanAsync());
            RenderUpdateCheck(result);
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void RenderUpdateCheck(UpdateCheckSnapshot s)
    {
        var successBrush = (System.Windows.Media.Brush)FindResource("SuccessBrush");
        // If the theme has no WarningBrush, AccentBrush is used instead, and both the dot and the
        // driver badges get that fallback.
        var warningBrush = (System.Windows.Media.Brush)(TryFindResource("WarningBrush") ?? FindResource("AccentBrush"));
        var errorBrush = (System.Windows.Media.Brush)FindResource("ErrorBrush");

        // Any status outside these three cases keeps the scanning text and gray dot set by
        // RunUpdateScanAsync.
        switch (s.OverallStatus)
        {
            case OverallDeviceStatus.Excellent:
                OverallStatusDot.Fill = successBrush;
                OverallStatusText.Text = "🟢 " + LocalizationService.Instance["UpdateCheckOverallExcellent"];
                break;
            case OverallDeviceStatus.UpdatesAvailable:
                OverallStatusDot.Fill = warningBrush;
                OverallStatusText.Text = "🟡 " + LocalizationService.Instance["UpdateCheckOverallAvailable"];
                break;
            case OverallDeviceStatus.AttentionRequired:
                OverallStatusDot.Fill = errorBrush;
                OverallStatusText.Text = "🔴 " + LocalizationService.Instance["UpdateCheckOverallAttention"];
                break;
        }
        // A count of 3 gives "3 " plus the localized suffix, and a count of zero clears the line.
        OverallStatusSubText.Text = s.ItemsNeedingUpdateCount > 0
            ? $"{s.ItemsNeedingUpdateCount} {LocalizationService.Instance["UpdateCheckItemsNeedUpdate"]}"
            : "";

        // The failure test comes first, so IsUpToDate and the count are ignored when the check did
        // not succeed.
        if (!s.WindowsUpdate.CheckSucceeded)
        {
            WindowsUpdateStatusText.Text = LocalizationService.Instance["UpdateCheckCheckFailed"];
            WindowsUpdateCountText.Text = "";
        }
        else if (s.WindowsUpdate.IsUpToDate)
        {
            WindowsUpdateStatusText.Text = "✅ " + LocalizationService.Instance["UpdateCheckUpToDate"];
            WindowsUpdateCountText.Text = "";
        }
        else
        {
            WindowsUpdateStatusText.Text = "⬆\uFE0F " + LocalizationService.Instance["UpdateCheckStatusAvailable"];
            WindowsUpdateCountText.Text = $"{LocalizationService.Instance["UpdateCheckAvailableCount"]}: {s.WindowsUpdate.AvailableUpdatesCount}";
        }

        GraphicsDriverInstalledText.Text = s.GraphicsDriver.InstalledVersion;
        GraphicsDriverLatestText.Text = s.GraphicsDriver.LatestVersion;
        SetDriverStatusBadge(GraphicsDriverStatusBadge, s.GraphicsDriver.Status, successBrush, warningBrush);
        // The banner appears only for UpdateAvailable. Unknown or any other status keeps it
        // collapsed.
        GraphicsDriverUpdateBanner.Visibility = s.GraphicsDriver.Status == DriverUpdateStatus.UpdateAvailable
            ? Visibility.Visible : Visibility.Collapsed;

        // Rows are rebuilt from scratch on each scan, so repeated checks do not pile up.
        HardwareDriversItemsControl.Items.Clear();
        foreach (var driver in s.HardwareDrivers)
        {
            HardwareDriversItemsControl.Items.Add(BuildDriverRow(driver, successBrush, warningBrush));
        }

        FirmwareManufacturerText.Text = s.Firmware.Manufacturer;
        FirmwareVersionText.Text = s.Firmware.InstalledVersion;
        FirmwareReleaseDateText.Text = s.Firmware.ReleaseDate;
    }

    /// <summary>
    /// Sets both text and color on the given TextBlock. Every status other than UpToDate and
    /// UpdateAvailable falls to the gray "unknown" badge.
    /// </summary>
    private void SetDriverStatusBadge(TextBlock target, DriverUpdateStatus status,
        Brush successBrush, Brush warningBrush)
    {
        var grayBrush = (Brush)FindResource("TextSecondaryBrush");
        switch (status)
        {
            case DriverUpdateStatus.UpToDate:
                target.Text = "✅ " + LocalizationService.Instance["UpdateCheckStatusUpToDate"];
                target.Foreground = successBrush;
                break;
            case DriverUpdateStatus.UpdateAvailable:
                target.Text = "⬆\uFE0F " + LocalizationService.Instance["UpdateCheckStatusAvailable"];
                target.Foreground = warningBrush;
                break;
            default:
                target.Text = "❔ " + LocalizationService.Instance["UpdateCheckStatusUnknown"];
                target.Foreground = grayBrush;
                break;
        }
    }

    /// <summary>
    /// Dòng kiểm tra trình điều khiển phần cứng theo layout 3 ô ngang nhau
    /// (Tên thiết bị / Phiên bản cài đặt / Trạng thái).
    /// </summary>
    private Grid BuildDriverRow(DriverCheckItem driver, Brush successBrush, Brush warningBrush)
    {
        var primaryBrush = (Brush)FindResource("TextPrimaryBrush");
        var grayBrush = (Brush)FindResource("TextSecondaryBrush");

        // Three equal star columns split the row width into thirds whatever the text lengths are,
        // and the bottom margin spaces the rows apart.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var nameColumn = new StackPanel();
        nameColumn.Children.Add(new TextBlock
        {
            Text = driver.Name,
            Foreground = primaryBrush,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5
        });
        Grid.SetColumn(nameColumn, 0);

        var versionText = new TextBlock
        {
            Text = driver.InstalledVersion,
            Foreground = grayBrush,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(versionText, 1);

        var statusText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The status cell starts with no text or color, and the shared badge helper fills both so
        // it matches the graphics driver badge.
        SetDriverStatusBadge(statusText, driver.Status, successBrush, warningBrush);
        Grid.SetColumn(statusText, 2);

        grid.Children.Add(nameColumn);
        grid.Children.Add(versionText);
        grid.Children.Add(statusText);

        return grid;
    }

    private Border BuildDiskCard(StorageDiskInfo disk)
    {
        var accentBrush = (Brush)FindResource("AccentBrush");
        // Without a BorderBrush2 resource, the unused ring falls back to a gray at alpha 60 of
        // 255.
        var borderBrush = (Brush)(TryFindResource("BorderBrush2")
            ?? new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)));
        var primaryBrush = (Brush)FindResource("TextPrimaryBrush");
        var secondaryBrush = (Brush)FindResource("TextSecondaryBrush");

        const double chartSize = 116;
        const double strokeThickness = 12;
        // An Ellipse draws its stroke inside its bounds, so the stroke centerline has radius (116
        // - 12) / 2 = 52 and the circumference is about 326.73.
        const double radius = (chartSize - strokeThickness) / 2;
        var circumference = 2 * Math.PI * radius;
        // Clamping keeps both the arc and the label within 0 to 100, so a reported 104.3 draws a
        // full ring and reads "100%".
        var usedPercent = Math.Clamp(disk.UsedPercent, 0, 100);
        // WPF dash lengths are in multiples of StrokeThickness, so lengths are divided by 12. At
        // 40% used, seg ≈ 27.23, usedLen ≈ 10.89 (about 130.7 px) and freeLen ≈ 16.34, so one used
        // dash and a gap together cover the ring once.
        var seg = circumference / 12;
        var usedLen = (circumference * (usedPercent / 100)) / 12;
        var freeLen = seg - usedLen;

        var doughnut = new Grid { Width = chartSize, Height = chartSize };

        var freeTrack = new Ellipse
        {
            Width = chartSize, Height = chartSize,
            Stroke = borderBrush, StrokeThickness = strokeThickness
        };
        // Rotating -90 degrees about the center moves the dash start from the right-hand point to
        // the top, so usage grows clockwise from twelve o'clock. Math.Max keeps both dash entries
        // positive at 0% and 100%.
        var usedArc = new Ellipse
        {
            Width = chartSize, Height = chartSize,
            Stroke = accentBrush, StrokeThickness = strokeThickness,
            StrokeDashCap = PenLineCap.Round,
            StrokeDashArray = new System.Windows.Media.DoubleCollection
            {
                Math.Max(usedLen, 0.001),
                Math.Max(freeLen, 0.001)
            },
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-90)
        };

        var percentText = new TextBlock
        {
            Text = $"{usedPercent:0}%",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = primaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Children added later draw on top, so the accent arc covers the full gray track and the
        // percentage text sits above both.
        doughnut.Children.Add(freeTrack);
        doughnut.Children.Add(usedArc);
        doughnut.Children.Add(percentText);

        // Each amount is shown with one decimal, so 12.345 GB reads "12.3 GB".
        var usedRow = MakeStatLine(LocalizationService.Instance["DeviceInfoUsed"] + ":", $"{disk.UsedGb:0.0} GB", secondaryBrush, primaryBrush);
        var freeRow = MakeStatLine(LocalizationService.Instance["DeviceInfoFree"] + ":", $"{disk.FreeGb:0.0} GB", secondaryBrush, primaryBrush);
        var totalRow = MakeStatLine(LocalizationService.Instance["DeviceInfoTotal"] + ":", $"{disk.TotalGb:0.0} GB", secondaryBrush, primaryBrush);

        var nameText = new TextBlock
        {
            Text = disk.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5,
            Foreground = primaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 2),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 160
        };

        var typeText = new TextBlock
        {
            Text = disk.DriveType,
            FontSize = 11.5,
            Foreground = secondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var statsPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        statsPanel.Children.Add(usedRow);
        statsPanel.Children.Add(freeRow);
        statsPanel.Children.Add(totalRow);

        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(doughnut);
        content.Children.Add(nameText);
        content.Children.Add(typeText);
        content.Children.Add(statsPanel);

        // The fixed 200 width keeps cards the same size, and the name text above wraps at 160 to
        // fit inside it.
        var card = new Border
        {
            Style = (Style)FindResource("SubCardStyle"),
            Width = 200,
            Child = content
        };

        return card;
    }

    private static StackPanel MakeStatLine(string label, string value, Brush labelBrush, Brush valueBrush)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        // The fixed 42 label width lines up the values of the used, free and total rows in one
        // column.
        row.Children.Add(new TextBlock { Text = label, Foreground = labelBrush, FontSize = 12, Width = 42 });
        row.Children.Add(new TextBlock { Text = value, Foreground = valueBrush, FontSize = 12, FontWeight = FontWeights.SemiBold });
        return row;
    }
}
