/*
 * Asks whether several selected files should be converted to Word as one merged document or as
 * separate ones. The answer is reported through Choice and DialogResult, and the caller's file
 * count fills the subtitle and description.
 */
using System;using System.Windows;
namespace PdfUnlocker.Views{
public enum WordOptionChoice{Merged,Separate,Cancel}

/// <summary>Clean choice dialog for Word DOCX conversion strategy.</summary>
public partial class WordOptionsDialog:Window
{
    /// <summary>
    /// Read after ShowDialog returns. If the window is closed without a button, this stays Merged,
    /// the enum default, and DialogResult is false.
    /// </summary>
    public WordOptionChoice Choice{get;private set;}

    public WordOptionsDialog(int fileCount)
    {
        InitializeComponent();
        SubtitleText.Text=$"{fileCount} documents ready to convert";
        DescriptionText.Text=$"You have selected {fileCount} files. Choose how you would like to convert them to Word (.docx):";
        SourceInitialized += (_, _) => PdfUnlocker.Theming.ThemeManager.ApplyImmersiveDarkMode(this, PdfUnlocker.Theming.ThemeManager.Current == PdfUnlocker.Theming.AppTheme.Dark);
    }

    private void WordMerged_Click(object sender,RoutedEventArgs e)
    {
        Choice=WordOptionChoice.Merged;
        // On a modal window, setting DialogResult closes it and makes ShowDialog return true.
        DialogResult=true;
    }

    private void WordSeparate_Click(object sender,RoutedEventArgs e)
    {
        Choice=WordOptionChoice.Separate;
        DialogResult=true;
    }

    private void Cancel_Click(object sender,RoutedEventArgs e)
    {
        Choice=WordOptionChoice.Cancel;
        DialogResult=false;
    }
}}
