/*
 * Lets the user edit AppSettings: language, theme, accent colour, and which operations are
 * enabled. Every handler writes the change into the shared _settings object and calls
 * SettingsService.Save at once, so closing the window has nothing left to commit. The constructor
 * checks the radios and builds the accent swatches and the operation checklist in code. It raises
 * _isInitializing while it does this, so the change handlers ignore the events that setup fires. A
 * theme change asks whether to restart. Accent colours apply live, and each operation row has an
 * arrow that animates a description open or closed.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using static WindowsMaintenanceTool.Services.AccentColorService;

namespace WindowsMaintenanceTool
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The settings object passed in by the caller; handlers mutate it in place before saving
        /// it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Setting IsChecked in the constructor can fire the Checked handlers. While this is true
        /// they return early, so nothing is saved, applied or prompted during setup.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Maps each palette key to its swatch so HighlightSelectedAccentSwatch can restyle them
        /// all when the selection changes.
        /// </summary>
        private readonly Dictionary<string, Border> _accentSwatches = new();

        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();

            Loaded += (_, _) => GlassWindowEffects.ApplyDarkChrome(this);

            _settings = settings;

            // If Language is neither "ar" nor "en", neither language radio starts checked.
            ArabicRadio.IsChecked = _settings.Language == "ar";
            EnglishRadio.IsChecked = _settings.Language == "en";
            // Any theme other than exactly "Light", including null or an unknown value, shows as
            // Dark.
            DarkRadio.IsChecked = _settings.Theme != "Light";
            LightRadio.IsChecked = _settings.Theme == "Light";

            BuildAccentColorSwatches();
            BuildHomeActionsChecklist();

            _isInitializing = false;
        }

        private void ArabicRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            _settings.Language = "ar";
            LocalizationService.Instance.SetLanguage("ar");
            SettingsService.Save(_settings);
        }

        private void EnglishRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            _settings.Language = "en";
            LocalizationService.Instance.SetLanguage("en");
            SettingsService.Save(_settings);
        }

        private void DarkRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            ApplyThemeChange("Dark");
        }

        private void LightRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            ApplyThemeChange("Light");
        }

        private void ApplyThemeChange(string theme)
        {
            // Re-selecting the current theme returns here without saving or prompting. Example:
            // Theme "Dark" and Light clicked saves "Light" and then asks. Answering No keeps the
            // saved value while the app goes on running.
            if (_settings.Theme == theme) return;
            _settings.Theme = theme;
            SettingsService.Save(_settings);

            var loc = LocalizationService.Instance;
            var result = MessageBox.Show(loc.Get("ThemeRestartMessage"), loc.Get("SettingsTheme"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // ProcessPath can be null. In that case no new instance starts, but the app still
                // shuts down.
                string exePath = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(exePath)) Process.Start(exePath);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Builds one round swatch per Palette entry. The Tag holds the key for the click handler,
        /// and the hover lambdas share that swatch's own scale and glow objects.
        /// </summary>
        private void BuildAccentColorSwatches()
        {
            AccentColorPanel.Children.Clear();
            _accentSwatches.Clear();

            foreach (var def in Palette)
            {
                var loc = LocalizationService.Instance;
                string label = loc.Get("AccentColor" + def.Key);

                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 26,
                    Height = 26,
                    Fill = new SolidColorBrush(def.Color)
                };

                // The glow starts invisible; the selected swatch gets its resting glow from
                // HighlightSelectedAccentSwatch.
                var glow = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = def.Color,
                    ShadowDepth = 0,
                    BlurRadius = 0,
                    Opacity = 0
                };
                var scale = new System.Windows.Media.ScaleTransform(1, 1);

                var swatch = new Border
                {
                    Width = 38,
                    Height = 38,
                    CornerRadius = new CornerRadius(19),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    Margin = new Thickness(4, 0, 4, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = label,
                    Tag = def.Key,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = scale,
                    Effect = glow
                };

                var inner = new System.Windows.Controls.Grid();
                inner.Children.Add(dot);
                inner.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                inner.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                swatch.Child = inner;

                swatch.MouseLeftButtonUp += AccentSwatch_Click;
                // isSelected is read when the event fires, not when the swatch is built, so
                // hover-out returns to the correct resting glow after the selection has changed.
                swatch.MouseEnter += (_, _) => AnimateAccentSwatchHover(scale, glow, hovering: true, isSelected: _settings.AccentColor == def.Key);
                swatch.MouseLeave += (_, _) => AnimateAccentSwatchHover(scale, glow, hovering: false, isSelected: _settings.AccentColor == def.Key);

                _accentSwatches[def.Key] = swatch;
                AccentColorPanel.Children.Add(swatch);
            }

            // Sets the initial border and glow for the accent already saved in settings.
            HighlightSelectedAccentSwatch();
        }

        private void AccentSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isInitializing) return;
            if (sender is not Border swatch || swatch.Tag is not string key) return;
            // Clicking the current accent does nothing, which avoids a redundant save and live
            // apply.
            if (_settings.AccentColor == key) return;

            _settings.AccentColor = key;
            SettingsService.Save(_settings);
            AccentColorService.ApplyAccentLive(key);
            HighlightSelectedAccentSwatch();
        }

        /// <summary>
        /// Gives the selected swatch a TextPrimaryBrush border and a glow of blur 10 at opacity
        /// 0.55, and gives every other swatch no border and no glow.
        /// </summary>
        private void HighlightSelectedAccentSwatch()
        {
            var accent = (Brush)FindResource("TextPrimaryBrush");
            foreach (var kvp in _accentSwatches)
            {
                bool selected = kvp.Key == _settings.AccentColor;
                kvp.Value.BorderBrush = selected ? accent : Brushes.Transparent;
                if (kvp.Value.Effect is System.Windows.Media.Effects.DropShadowEffect glow)
                {
                    // A running or held hover animation overrides local values. Clearing both
                    // animations with null lets the plain values set below take effect.
                    glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, null);
                    glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
                    glow.BlurRadius = selected ? 10 : 0;
                    glow.Opacity = selected ? 0.55 : 0;
                }
            }
        }

        /// <summary>
        /// Hovering grows the swatch to 1.08 and brightens the glow to blur 12 at 0.6. Leaving
        /// returns it to 1.0 and to the resting glow: 10/0.55 if selected, otherwise 0/0. No From
        /// is set, so an interrupted animation continues from the current value without jumping.
        /// </summary>
        private static void AnimateAccentSwatchHover(System.Windows.Media.ScaleTransform scale, System.Windows.Media.Effects.DropShadowEffect glow, bool hovering, bool isSelected)
        {
            var duration = TimeSpan.FromMilliseconds(150);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            double targetScale = hovering ? 1.08 : 1.0;
            double targetBlur = hovering ? 12 : (isSelected ? 10 : 0);
            double targetOpacity = hovering ? 0.6 : (isSelected ? 0.55 : 0);
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(targetScale, duration) { EasingFunction = ease });
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new DoubleAnimation(targetScale, duration) { EasingFunction = ease });
            glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty,
                new DoubleAnimation(targetBlur, duration) { EasingFunction = ease });
            glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                new DoubleAnimation(targetOpacity, duration) { EasingFunction = ease });
        }

        /// <summary>
        /// Adds one row per OperationCatalog entry. Each row holds a checkbox for enabling the
        /// operation, an arrow button, and a description that starts collapsed in a zero-height
        /// clipping border.
        /// </summary>
        private void BuildHomeActionsChecklist()
        {
            foreach (var (key, descKey) in OperationCatalog.All)
            {
                // Only disabled keys are stored, so any operation missing from the list starts
                // enabled.
                bool enabled = !_settings.DisabledOperations.Contains(key);

                var checkBox = new CheckBox
                {
                    Content = LocalizationService.Instance.Get(descKey),
                    Style = (Style)FindResource("ModernCheckBoxInlineStyle"),
                    Tag = key,
                    IsChecked = enabled,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The handlers are attached after IsChecked is set in the initializer, so the
                // initial state raises no change event.
                checkBox.Checked += HomeActionCheckBox_Changed;
                checkBox.Unchecked += HomeActionCheckBox_Changed;

                // The Tag records the row's current state as "Collapsed" or "Expanded", and
                // ToggleDescriptionRow flips it.
                var arrowButton = new Button
                {
                    Style = (Style)FindResource("InfoArrowButtonStyle"),
                    Tag = "Collapsed"
                };

                var headerRow = new Grid { Margin = new Thickness(12, 9, 8, 9) };
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(checkBox, 0);
                Grid.SetColumn(arrowButton, 2);
                headerRow.Children.Add(checkBox);
                headerRow.Children.Add(arrowButton);

                var descriptionText = new TextBlock
                {
                    Text = LocalizationService.Instance.Get("OpDesc_" + key),
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 18
                };
                var descriptionInner = new Border
                {
                    Child = descriptionText,
                    Padding = new Thickness(12, 0, 12, 12)
                };
                // With Height 0 and ClipToBounds, the description is fully hidden until its height
                // is animated open.
                var clipHost = new Border
                {
                    Height = 0,
                    ClipToBounds = true,
                    Child = descriptionInner
                };

                var stack = new StackPanel();
                stack.Children.Add(headerRow);
                stack.Children.Add(clipHost);

                var row = new Border
                {
                    Style = (Style)FindResource("PreferenceRowStyle"),
                    Child = stack
                };

                arrowButton.Click += (_, _) => ToggleDescriptionRow(arrowButton, clipHost, descriptionInner);

                HomeActionsPanel.Children.Add(row);
            }
        }

        private static void ToggleDescriptionRow(Button arrowButton, Border clipHost, Border descriptionInner)
        {
            // isExpanded is the state after this click: a row tagged "Collapsed" becomes
            // "Expanded", and the reverse.
            bool isExpanded = (string)arrowButton.Tag != "Expanded";
            arrowButton.Tag = isExpanded ? "Expanded" : "Collapsed";

            // The description is measured at the host's current width so that its wrapped height
            // is right. Before layout gives a width, it measures unconstrained.
            descriptionInner.Measure(new Size(clipHost.ActualWidth > 0 ? clipHost.ActualWidth : double.PositiveInfinity, double.PositiveInfinity));
            double targetHeight = descriptionInner.DesiredSize.Height;

            // Starting From the current ActualHeight lets a second click reverse an animation that
            // is still running. The end value is held, so the new height persists.
            var heightAnim = new DoubleAnimation
            {
                From = clipHost.ActualHeight,
                To = isExpanded ? targetHeight : 0,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new QuadraticEase { EasingMode = isExpanded ? EasingMode.EaseOut : EasingMode.EaseIn }
            };
            clipHost.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);

            // The fade-in takes 260 ms, longer than the 220 ms height animation, while the
            // fade-out takes only 140 ms, so the text is gone before the row finishes collapsing.
            var fadeAnim = new DoubleAnimation
            {
                From = isExpanded ? 0 : 1,
                To = isExpanded ? 1 : 0,
                Duration = TimeSpan.FromMilliseconds(isExpanded ? 260 : 140)
            };
            descriptionInner.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
        }

        private void HomeActionCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            if (sender is not CheckBox checkBox || checkBox.Tag is not string key) return;

            // Checking removes the key from the disabled list. Unchecking adds it only if it is
            // absent, so the list never holds duplicates.
            if (checkBox.IsChecked == true)
                _settings.DisabledOperations.Remove(key);
            else if (!_settings.DisabledOperations.Contains(key))
                _settings.DisabledOperations.Add(key);

            SettingsService.Save(_settings);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
