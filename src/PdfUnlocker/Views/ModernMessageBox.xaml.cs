using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class ModernMessageBox : Window
    {
        /// <summary>
        /// Stays None until a button sets it or the Closed handler supplies a fallback, so a caller
        /// reading it after ShowDialog gets a concrete answer.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public ModernMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();

            // A blank or whitespace caption falls back to the default caption text, and TxtTitle
            // shows the same value as the window title.
            Title = string.IsNullOrWhiteSpace(caption) ? "PDF Password Remover" : caption;
            TxtTitle.Text = Title;
            TxtMessage.Text = message ?? string.Empty;

            ConfigureIcon(icon);
            ConfigureButtons(buttons);

            // Runs once the window's native source exists, and turns on dark mode only when the
            // current theme is Dark.
            SourceInitialized += (_, _) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            };

            // Covers a close where no handler set Result. For example, a YesNo box closed this way
            // reports No, an OKCancel or YesNoCancel box reports Cancel, and an OK box reports OK.
            Closed += (_, _) =>
            {
                if (Result == MessageBoxResult.None)
                {
                    Result = buttons switch
                    {
                        MessageBoxButton.OK => MessageBoxResult.OK,
                        MessageBoxButton.YesNo => MessageBoxResult.No,
                        _ => MessageBoxResult.Cancel
                    };
                }
            };
        }

        private void ConfigureIcon(MessageBoxImage icon)
        {
            var app = Application.Current;
            // With no Application there is no resource dictionary to search, so the badge keeps
            // the look its markup gives it.
            if (app == null) return;

            // Each case looks up a soft background brush, a strong foreground brush and a glyph
            // string by key, and FindResource throws if a key is missing. Stop, Hand, Exclamation
            // and Asterisk share values with Error, Warning and Information, so they land in those
            // cases.
            switch (icon)
            {
                case MessageBoxImage.Information:
                    IconBadge.Background = (Brush)app.FindResource("Brush.Info.Soft");
                    IconGlyph.Foreground = (Brush)app.FindResource("Brush.Info");
                    IconGlyph.Text = (string)app.FindResource("Icon.Info");
                    break;
                case MessageBoxImage.Warning:
                    IconBadge.Background = (Brush)app.FindResource("Brush.Warning.Soft");
                    IconGlyph.Foreground = (Brush)app.FindResource("Brush.Warning");
                    IconGlyph.Text = (string)app.FindResource("Icon.Warning");
                    break;
                case MessageBoxImage.Error:
                    IconBadge.Background = (Brush)app.FindResource("Brush.Danger.Soft");
                    IconGlyph.Foreground = (Brush)app.FindResource("Brush.Danger");
                    IconGlyph.Text = (string)app.FindResource("Icon.Cancel");
                    break;
                case MessageBoxImage.Question:
                    IconBadge.Background = (Brush)app.FindResource("Brush.Info.Soft");
                    IconGlyph.Foreground = (Brush)app.FindResource("Brush.Info");
                    IconGlyph.Text = (string)app.FindResource("Icon.Help");
                    break;
                default:
                    // Acts as informational if no icon specified
                    IconBadge.Background = (Brush)app.FindResource("Brush.Info.Soft");
                    IconGlyph.Foreground = (Brush)app.FindResource("Brush.Info");
                    IconGlyph.Text = (string)app.FindResource("Icon.Info");
                    break;
            }
        }

        /// <summary>
        /// Only switches buttons to Visible. A button not named for the chosen value keeps its
        /// markup visibility, and a value outside these four cases makes none visible here.
        /// </summary>
        private void ConfigureButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    BtnOk.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnOk.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    BtnNo.Visibility = Visibility.Visible;
                    BtnYes.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnNo.Visibility = Visibility.Visible;
                    BtnYes.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Set by ShowWithAction and invoked before the dialog closes when the action button is
        /// clicked.
        /// </summary>
        public Action? ActionCallback { get; set; }

        /// <summary>
        /// The callback runs first, so if it throws, Result and DialogResult are never set by this
        /// handler.
        /// </summary>
        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            ActionCallback?.Invoke();
            Result = MessageBoxResult.OK;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Result is written before DialogResult because setting DialogResult on a modal window
        /// closes it and raises Closed, and that handler's fallback applies only while Result is
        /// still None.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            DialogResult = true;
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            DialogResult = true;
        }

        /// <summary>
        /// DialogResult false closes the dialog for both No and Cancel, so callers tell these apart
        /// by Result rather than by what ShowDialog returns.
        /// </summary>
        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            DialogResult = false;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption = "PDF Password Remover", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            Window? owner = null;
            if (Application.Current != null)
            {
                // Prefers an active, visible window, then falls back to MainWindow, which may be
                // null or hidden and is then passed over by the next overload.
                owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                     ?? Application.Current.MainWindow;
            }

            return Show(owner, messageBoxText, caption, button, icon);
        }

        public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption = "PDF Password Remover", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dialog = new ModernMessageBox(messageBoxText, caption, button, icon);

            // An owner that is null or not visible is skipped, and the dialog centres on the
            // screen instead.
            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ShowDialog blocks until the window closes, and by then the Closed handler has made
            // Result something other than None.
            dialog.ShowDialog();
            return dialog.Result;
        }

        /// <summary>
        /// Builds an OK dialog and adds the action button only when both a non-blank label and a
        /// callback are given; otherwise it behaves like Show with OK. Clicking either button
        /// returns OK.
        /// </summary>
        public static MessageBoxResult ShowWithAction(Window? owner, string messageBoxText, string caption, string actionButtonText, Action action, MessageBoxImage icon = MessageBoxImage.Information)
        {
            var dialog = new ModernMessageBox(messageBoxText, caption, MessageBoxButton.OK, icon);
            
            if (!string.IsNullOrWhiteSpace(actionButtonText) && action != null)
            {
                dialog.BtnAction.Content = actionButtonText;
                dialog.BtnAction.Visibility = Visibility.Visible;
                dialog.ActionCallback = action;
            }

            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.ShowDialog();
            return dialog.Result;
        }
        
        /// <summary>
        /// Uses the same owner search as the Show overload without an owner, then passes everything
        /// on.
        /// </summary>
        public static MessageBoxResult ShowWithAction(string messageBoxText, string caption, string actionButtonText, Action action, MessageBoxImage icon = MessageBoxImage.Information)
        {
            Window? owner = null;
            if (Application.Current != null)
            {
                owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                     ?? Application.Current.MainWindow;
            }
            return ShowWithAction(owner, messageBoxText, caption, actionButtonText, action, icon);
        }
    }
}
