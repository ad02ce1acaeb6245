using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfUnlocker.Models;
using PdfUnlocker.Services;
using PdfUnlocker.Services.Interfaces;
using PdfUnlocker.Views;

namespace PdfUnlocker.ViewModels
{
    /// <summary>
    /// Holds the queue and log the main window binds to and runs each job. Dialogs arrive through
    /// the Func and Action properties the window sets. Most are invoked with ?. and skipped while
    /// unset, but PromptPasswordFunc must be set before passwords are removed.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolution of the page images sent to the printer. Previews use RenderPreview's default.
        /// </summary>
        private const int PrintDpi = 150;

        private readonly ILicenseService _licenseService;
        private bool _isLicensed;
        private CancellationTokenSource? _runCancellation;
        /// <summary>
        /// Items in the current password run that have not started yet. Cleanup marks them Skipped.
        /// </summary>
        private List<PdfWorkItem> _notReached = new List<PdfWorkItem>();

        public MainViewModel(ILicenseService licenseService)
        {
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            // Read here and again in OnLicenseActivated. It decides whether previews are
            // restricted.
            _isLicensed = _licenseService.LoadValidLicense() != null;
            // The filter sits on the default view the grid binds to, so QueueItems keeps every
            // item. A blank search shows all.
            CollectionViewSource.GetDefaultView(QueueItems).Filter = item =>
                string.IsNullOrWhiteSpace(SearchText) || ((PdfWorkItem)item).FileName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase);

            // Commands that start jobs are disabled while IsBusy is set. IsBusy's setter triggers
            // the re-query.
            AddFolderCommand = new RelayCommand(async _ => await AddFolderAsync(), _ => !IsBusy);
            // ToList takes a snapshot of the pending items, so files added during the run wait for
            // the next run.
            RemovePasswordsCommand = new RelayCommand(async _ => await UnlockAsync(QueueItems.Where(IsPending).ToList()), _ => !IsBusy);
            UnlockSingleCommand = new RelayCommand(async p => await UnlockAsync(new List<PdfWorkItem> { (PdfWorkItem)p! }), p => !IsBusy && p is PdfWorkItem item && IsPending(item));
            // Preview is not gated on IsBusy, only on the unlocked copy existing on disk.
            PreviewItemCommand = new RelayCommand(async p => await RenderPreviewAsync((PdfWorkItem)p!), p => p is PdfWorkItem item && PdfUnlockService.HasExportSource(item));
            MergeCommand = new RelayCommand(async _ => await MergeAsync(), _ => !IsBusy);
            SplitCommand = new RelayCommand(async _ => await SplitAsync(), _ => !IsBusy);
            PrintCommand = new RelayCommand(async _ => await PrintAsync(), _ => !IsBusy);
            ConvertToWordCommand = new RelayCommand(async _ => await ConvertToWordAsync(), _ => !IsBusy);
            // Only finished items are shown. Queued, Processing and WaitingPassword are left out.
            ShowProcessedCommand = new RelayCommand(_ => ShowProcessedWindowAction?.Invoke(
                QueueItems.Where(i => i.Status is PdfWorkStatus.Success or PdfWorkStatus.Failed or PdfWorkStatus.Skipped).ToList()));
            ActivateLicenseCommand = new RelayCommand(_ => ShowActivateLicenseAction?.Invoke());
            UserGuideCommand = new RelayCommand(_ => ShowGuideDialogAction?.Invoke());
            AboutCommand = new RelayCommand(_ => ShowAboutDialogAction?.Invoke());
        }

        public ObservableCollection<PdfWorkItem> QueueItems { get; } = new ObservableCollection<PdfWorkItem>();

        public ObservableCollection<string> LogLines { get; } = new ObservableCollection<string>();

        private PdfWorkItem? _selectedItem;
        public PdfWorkItem? SelectedItem
        {
            get => _selectedItem;
            set { _selectedItem = value; Raise(); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                Raise();
                // RelayCommand's CanExecuteChanged is CommandManager.RequerySuggested. Without
                // this call, buttons keep their old enabled state until the next input.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null becomes empty, so the filter's string calls never receive null.
                _searchText = value ?? string.Empty;
                Raise();
                // The filter runs again only on Refresh.
                CollectionViewSource.GetDefaultView(QueueItems).Refresh();
            }
        }

        public Func<string>? PickFolderFunc { get; set; }
        public Func<string, string, Task<string?>>? PromptPasswordFunc { get; set; }
        public Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? ShowMessageBoxFunc { get; set; }
        public Func<string, string, string, Action, MessageBoxImage, MessageBoxResult>? ShowMessageWithActionFunc { get; set; }
        public Action<IReadOnlyList<PdfWorkItem>>? ShowProcessedWindowAction { get; set; }
        public Action? ShowActivateLicenseAction { get; set; }
        public Func<List<PdfWorkItem>, List<PdfWorkItem>?>? ShowMergeSelectionAction { get; set; }
        public Func<PdfWorkItem, List<PdfWorkItem>, SplitDialogResult?>? ShowSplitDialogFunc { get; set; }
        public Func<int, PrintOptionChoice>? ShowPrintOptionsFunc { get; set; }
        public Func<int, WordOptionChoice>? ShowWordOptionsFunc { get; set; }
        public Action<string, PreviewResult>? ShowPreviewAction { get; set; }
        public Action? ShowAboutDialogAction { get; set; }
        public Action? ShowGuideDialogAction { get; set; }

        public ICommand AddFolderCommand { get; }
        public ICommand RemovePasswordsCommand { get; }
        public ICommand UnlockSingleCommand { get; }
        public ICommand PreviewItemCommand { get; }
        public ICommand MergeCommand { get; }
        public ICommand SplitCommand { get; }
        public ICommand PrintCommand { get; }
        public ICommand ConvertToWordCommand { get; }
        public ICommand ShowProcessedCommand { get; }
        public ICommand ActivateLicenseCommand { get; }
        public ICommand UserGuideCommand { get; }
        public ICommand AboutCommand { get; }

        /// <summary>
        /// WaitingPassword counts as pending, so a file whose prompt was cancelled is retried.
        /// </summary>
        private static bool IsPending(PdfWorkItem item) => item.Status is PdfWorkStatus.Queued or PdfWorkStatus.WaitingPassword;

        private List<PdfWorkItem> ExportableItems() => QueueItems.Where(PdfUnlockService.HasExportSource).ToList();

        public async Task AddFilesOrDirectoriesAsync(string[] paths)
        {
            var skipped = new List<string>();
            // The file system scan runs on the thread pool. The queue and log are changed only
            // after the await, on the caller's context.
            var pdfs = await Task.Run(() => PdfUnlockService.CollectPdfFiles(paths, skipped));
            foreach (var path in skipped)
            {
                Log($"Skipped (not a PDF file): {Path.GetFileName(path)}");
            }

            foreach (var path in pdfs)
            {
                // The check also sees items added earlier in this loop, so a file dropped twice at
                // once is added only once. Paths compare ignoring case.
                if (QueueItems.Any(i => string.Equals(i.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    Log($"Already in the queue: {Path.GetFileName(path)}");
                    continue;
                }

                QueueItems.Add(new PdfWorkItem(path));
                Log($"Added: {Path.GetFileName(path)}");
            }
        }

        public void RemoveItem(PdfWorkItem item)
        {
            if (QueueItems.Remove(item))
            {
                Log($"Removed: {item.FileName}");
            }
        }

        public async Task RenderPreviewAsync(PdfWorkItem item)
        {
            if (!PdfUnlockService.HasExportSource(item))
            {
                return;
            }

            // Captured before the worker starts, so the licence state at the time of the request
            // applies.
            bool restricted = !_isLicensed;
            var preview = await Task.Run(() => PdfUnlockService.RenderPreview(item.OutputPath!, restricted));
            Log($"Preview: {item.FileName} ({preview.PreviewPages} of {preview.TotalPages} page(s))");
            ShowPreviewAction?.Invoke(item.FileName, preview);
        }

        public void OnLicenseActivated()
        {
            _isLicensed = _licenseService.LoadValidLicense() != null;
            Log(_isLicensed
                ? "License activated: previews now show every page."
                : "The license could not be loaded; previews stay limited to the first pages.");
        }

        /// <summary>Cancels a running password removal; the files it has not reached are marked Skipped.</summary>
        public void Cleanup()
        {
            // The token is checked only between items, so the file being unlocked still finishes.
            // _notReached holds only files not yet started.
            _runCancellation?.Cancel();
            foreach (var item in _notReached)
            {
                item.Message = "Cancelled";
                item.Status = PdfWorkStatus.Skipped;
            }

            _notReached.Clear();
        }

        private async Task AddFolderAsync()
        {
            var folder = PickFolderFunc?.Invoke();
            if (!string.IsNullOrWhiteSpace(folder))
            {
                await AddFilesOrDirectoriesAsync(new[] { folder });
            }
        }

        private async Task UnlockAsync(List<PdfWorkItem> items)
        {
            if (items.Count == 0)
            {
                ShowNothingToDo("There are no files waiting for their password to be removed.\nAdd PDF files or a folder first.", "Remove Passwords");
                return;
            }

            using var cancellation = new CancellationTokenSource();
            // Published so Cleanup can cancel the run. It is cleared in the finally below, before
            // the using disposes the source.
            _runCancellation = cancellation;
            _notReached = new List<PdfWorkItem>(items);
            IsBusy = true;
            try
            {
                while (_notReached.Count > 0 && !cancellation.IsCancellationRequested)
                {
                    var item = _notReached[0];
                    // Each item is removed before it starts, so _notReached always holds exactly
                    // the files Cleanup should skip.
                    _notReached.RemoveAt(0);
                    // The Select is lazy and read at each call, so paths given to earlier items in
                    // this run count as taken.
                    await PdfUnlockService.UnlockItemAsync(item, PdfUnlockService.BaseOutputFolder, PromptPasswordFunc!, QueueItems.Select(i => i.OutputPath));
                    Log($"{item.FileName}: {item.Message}");
                }
            }
            finally
            {
                _runCancellation = null;
                IsBusy = false;
            }

            // A cancelled run shows no summary.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            // Counts only this run's items.
            int unlocked = items.Count(i => i.Status == PdfWorkStatus.Success);
            ShowDone($"Passwords removed from {unlocked} of {items.Count} file(s).", "Remove Passwords", PdfUnlockService.BaseOutputFolder);
        }

        private async Task MergeAsync()
        {
            // Checked before the dialog so it never opens with fewer than two usable files. The
            // dialog still receives the whole queue.
            if (ExportableItems().Count < 2)
            {
                ShowNothingToDo("Merging needs at least two files whose passwords have been removed.", "Merge PDFs");
                return;
            }

            var chosen = ShowMergeSelectionAction?.Invoke(QueueItems.ToList());
            // A cancelled dialog (null) or fewer than two picks does nothing.
            if (chosen == null || chosen.Count < 2)
            {
                return;
            }

            // Named before the job, so the log and message show the same name as the file.
            var outputPath = Path.Combine(PdfUnlockService.BaseOutputFolder, PdfUnlockService.MergedFileName(".pdf"));
            if (await RunAsync("Merge PDFs", () => PdfUnlockService.Merge(chosen.Select(i => i.OutputPath!), outputPath)))
            {
                Log($"Merged {chosen.Count} files into {Path.GetFileName(outputPath)}");
                ShowDone($"{chosen.Count} files were merged into {Path.GetFileName(outputPath)}.", "Merge PDFs", PdfUnlockService.BaseOutputFolder);
            }
        }

        private async Task SplitAsync()
        {
            var targets = ExportableItems();
            if (targets.Count == 0)
            {
                ShowNothingToDo("There is no file to split yet. Remove the password from a file first.", "Split PDF");
                return;
            }

            // Starts on the selected item when it can be split, else on the first candidate.
            var initial = SelectedItem != null && targets.Contains(SelectedItem) ? SelectedItem : targets[0];
            var result = ShowSplitDialogFunc?.Invoke(initial, targets);
            if (result == null)
            {
                return;
            }

            var written = new List<string>();
            // written is set on the worker thread and read only after the await.
            if (await RunAsync("Split PDF", () => written = PdfUnlockService.Split(result.TargetItem.OutputPath!, result.PlannedParts, result.Options.OutputFolder)))
            {
                Log($"Split {result.TargetItem.FileName} into {written.Count} files");
                ShowDone($"{result.TargetItem.FileName} was split into {written.Count} files.", "Split PDF", result.Options.OutputFolder);
            }
        }

        private async Task PrintAsync()
        {
            var targets = ExportableItems();
            if (targets.Count == 0)
            {
                ShowNothingToDo("There is no file to print yet. Remove the password from a file first.", "Print");
                return;
            }

            // A single file skips the dialog and prints on its own. A missing dialog counts as
            // Cancel.
            var choice = targets.Count > 1 ? ShowPrintOptionsFunc?.Invoke(targets.Count) ?? PrintOptionChoice.Cancel : PrintOptionChoice.Separate;
            if (choice == PrintOptionChoice.Cancel)
            {
                return;
            }

            var documents = new List<(string Name, PreviewResult Pages)>();
            bool rendered = await RunAsync("Print", () => documents = PdfUnlockService.RenderForPrint(targets, choice == PrintOptionChoice.Merged, PrintDpi));
            if (!rendered)
            {
                return;
            }

            // Printing builds WPF objects, so it runs here on the window's thread, outside
            // RunAsync and after IsBusy is cleared. Its failures are caught separately.
            try
            {
                foreach (var document in documents)
                {
                    PrintPages(document.Name, document.Pages.Pages);
                    Log($"Sent to the default printer: {document.Name}");
                }
            }
            catch (Exception ex)
            {
                Log($"Print failed: {ex.Message}");
                ShowMessageBoxFunc?.Invoke($"Print failed:\n{ex.Message}", "Print", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Prints page images to the default printer without showing a dialog.</summary>
        private static void PrintPages(string description, IEnumerable<byte[]> pngPages)
        {
            // The dialog is never shown. PrintDocument sends the job to the default queue, and the
            // dialog's printable area sets the page size.
            var printDialog = new PrintDialog();
            var document = new FixedDocument();
            foreach (var png in pngPages)
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the stream at EndInit, so the image no longer depends on the
                // stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();

                var page = new FixedPage { Width = printDialog.PrintableAreaWidth, Height = printDialog.PrintableAreaHeight };
                // Uniform keeps each page's aspect ratio inside the printable area.
                page.Children.Add(new Image { Source = image, Width = page.Width, Height = page.Height, Stretch = Stretch.Uniform });
                document.Pages.Add(new PageContent { Child = page });
            }

            printDialog.PrintDocument(document.DocumentPaginator, description);
        }

        private async Task ConvertToWordAsync()
        {
            var targets = ExportableItems();
            if (targets.Count == 0)
            {
                ShowNothingToDo("There is no file to convert yet. Remove the password from a file first.", "Convert to Word");
                return;
            }

            var choice = targets.Count > 1 ? ShowWordOptionsFunc?.Invoke(targets.Count) ?? WordOptionChoice.Cancel : WordOptionChoice.Separate;
            if (choice == WordOptionChoice.Cancel)
            {
                return;
            }

            // Read once, so the job and the Open Folder message use the same folder.
            var folder = PdfUnlockService.BaseOutputFolder;
            var written = new List<string>();
            bool converted = await RunAsync("Convert to Word", () => written = PdfUnlockService.ConvertItemsToWord(targets, choice == WordOptionChoice.Merged, folder));
            if (converted)
            {
                Log($"Converted to Word: {string.Join(", ", written.Select(Path.GetFileName))}");
                ShowDone($"{written.Count} Word document(s) written.", "Convert to Word", folder);
            }
        }

        /// <summary>Runs a job off the window's thread; a failure is logged and shown.</summary>
        private async Task<bool> RunAsync(string title, Action work)
        {
            // IsBusy covers the whole job and is cleared in the finally, even on failure.
            IsBusy = true;
            try
            {
                // An exception from work surfaces at this await. It becomes a logged message and a
                // false return, so callers show no success message.
                await Task.Run(work);
                return true;
            }
            catch (Exception ex)
            {
                Log($"{title} failed: {ex.Message}");
                ShowMessageBoxFunc?.Invoke($"{title} failed:\n{ex.Message}", title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ShowNothingToDo(string message, string title)
        {
            ShowMessageBoxFunc?.Invoke(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowDone(string message, string title, string folder)
        {
            ShowMessageWithActionFunc?.Invoke($"{message}\n\nSaved in:\n{folder}", title, "Open Folder", () => OpenFolder(folder), MessageBoxImage.Information);
        }

        private static void OpenFolder(string folder)
        {
            try
            {
                // UseShellExecute lets the shell open the folder. Any failure to open it is
                // ignored.
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void Log(string message)
        {
            LogLines.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
