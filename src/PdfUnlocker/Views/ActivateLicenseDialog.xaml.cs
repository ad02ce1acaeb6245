using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfUnlocker.Models;
using System.Diagnostics;
using PdfUnlocker.Services;
using PdfUnlocker.Services.Interfaces;
using ThemingsLib = PdfUnlocker.Theming;

namespace PdfUnlocker.Views
{
    public partial class ActivateLicenseDialog : Window
    {
        private readonly ILicenseService _licenseService;

        public bool LicenseActivated { get; private set; }
        public const string ExpectedKeyFormat = "WU-*****-*****-*****-*****";

        public ActivateLicenseDialog(ILicenseService licenseService)
        {
            InitializeComponent();
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            SourceInitialized += (s, e) =>
                ThemingsLib.ThemeManager.ApplyImmersiveDarkMode(this, ThemingsLib.ThemeManager.Current == ThemingsLib.AppTheme.Dark);
            ApplyActivation(_licenseService.LoadValidLicense());
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            var licenseKey = TxtKey.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ShowStatus("Please enter your license key in format WU-*****-*****-*****-*****.", GetStatusDangerBrush());
                return;
            }
            if (!IsValidFormat(licenseKey))
            {
                ShowStatus("Enter key in format WU-*****-*****-*****-*****.", GetStatusDangerBrush());
                return;
            }

            BtnActivate.IsEnabled = false;
            ShowStatus("Verifying license...", GetStatusInfoBrush());

            try
            {
                var activation = await _licenseService.ActivateAsync(licenseKey, CancellationToken.None);
                LicenseActivated = true;
                ApplyActivation(activation);
                TxtKey.Text = string.Empty;
                ShowStatus("License activated and protected for this Windows user and device.", GetStatusSuccessBrush());
            }
            catch (LicenseActivationException ex)
            {
                ShowStatus(ex.Message, GetStatusDangerBrush());
            }
            catch (HttpRequestException)
            {
                ShowStatus("The license server could not be reached. Check your connection and try again.", GetStatusDangerBrush());
            }
            catch (TaskCanceledException)
            {
                ShowStatus("The license server did not respond in time. Please try again.", GetStatusDangerBrush());
            }
            catch (InvalidOperationException ex)
            {
                ShowStatus(ex.Message, GetStatusDangerBrush());
            }
            finally
            {
                BtnActivate.IsEnabled = !string.IsNullOrWhiteSpace(TxtKey.Text);
            }
        }

        private void TxtKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            BtnActivate.IsEnabled = !string.IsNullOrWhiteSpace(TxtKey.Text);
            TxtStatus.Visibility = Visibility.Collapsed;
        }

        private void BuyLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://publisher.example/software/remove-pdf-password")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private static bool IsValidFormat(string key)
        {
            return Regex.IsMatch(key, @"^WU-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$");
        }

        private void ShowStatus(string message, Brush brush)
        {
            TxtStatus.Text = MessageSanitizer.Sanitize(
                message,
                "An unexpected response was received from the server. Please try again.");
            TxtStatus.Foreground = brush;
            TxtStatus.Visibility = Visibility.Visible;
        }

        private void ApplyActivation(StoredLicense activation)
        {
            var license = activation?.License;
            var isActive = license != null;
            LicensedToText.Text = string.IsNullOrWhiteSpace(license?.LicenseName) ? "-" : license.LicenseName;
            LicenseTypeText.Text = string.IsNullOrWhiteSpace(license?.LicenseType) ? "-" : license.LicenseType;
            ValidUntilText.Text = FormatExpiry(license?.ExpiresAt);
            DevicesUsedText.Text = isActive && license.MaxDevices > 0
                ? $"{license.ActivationCount} / {license.MaxDevices}"
                : "-";
            MaskedKeyText.Text = isActive && !string.IsNullOrWhiteSpace(license.LicenseKey)
                ? FormatBulletKey(license.LicenseKey)
                : string.Empty;
            MaskedKeyBorder.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            ActivationInputGrid.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
            if (FormatHintText != null)
                FormatHintText.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
            StatusText.Text = isActive ? "Active" : "Inactive";
            var successBrush = GetStatusSuccessBrush();
            var activeBadgeBrush = (Brush)Application.Current.TryFindResource("Brush.Status.Success.Bg")
                                   ?? BrushFromHex("#E0F2FE");
            var dangerBrush = GetStatusDangerBrush();
            var inactiveBadgeBrush = (Brush)Application.Current.TryFindResource("Brush.Status.Failed.Bg")
                                     ?? BrushFromHex("#FEE2E2");
            StatusText.Foreground = isActive ? successBrush : dangerBrush;
            StatusDot.Fill = isActive ? successBrush : dangerBrush;
            StatusBadge.Background = isActive ? activeBadgeBrush : inactiveBadgeBrush;
            BtnActivate.IsEnabled = !string.IsNullOrWhiteSpace(TxtKey.Text);
        }

        private static string FormatBulletKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;

            var normalized = key.Trim();
            var masked = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                masked.Append(ch == '-' ? '-' : '•');
            }

            return masked.ToString();
        }

        private Brush GetStatusDangerBrush()
        {
            return (Brush)Application.Current.TryFindResource("Brush.Status.Failed.Fg")
                   ?? BrushFromHex("#DC2626");
        }

        private Brush GetStatusSuccessBrush()
        {
            return (Brush)Application.Current.TryFindResource("Brush.Status.Success.Fg")
                   ?? BrushFromHex("#16A34A");
        }

        private Brush GetStatusInfoBrush()
        {
            return (Brush)Application.Current.TryFindResource("Brush.Text.Secondary")
                   ?? BrushFromHex("#64748B");
        }

        private static string FormatExpiry(string expiresAt)
        {
            if (string.IsNullOrWhiteSpace(expiresAt))
            {
                return "-";
            }

            if (!DateTimeOffset.TryParse(
                    expiresAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var expiry))
            {
                return "-";
            }

            return expiry.LocalDateTime.ToString("dd-MM-yyyy");
        }

        private static Brush BrushFromHex(string color)
        {
            return (Brush)new BrushConverter().ConvertFromString(color);
        }
    }
}
