using System.Windows;
using ThemingsLib = PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            SourceInitialized += (s, e) =>
                ThemingsLib.ThemeManager.ApplyImmersiveDarkMode(this, ThemingsLib.ThemeManager.Current == ThemingsLib.AppTheme.Dark);
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://publisher.example")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://publisher.example/software/remove-pdf-password")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
