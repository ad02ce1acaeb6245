using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace PdfUnlocker.Theming
{
    public enum AppTheme
    {
        Light,
        Dark
    }

    /// <summary>Swaps the Light and Dark brush dictionaries and the windows' title-bar mode.</summary>
    public static class ThemeManager
    {
        private const int DwmUseImmersiveDarkMode = 20;

        private static ResourceDictionary? _themeDictionary;

        public static AppTheme Current { get; private set; } = AppTheme.Light;

        public static event EventHandler<AppTheme>? ThemeChanged;

        public static void Initialize()
        {
            Apply(AppTheme.Light);
        }

        public static void Toggle()
        {
            Apply(Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light);
            foreach (Window window in Application.Current.Windows)
            {
                ApplyImmersiveDarkMode(window, Current == AppTheme.Dark);
            }

            ThemeChanged?.Invoke(null, Current);
        }

        public static void ApplyImmersiveDarkMode(Window window, bool enabled)
        {
            window.SetResourceReference(Control.BackgroundProperty, "Brush.Window.Background");
            window.SetResourceReference(Control.ForegroundProperty, "Brush.Text.Primary");
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int value = enabled ? 1 : 0;
            DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
        }

        private static void Apply(AppTheme theme)
        {
            var dictionary = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/PdfUnlocker;component/Themes/{theme}.xaml", UriKind.Absolute)
            };
            var merged = Application.Current.Resources.MergedDictionaries;
            if (_themeDictionary != null)
            {
                merged.Remove(_themeDictionary);
            }

            merged.Add(dictionary);
            _themeDictionary = dictionary;
            Current = theme;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    }
}
