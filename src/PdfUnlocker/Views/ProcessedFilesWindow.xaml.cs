/*
 * Lists processed work items in a grid and shows a single placeholder row when the list is empty.
 */
using System.Collections.Generic;
using System.Windows;
using PdfUnlocker.Models;
using PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class ProcessedFilesWindow : Window
    {
        public ProcessedFilesWindow(IReadOnlyList<PdfWorkItem> items)
        {
            InitializeComponent();
            SourceInitialized += (s, e) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            };

            // items must not be null, since Count is read without a check.
            if (items.Count > 0)
            {
                this.ProcessedGrid.ItemsSource = items;
            }
            else
            {
                // The placeholder gets an empty constructor argument and carries its text in
                // Message, so the grid shows one explanatory row instead of nothing.
                this.ProcessedGrid.ItemsSource = new List<PdfWorkItem> { new PdfWorkItem("") { Message = "No processed files yet." } };
            }
        }
    }
}
