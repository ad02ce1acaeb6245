/*
 * Lets the user choose which queued PDFs to merge, and confirms only when at least two eligible
 * ones are checked. Each queue entry is wrapped in a MergeSelectionItem that supplies labels,
 * theme brushes and a checkable flag, and that raises a change notification when the flag flips.
 * The dialog listens to every wrapper, so each check change recounts the selection and recomputes
 * the select-all box. The select-all handlers set the flag on eligible rows only, and a guard flag
 * keeps the recomputation from re-triggering them. On confirm, the chosen sources are stored in
 * SelectedItems and DialogResult is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using PdfUnlocker.Models;
using PdfUnlocker.Services;
using PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    /// <summary>
    /// Only IsChecked raises PropertyChanged; the status-derived labels and brushes reflect the
    /// source's state whenever a binding happens to read them.
    /// </summary>
    public sealed class MergeSelectionItem : INotifyPropertyChanged
    {
        public MergeSelectionItem(PdfWorkItem source)
        {
            Source = source;
        }

        public PdfWorkItem Source { get; }

        public string FileName => Source.FileName;

        /// <summary>
        /// A row is mergeable only if it finished successfully, has at least one page and the
        /// unlock service reports an export source for it, so a successful item with zero pages
        /// stays ineligible.
        /// </summary>
        public bool IsEligible => Source.Status == PdfWorkStatus.Success && Source.PageCount > 0 && PdfUnlockService.HasExportSource(Source);

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set {
                // The equality check suppresses notifications for no-op writes, so select-all over
                // rows that are already checked triggers no recount.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    Raise();
                }
            }
        }

        public string StatusLabel
        {
            get
            {
                // Any status not listed here, including queued, falls back to the "Queued" label.
                return Source.Status switch
                {
                    PdfWorkStatus.Success => "Success",
                    PdfWorkStatus.Failed => "Failed",
                    PdfWorkStatus.Skipped => "Skipped",
                    PdfWorkStatus.Processing => "Processing",
                    PdfWorkStatus.WaitingPassword => "Needs Password",
                    _ => "Queued"
                };
            }
        }

        public Brush BadgeColor
        {
            get
            {
                // Theme resources win; the fixed colors apply when there is no application, or the
                // key is missing or is not a Brush. Only success and failure get distinct badges,
                // and every other status shares the queued colors.
                return Source.Status switch
                {
                    PdfWorkStatus.Success => Application.Current?.TryFindResource("Brush.Status.Success.Bg") as Brush ?? new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xc7)),
                    PdfWorkStatus.Failed => Application.Current?.TryFindResource("Brush.Status.Failed.Bg") as Brush ?? new SolidColorBrush(Color.FromRgb(0xdc, 0x26, 0x26)),
                    _ => Application.Current?.TryFindResource("Brush.Status.Queued.Bg") as Brush ?? new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69))
                };
            }
        }

        public Brush BadgeTextColor
        {
            get
            {
                return Source.Status switch
                {
                    PdfWorkStatus.Success => Application.Current?.TryFindResource("Brush.Status.Success.Fg") as Brush ?? Brushes.White,
                    PdfWorkStatus.Failed => Application.Current?.TryFindResource("Brush.Status.Failed.Fg") as Brush ?? Brushes.White,
                    _ => Application.Current?.TryFindResource("Brush.Status.Queued.Fg") as Brush ?? Brushes.White
                };
            }
        }

        public Brush TextColor
        {
            get
            {
                // Ineligible rows use the muted brush. If checked, they still count toward the
                // selection label, but the merge ignores them.
                if (!IsEligible)
                {
                    return Application.Current?.TryFindResource("Brush.Text.Muted") as Brush ?? Brushes.Gray;
                }

                return Application.Current?.TryFindResource("Brush.Text.Primary") as Brush ?? Brushes.White;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name, so Raise() inside IsChecked reports
        /// "IsChecked", the name the dialog filters on.
        /// </summary>
        private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class MergeSelectionDialog : Window
    {
        public ObservableCollection<MergeSelectionItem> Items { get; }
        /// <summary>
        /// Stays empty unless a merge is confirmed, so callers should read it only after
        /// DialogResult is true.
        /// </summary>
        public List<PdfWorkItem> SelectedItems { get; private set; } = new List<PdfWorkItem>();

        /// <summary>
        /// Set while the dialog writes ChkSelectAll itself, so the Checked and Unchecked handlers
        /// don't treat that write as a user action and rewrite every row.
        /// </summary>
        private bool _suppressSelectAllEvents = false;

        public MergeSelectionDialog(IEnumerable<PdfWorkItem> queueItems)
        {
            InitializeComponent();
            
            // Applies the dark title bar once the window handle exists, using whichever theme is
            // current at that moment.
            this.SourceInitialized += (s, e) => ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);

            Items = new ObservableCollection<MergeSelectionItem>(queueItems.Select(i => new MergeSelectionItem(i)));
            DataContext = this;

            foreach (var item in Items)
            {
                // Handlers attach per item only; the collection is not watched for additions.
                item.PropertyChanged += Item_PropertyChanged;
            }

            UpdateSelectedCount();
            // With no eligible rows the select-all box has nothing to toggle, so it is disabled.
            ChkSelectAll.IsEnabled = Items.Any(i => i.IsEligible);
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MergeSelectionItem.IsChecked))
            {
                UpdateSelectedCount();
                SyncSelectAllCheckboxState();
            }
        }

        private void UpdateSelectedCount()
        {
            // Counts every checked row, eligible or not.
            int checkedCount = Items.Count(i => i.IsChecked);
            TxtSelectedCount.Text = $"{checkedCount} selected";
        }

        private void SyncSelectAllCheckboxState()
        {
            _suppressSelectAllEvents = true;
            var eligibleItems = Items.Where(i => i.IsEligible).ToList();
            // With three eligible rows, two checked gives unchecked and three checked gives
            // checked. An empty eligible list gives unchecked instead of the vacuous true from
            // All.
            ChkSelectAll.IsChecked = eligibleItems.Count > 0 && eligibleItems.All(i => i.IsChecked);
            _suppressSelectAllEvents = false;
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAllEvents) return;
            // Each assignment fires Item_PropertyChanged, which recounts and resyncs the box under
            // the guard; after the last row the box already matches.
            foreach (var item in Items.Where(i => i.IsEligible))
            {
                item.IsChecked = true;
            }
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAllEvents) return;
            foreach (var item in Items.Where(i => i.IsEligible))
            {
                item.IsChecked = false;
            }
        }

        private void MergeSelected_Click(object sender, RoutedEventArgs e)
        {
            var checkedItems = Items.Where(i => i.IsChecked && i.IsEligible).ToList();
            // Ineligible checked rows are dropped first. For example, two checked rows where one
            // failed leaves one, so the message shows and the dialog stays open.
            if (checkedItems.Count < 2)
            {
                ShowStatus("Please select at least 2 eligible PDFs to merge.");
                return;
            }

            SelectedItems = checkedItems.Select(i => i.Source).ToList();
            // SelectedItems is assigned before DialogResult, which closes a modal dialog, so the
            // list is ready when ShowDialog returns.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves SelectedItems as the empty list.
            DialogResult = false;
        }

        private void ShowStatus(string message)
        {
            // Once shown, the message stays visible; nothing here hides it again.
            TxtStatus.Text = message;
            TxtStatus.Visibility = Visibility.Visible;
        }
    }
}
