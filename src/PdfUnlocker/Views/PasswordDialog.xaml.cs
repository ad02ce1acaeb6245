/*
 * Asks for a password for a named file using a masked PasswordBox and a plain TextBox that swap
 * places when the eye button is toggled. The text is copied across on each toggle, so the visible
 * box always holds the current value. OK or Enter stores that value in Password and closes with
 * DialogResult true. Cancel or Escape closes with false and leaves Password empty.
 */
using System.Windows;
using System.Windows.Input;
using PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class PasswordDialog : Window
    {
        public string Password { get; private set; } = string.Empty;
        /// <summary>
        /// True while the plain TextBox is the visible, editable box; it decides which box Password
        /// is read from.
        /// </summary>
        private bool _isPasswordShown = false;

        public PasswordDialog(string fileName, string message)
        {
            InitializeComponent();
            FileNameText.Text = "File: " + fileName;
            MessageText.Text = message;

            SourceInitialized += (s, e) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            };

            // Puts focus in the masked box once the window loads, so the user can type at once.
            Loaded += (_, _) => PwdBox.Focus();
        }

        private void ToggleShowPassword_Click(object sender, RoutedEventArgs e)
        {
            _isPasswordShown = !_isPasswordShown;
            if (_isPasswordShown)
            {
                // The masked text is copied before the swap so nothing typed there is lost.
                TxtBox.Text = PwdBox.Password;
                PwdBox.Visibility = Visibility.Hidden;
                TxtBox.Visibility = Visibility.Visible;
                EyeIcon.Text = "\uED1A";
                EyeIcon.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Accent");
                BtnToggleShowPassword.ToolTip = "Hide password";
                TxtBox.Focus();
                // Moves the caret to the end so typing continues after the existing text.
                TxtBox.CaretIndex = TxtBox.Text.Length;
            }
            else
            {
                // Text edited while the password was shown is copied back into the masked box.
                PwdBox.Password = TxtBox.Text;
                TxtBox.Visibility = Visibility.Hidden;
                PwdBox.Visibility = Visibility.Visible;
                EyeIcon.Text = "\uE7B3";
                EyeIcon.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Text.Secondary");
                BtnToggleShowPassword.ToolTip = "Show password";
                PwdBox.Focus();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Password = _isPasswordShown ? TxtBox.Text : PwdBox.Password;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // Enter submits, Escape cancels.
        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Password = _isPasswordShown ? TxtBox.Text : PwdBox.Password;
                DialogResult = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        }
    }
}
