/*
 * Shows a modal yes/no confirmation before running all operations. The constructor fills every
 * caption from LocalizationService, and each button handler sets DialogResult: true for the run
 * button, false for cancel and the X button. In WPF, when a window is opened with ShowDialog,
 * setting DialogResult closes it and returns that value to the caller. Pressing the left button on
 * the card drags the window.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using WindowsMaintenanceTool.Services;

namespace WindowsMaintenanceTool
{
    public partial class RunAllConfirmDialog : Window
    {
        public RunAllConfirmDialog()
        {
            InitializeComponent();

            // The dark chrome is applied on Loaded rather than here, after the window exists on
            // screen.
            Loaded += (_, _) => GlassWindowEffects.ApplyDarkChrome(this);

            var loc = LocalizationService.Instance;
            TitleText.Text = loc["RunAllDlgTitle"];
            Line1Text.Text = loc["RunAllDlgLine1"];
            Line2Text.Text = loc["RunAllDlgLine2"];
            Line3Text.Text = loc["RunAllDlgLine3"];
            CancelBtn.Content = loc["BtnCancel"];
            RunAllBtn.Content = loc["BtnRunAll"];
        }

        private void RunAllBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CloseXBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove throws InvalidOperationException if the left button is no longer down when
            // it runs. The empty catch keeps that from escaping the handler.
            try { DragMove(); } catch { }
        }
    }
}
