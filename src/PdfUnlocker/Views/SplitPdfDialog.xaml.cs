/*
 * Lets the user pick one of the supplied PDFs, choose a split by part count, by maximum size or by
 * both, and watch a live list of planned parts before confirming. Each input change rebuilds a
 * SplitOptions from the text boxes through BuildCurrentOptions and hands it, with the page count
 * and byte size, to PdfUnlockService.CalculateSplitParts for the preview. Split_Click checks the
 * same options, creates the destination folder and stores the target, options and planned parts in
 * Result before closing with DialogResult true. The _isInitializing flag keeps handlers from
 * recalculating until the constructor has filled every input.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Globalization;using System.IO;using System.Linq;using System.Text;using System.Windows;using System.Windows.Controls;using PdfUnlocker.Models;using PdfUnlocker.Services;
namespace PdfUnlocker.Views{public partial class SplitPdfDialog:Window{
private readonly List<PdfWorkItem> _availableItems;private PdfWorkItem _currentTarget;
/// <summary>
/// Starts true so change events raised while the constructor fills controls do nothing; it is
/// cleared just before the first preview.
/// </summary>
public SplitDialogResult? Result{get;private set;}private bool _isInitializing=true;
public SplitPdfDialog(PdfWorkItem initialTarget,IEnumerable<PdfWorkItem> availableTargets){
InitializeComponent();
this.SourceInitialized+=(s,e)=>PdfUnlocker.Theming.ThemeManager.ApplyImmersiveDarkMode(this,PdfUnlocker.Theming.ThemeManager.Current==PdfUnlocker.Theming.AppTheme.Dark);
_availableItems=availableTargets.ToList();
// With no available targets, the initial one is added so the dropdown always has an entry to show.
if(_availableItems.Count==0&&initialTarget!=null)_availableItems.Add(initialTarget);
// Throws only when the initial target is null and the list is empty; otherwise it falls back to
// the first listed item.
_currentTarget=initialTarget??_availableItems.FirstOrDefault()??throw new ArgumentException("At least one target PDF must be provided.");
PopulateDocumentDropdown();
TxtOutputFolder.Text=string.Empty;
InitializeDefaultInputs();
_isInitializing=false;
RecalculatePreview();
}
/// <summary>
/// Matches the current target by reference; selecting here raises SelectionChanged, which during
/// construction only updates _currentTarget.
/// </summary>
private void PopulateDocumentDropdown(){CmbTargetDocument.Items.Clear();foreach(var item in _availableItems){var cbi=new ComboBoxItem{Content=$"{item.FileName}  ({item.PageCount} pages, {item.FileSizeText})",Tag=item};CmbTargetDocument.Items.Add(cbi);if(item==_currentTarget)CmbTargetDocument.SelectedItem=cbi;}if(CmbTargetDocument.SelectedItem==null&&CmbTargetDocument.Items.Count>0)CmbTargetDocument.SelectedIndex=0;}
private void InitializeDefaultInputs(){
// A page count of zero or less is treated as one page, so the defaults below never divide by zero.
int totalPages=Math.Max(1,_currentTarget!.PageCount);
long fileSize=_currentTarget.FileSize;
// An unknown size (zero or negative) is assumed to be 10 MB for the default per-part limit.
double totalSizeMb=fileSize>0?fileSize/(1024.0*1024.0):10.0;
int rec=2;
// For example, 150 pages gives 5 parts, 30 gives 4, 10 gives 2, and a single page gives
// Math.Min(2,1) = 1.
if(totalPages>=100)rec=5;
else if(totalPages>=20)rec=4;
else if(totalPages>=4)rec=2;
else rec=Math.Min(2,totalPages);
TxtPartsCount.Text=rec.ToString(CultureInfo.InvariantCulture);
TxtBothPartsCount.Text=rec.ToString(CultureInfo.InvariantCulture);
// Rounded to one decimal with a 0.5 MB floor; a 12 MB file at 4 parts gives 3.0 MB per part.
double sizePer=Math.Max(0.5,Math.Round(totalSizeMb/rec,1));
if(sizePer<0.1)sizePer=1.0;
TxtSizeLimit.Text=sizePer.ToString("0.0",CultureInfo.InvariantCulture);
TxtBothSizeLimit.Text=sizePer.ToString("0.0",CultureInfo.InvariantCulture);
LblFilesHelper.Text=$"parts (2 to {totalPages})";
LblSizeHelper.Text=$"Total: {totalSizeMb:0.0} MB";
}
/// <summary>
/// Changing documents after construction resets all inputs to that document's defaults before
/// previewing.
/// </summary>
private void CmbTargetDocument_SelectionChanged(object sender,SelectionChangedEventArgs e){if(CmbTargetDocument.SelectedItem is ComboBoxItem item&&item.Tag is PdfWorkItem target){_currentTarget=target;if(!_isInitializing){InitializeDefaultInputs();RecalculatePreview();}}}
private void SplitMode_Changed(object sender,RoutedEventArgs e){if(!_isInitializing)RecalculatePreview();}
private void Input_Changed(object sender,System.Windows.Controls.TextChangedEventArgs e){if(!_isInitializing)RecalculatePreview();}
private SplitOptions BuildCurrentOptions(){
// An empty folder box falls back to the base output folder, which then goes through
// EnsureParentFolder like any other path.
string outputFolder=TxtOutputFolder.Text.Trim();if(string.IsNullOrWhiteSpace(outputFolder))outputFolder=PdfUnlockService.BaseOutputFolder;
string safeParentFolder=PdfUnlockService.EnsureParentFolder(outputFolder);
var opts=new SplitOptions{OutputFolder=safeParentFolder};
// Unparsable or too-small values fall back to 2 parts or 2.0 MB; sizes use the invariant culture,
// so a dot is the decimal separator. With neither radio button checked, Both is used.
if(RbByFiles.IsChecked==true){opts.Mode=SplitMode.ByNumberOfFiles;if(int.TryParse(TxtPartsCount.Text.Trim(),out int parts)&&parts>=2)opts.NumberOfParts=parts;else opts.NumberOfParts=2;}else if(RbBySize.IsChecked==true){opts.Mode=SplitMode.ByFileSize;if(double.TryParse(TxtSizeLimit.Text.Trim(),NumberStyles.Any,CultureInfo.InvariantCulture,out double mb)&&mb>0)opts.MaxSizeMb=mb;else opts.MaxSizeMb=2.0;}else{opts.Mode=SplitMode.Both;if(int.TryParse(TxtBothPartsCount.Text.Trim(),out int parts)&&parts>=2)opts.NumberOfParts=parts;else opts.NumberOfParts=2;if(double.TryParse(TxtBothSizeLimit.Text.Trim(),NumberStyles.Any,CultureInfo.InvariantCulture,out double mb)&&mb>0)opts.MaxSizeMb=mb;else opts.MaxSizeMb=2.0;}
return opts;}
private void RecalculatePreview(){
if(_currentTarget==null)return;var opts=BuildCurrentOptions();
// Unknown sizes are estimated at 50,000 bytes per page, so 20 pages count as 1,000,000 bytes.
int pages=Math.Max(1,_currentTarget.PageCount);long size=_currentTarget.FileSize>0?_currentTarget.FileSize:(long)pages*50000L;
var parts=PdfUnlockService.CalculateSplitParts(_currentTarget.FileName,pages,size,opts);
LstPartsPreview.ItemsSource=parts;TxtPreviewSummaryBadge.Text=$"{parts.Count} parts";
// Plain averages for the summary line: 20 pages in 4 parts shows about 5 pages per file.
double aPages=parts.Count>0?(double)pages/parts.Count:0;double aSize=parts.Count>0?size/(parts.Count*1024.0*1024.0):0;
TxtPreviewDetail.Text=$"Will produce {parts.Count} files • ~{aPages:0.#} pages/file • ~{aSize:0.##} MB each";}
/// <summary>
/// The dialog opens at the typed folder only if it exists; the chosen path is passed through
/// EnsureParentFolder before it is shown.
/// </summary>
private void BrowseFolder_Click(object sender,RoutedEventArgs e){string current=TxtOutputFolder.Text?.Trim()??string.Empty;using System.Windows.Forms.FolderBrowserDialog d=new(){Description="Select destination folder (files will be placed in 'PDF Password Remover' parent folder)"};d.SelectedPath=!string.IsNullOrWhiteSpace(current)&&System.IO.Directory.Exists(current)?current:PdfUnlockService.BaseOutputFolder;if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK&&!string.IsNullOrWhiteSpace(d.SelectedPath))TxtOutputFolder.Text=PdfUnlockService.EnsureParentFolder(d.SelectedPath);}
private void Split_Click(object sender,RoutedEventArgs e){
string outputPath=TxtOutputFolder.Text?.Trim()??string.Empty;string outputFolder=PdfUnlockService.EnsureParentFolder(string.IsNullOrWhiteSpace(outputPath)?PdfUnlockService.BaseOutputFolder:outputPath);
// If the folder cannot be created, the error is shown and the dialog stays open.
try{System.IO.Directory.CreateDirectory(outputFolder);}catch(Exception ex){ModernMessageBox.Show(this,$"Cannot create destination folder:\n{ex.Message}","Invalid Folder",MessageBoxButton.OK,MessageBoxImage.Error);return;}
var opts=BuildCurrentOptions();opts.OutputFolder=outputFolder;
int pages=Math.Max(1,_currentTarget!.PageCount);long size=_currentTarget.FileSize>0?_currentTarget.FileSize:(long)pages*50000L;
// More parts than pages are refused unless the document has a single page.
if(opts.Mode==SplitMode.ByNumberOfFiles||opts.Mode==SplitMode.Both){if(opts.NumberOfParts<2){ModernMessageBox.Show(this,"Please enter at least 2 parts to split.","Invalid Parts Count",MessageBoxButton.OK,MessageBoxImage.Warning);return;}if(opts.NumberOfParts>pages&&pages>1){ModernMessageBox.Show(this,$"Document has only {pages} pages. Cannot split into more than {pages} parts.","Parts Count Too High",MessageBoxButton.OK,MessageBoxImage.Warning);return;}}
if(opts.Mode==SplitMode.ByFileSize||opts.Mode==SplitMode.Both){if(opts.MaxSizeMb<=0.01){ModernMessageBox.Show(this,"Please enter a valid maximum file size (at least 0.05 MB).","Invalid File Size",MessageBoxButton.OK,MessageBoxImage.Warning);return;}}
var parts=PdfUnlockService.CalculateSplitParts(_currentTarget.FileName,pages,size,opts);
// Answering Yes returns to the dialog for changes; No goes ahead with the single-part plan.
if(parts.Count<2){if(ModernMessageBox.Show(this,"With the current settings, the document will not be divided into multiple files.\n\nWould you like to adjust the settings?","No Split Occurring",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)return;}
// Result carries the plan computed here, so the caller gets exactly the parts that passed these
// checks.
Result=new SplitDialogResult{TargetItem=_currentTarget,Options=opts,PlannedParts=parts};DialogResult=true;Close();
}
/// <summary>
/// Cancelling leaves Result null.
/// </summary>
private void Cancel_Click(object sender,RoutedEventArgs e){DialogResult=false;Close();}
}}
