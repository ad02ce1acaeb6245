using System.Windows;
using ThemingsLib = PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class ExitConfirmDialog : Window
    {
        public ExitConfirmDialog(string message)
        {
            InitializeComponent();
            TxtMessage.Text = message;
            Loaded += (_, _) =>
            {
                // Prevent initial focus ring on Cancel
                System.Windows.Input.Keyboard.ClearFocus();
                System.Windows.Input.FocusManager.SetFocusedElement(this, null);
            };
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
