/*
 * Shows a help window whose title bar follows the app's light or dark theme, with buttons that
 * open two web pages in the default browser or close the window. If the shell cannot open a page,
 * the link handler shows the exception message and the address in a message box so the user can
 * open it by hand.
 */
using System;using System.Diagnostics;using System.Windows;using System.Windows.Input;
namespace PdfUnlocker.Views{
/// <summary>Self-contained User Guide dialog.</summary>
public partial class UserGuideDialog:Window
{
    public const string DetailedWalkthroughUrl = "https://selnoto.example/pdf-tools/how-it-works.html";

    public UserGuideDialog()
    {
        InitializeComponent();
        // Dark title-bar mode is applied once the native window handle exists, using the theme
        // that is current at that moment.
        SourceInitialized += (_, _) => PdfUnlocker.Theming.ThemeManager.ApplyImmersiveDarkMode(this, PdfUnlocker.Theming.ThemeManager.Current == PdfUnlocker.Theming.AppTheme.Dark);
        // Later theme switches re-apply the same call with the new theme.
        PdfUnlocker.Theming.ThemeManager.ThemeChanged += (_, theme) => PdfUnlocker.Theming.ThemeManager.ApplyImmersiveDarkMode(this, theme == PdfUnlocker.Theming.AppTheme.Dark);
    }

    private void DetailedWalkthrough_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true so the address opens in the default browser instead of
            // being started as an executable.
            Process.Start(new ProcessStartInfo(DetailedWalkthroughUrl) { UseShellExecute = true });
        }
        catch(Exception ex)
        {
            ModernMessageBox.Show(this,"Could not open browser automatically: "+ex.Message+"\n\nPlease visit:\n"+DetailedWalkthroughUrl,"Open Walk-Through",MessageBoxButton.OK,MessageBoxImage.Information);
        }
    }

    private void BuyNow_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://selnoto.example/software/remove-pdf-password"){UseShellExecute=true});
        }
        catch(Exception ex)
        {
            ModernMessageBox.Show(this,"Could not open browser automatically: "+ex.Message+"\n\nPlease visit:\nhttps://selnoto.example/software/remove-pdf-password","Open Link",MessageBoxButton.OK,MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender,RoutedEventArgs e)
    {
        Close();
    }
}}
