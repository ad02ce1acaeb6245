/*
 * Shows a read-only window with the rendered preview pages of a file, a page count, and a banner
 * when the preview is restricted. A null preview leaves those parts as the markup defines them.
 */
using System.Windows;
using System.Diagnostics;
using PdfUnlocker.Models;
using PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class PreviewWindow : Window
    {
        public PreviewWindow(string fileName, PreviewResult? preview)
        {
            InitializeComponent();

            TxtFileName.Text  = fileName;
            Title             = $"Preview — {fileName}";

            SourceInitialized += (s, e) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            };

            if (preview != null)
            {
                // For example, PreviewPages 3 and TotalPages 12 read "Showing 3 of 12 page(s)".
                TxtPageInfo.Text = $"Showing {preview.PreviewPages} of {preview.TotalPages} page(s)";
                PagesItemsControl.ItemsSource = preview.Pages;
                RestrictedBanner.Visibility  = preview.IsRestricted
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution passes the web address to the system's default handler, and any
                // exception from starting it is swallowed, so the click then does nothing.
                Process.Start(new ProcessStartInfo("https://vendor.example/software/remove-pdf-password") { UseShellExecute = true });
            }
            catch { }
        }
    }
}
