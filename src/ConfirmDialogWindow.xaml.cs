using System.Windows;
using System.Windows.Input;
using WindowsMaintenanceTool.Services;

namespace WindowsMaintenanceTool
{
    /// <summary>
    /// Asks the user to confirm an operation. The caller passes the texts, already localised.
    /// </summary>
    public partial class ConfirmDialogWindow : Window
    {
        public bool Confirmed { get; private set; }

        public ConfirmDialogWindow(string title, string message, string confirmText, string cancelText)
        {
            InitializeComponent();

            Loaded += (_, _) => GlassWindowEffects.ApplyDarkChrome(this);

            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmBtn.Content = confirmText;
            CancelBtn.Content = cancelText;
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            DialogResult = true;
        }

        /// <summary>
        /// The cancel button and the ✕ both close without confirming.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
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
