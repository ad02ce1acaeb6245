/*
 * Asks how several selected files should be printed and exposes the answer as Choice. DialogResult
 * is true only for the two print options.
 */
using System.Windows;
using System.Windows.Controls;
using PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    /// <summary>
    /// Cancel doubles as the default answer, so the enum covers both print modes and backing out.
    /// </summary>
    public enum PrintOptionChoice
    {
        Separate,
        Merged,
        Cancel
    }

    public partial class PrintOptionsDialog : Window
    {
        /// <summary>
        /// Starts as Cancel, so closing the window without pressing a button reports Cancel.
        /// </summary>
        public PrintOptionChoice Choice { get; private set; } = PrintOptionChoice.Cancel;

        public PrintOptionsDialog(int fileCount)
        {
            InitializeComponent();
            // fileCount is used only in these two texts; for example, 4 gives "4 documents ready
            // to print".
            SubtitleText.Text = $"{fileCount} documents ready to print";
            DescriptionText.Text = $"You have selected {fileCount} files. Choose how you would like to print them using your default printer:";

            SourceInitialized += (_, _) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            };
        }

        private void PrintSeparate_Click(object sender, RoutedEventArgs e)
        {
            Choice = PrintOptionChoice.Separate;
            DialogResult = true;
        }

        private void PrintMerged_Click(object sender, RoutedEventArgs e)
        {
            Choice = PrintOptionChoice.Merged;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = PrintOptionChoice.Cancel;
            DialogResult = false;
        }
    }
}
