/*
 * Builds a MainViewModel around the injected license service, makes it the DataContext, and fills
 * its delegate properties with functions that open modal dialogs owned by this window. The view
 * model can then ask for folders, passwords, choices and messages without referring to view types.
 * Each dialog helper blocks in ShowDialog, then returns the dialog's value when the result is
 * true, or null, Cancel or an empty string otherwise. Window events handle exit confirmation, file
 * drag-and-drop, log auto-scrolling, theme toggling and clearing focus from the search box.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PdfUnlocker.Models;
using PdfUnlocker.Services;
using PdfUnlocker.Services.Interfaces;
using PdfUnlocker.Theming;
using PdfUnlocker.ViewModels;

namespace PdfUnlocker.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly ILicenseService _licenseService;

        public MainWindow(ILicenseService licenseService)
        {
            InitializeComponent();

            // The null check runs before the view model is built. The same service instance is
            // later passed to ActivateLicenseDialog, so the view model and the dialog work against
            // one object.
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));

            _vm = new MainViewModel(_licenseService);
            DataContext = _vm;

            // Apply titlebar dark mode once window handle is created
            SourceInitialized += (s, e) => ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);

            // Wire up interactive functions
            _vm.PickFolderFunc = () =>
            {
                // The using declaration disposes the dialog once the delegate returns. A cancelled
                // pick yields string.Empty, not null, so callers must test for an empty path.
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select folder for PDF files"
                };

                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : string.Empty;
            };

            // PromptPasswordAsync blocks on a modal dialog and hands back an already completed
            // Task, so awaiting it never actually waits.
            _vm.PromptPasswordFunc = (name, message) => PromptPasswordAsync(name, message);
            _vm.ShowMessageBoxFunc = (msg, title, btns, icon) => ModernMessageBox.Show(this, msg, title, btns, icon);
            _vm.ShowMessageWithActionFunc = (msg, title, actionText, action, icon) => ModernMessageBox.ShowWithAction(this, msg, title, actionText, action, icon);
            _vm.ShowProcessedWindowAction = items => ShowProcessedFilesWindow(items);
            _vm.ShowActivateLicenseAction = () => ShowActivateLicenseDialog();
            _vm.ShowMergeSelectionAction = (queueItems) => ShowMergeSelectionDialog(queueItems);
            _vm.ShowSplitDialogFunc = (initialTarget, availableTargets) => ShowSplitDialog(initialTarget, availableTargets);
            _vm.ShowPrintOptionsFunc = (count) => ShowPrintOptionsDialog(count);
            _vm.ShowWordOptionsFunc = (count) => ShowWordOptionsDialog(count);
            _vm.ShowPreviewAction = (name, preview) => ShowPreviewDialog(name, preview);
            _vm.ShowAboutDialogAction = () => ShowAboutDialog();
            _vm.ShowGuideDialogAction = () => ShowUserGuideDialog();

            // Automatic Auto-Scrolling for Logs
            _vm.LogLines.CollectionChanged += (s, e) =>
            {
                // Posting at Background priority lets the ListBox take in and lay out the new line
                // before ScrollIntoView runs. The empty catch stops a failed scroll from escaping
                // the dispatcher callback.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        if (LogListBox != null && LogListBox.Items.Count > 0)
                        {
                            var lastItem = LogListBox.Items[LogListBox.Items.Count - 1];
                            LogListBox.ScrollIntoView(lastItem);
                        }
                    }
                    catch { }
                }));
            };

            Closing += Window_Closing;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Busy takes precedence over the queue count. For example, when the window is not busy
            // and 3 items are queued, the text reads "You have 3 file(s) in the queue".
            string message = _vm.IsBusy 
                ? "PDF Password Remover is currently processing files.\nExiting will cancel the current operation.\n\nDo you really want to exit?"
                : (_vm.QueueItems.Count > 0 
                    ? $"You have {_vm.QueueItems.Count} file(s) in the queue.\n\nDo you really want to exit?" 
                    : "Are you sure you want to exit PDF Password Remover?");

            var result = ModernMessageBox.Show(
                this,
                message,
                "Exit Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                // Any answer other than Yes cancels the close and keeps the window open, including
                // dismissing the box.
                e.Cancel = true;
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            _vm.Cleanup();
        }

        /// <summary>
        /// A true result returns the typed password. Any other result returns null, which tells the
        /// caller the prompt was cancelled.
        /// </summary>
        private Task<string?> PromptPasswordAsync(string fileName, string message)
        {
            var dialog = new PasswordDialog(fileName, message)
            {
                Owner = this
            };

            bool? result = dialog.ShowDialog();
            return Task.FromResult(result == true ? dialog.Password : null);
        }

        private void ShowProcessedFilesWindow(IReadOnlyList<PdfWorkItem> items)
        {
            var dialog = new ProcessedFilesWindow(items)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void ShowActivateLicenseDialog()
        {
            var dialog = new ActivateLicenseDialog(_licenseService)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // After a successful activation, the view model is notified and the current preview is
            // rendered again so it reflects the new license state. The render task is discarded,
            // so this method returns without waiting for it.
            if (dialog.LicenseActivated)
            {
                _vm.OnLicenseActivated();
                // Re-render the preview for the currently selected item
                if (_vm.SelectedItem != null)
                {
                    _ = _vm.RenderPreviewAsync(_vm.SelectedItem);
                }
            }
        }

        private List<PdfWorkItem>? ShowMergeSelectionDialog(List<PdfWorkItem> queueItems)
        {
            var dialog = new MergeSelectionDialog(queueItems)
            {
                Owner = this
            };

            bool? result = dialog.ShowDialog();
            // Null stands for a cancelled merge, as distinct from an empty selection list.
            return result == true ? dialog.SelectedItems : null;
        }

        private PrintOptionChoice ShowPrintOptionsDialog(int count)
        {
            var dialog = new PrintOptionsDialog(count)
            {
                Owner = this
            };
            // Closing the dialog without confirming maps to PrintOptionChoice.Cancel, so the
            // caller needs only one cancel check.
            return dialog.ShowDialog() == true ? dialog.Choice : PrintOptionChoice.Cancel;
        }

        private WordOptionChoice ShowWordOptionsDialog(int count)
        {
            var dialog = new WordOptionsDialog(count)
            {
                Owner = this
            };
            return dialog.ShowDialog() == true ? dialog.Choice : WordOptionChoice.Cancel;
        }

        private SplitDialogResult? ShowSplitDialog(PdfWorkItem initialTarget, List<PdfWorkItem> availableTargets)
        {
            var dialog = new SplitPdfDialog(initialTarget, availableTargets)
            {
                Owner = this
            };
            // The dialog's Result is used only when the dialog returns true. Otherwise null tells
            // the view model to abort the split.
            return dialog.ShowDialog() == true ? dialog.Result : null;
        }

        private void QueueGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_vm.SelectedItem == null)
                return;

            // A double-click unlocks items that are queued or waiting for a password, and previews
            // items that already succeeded. Other statuses do nothing. CanExecute is checked first
            // so that command guards still apply.
            if (_vm.SelectedItem.Status == PdfWorkStatus.WaitingPassword || _vm.SelectedItem.Status == PdfWorkStatus.Queued)
            {
                if (_vm.UnlockSingleCommand.CanExecute(_vm.SelectedItem))
                {
                    _vm.UnlockSingleCommand.Execute(_vm.SelectedItem);
                }
            }
            else if (_vm.SelectedItem.Status == PdfWorkStatus.Success)
            {
                if (_vm.PreviewItemCommand.CanExecute(_vm.SelectedItem))
                {
                    _vm.PreviewItemCommand.Execute(_vm.SelectedItem);
                }
            }
        }

        private void ShowPreviewDialog(string fileName, PreviewResult preview)
        {
            var dialog = new PreviewWindow(fileName, preview)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void ShowAboutDialog()
        {
            var dialog = new AboutDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void ShowUserGuideDialog()
        {
            var dialog = new UserGuideDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Toggle();
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The event is marked handled only for file drops, so other data falls through
                // with the None effect.
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Dropped paths may be files or folders; AddFilesOrDirectoriesAsync receives both
                // unchanged.
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (paths != null && paths.Length > 0)
                {
                    await _vm.AddFilesOrDirectoriesAsync(paths);
                }
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button's DataContext is its row's PdfWorkItem, which identifies the item
            // to remove.
            if (sender is System.Windows.FrameworkElement fe && fe.DataContext is PdfWorkItem item)
            {
                _vm.RemoveItem(item);
                // Marking the click handled keeps the routed event from being processed further up
                // the tree.
                e.Handled = true;
            }
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The named elements can be null before the XAML tree is loaded, so the handler
            // returns early in that case.
            if (SearchTextBox is null || SearchBoxBorder is null)
            {
                return;
            }

            // While the search box has keyboard focus, a mouse press anywhere outside its border
            // clears that focus. Presses inside the border, including on the box itself, keep it.
            if (SearchTextBox.IsKeyboardFocused && e.OriginalSource is DependencyObject source)
            {
                if (!IsDescendantOf(source, SearchBoxBorder))
                {
                    Keyboard.ClearFocus();
                }
            }
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Focus moves to the window before focus is cleared, so the text box loses
                // keyboard focus even though Escape was pressed inside it.
                Focus();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from current until it reaches target (true) or runs out of parents (false). A
        /// node counts as its own descendant.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject current, DependencyObject target)
        {
            while (current is not null)
            {
                if (ReferenceEquals(current, target))
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only Visual or Visual3D objects. Other nodes,
                // such as text content elements, are walked through the logical tree instead.
                current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }
    }
}
