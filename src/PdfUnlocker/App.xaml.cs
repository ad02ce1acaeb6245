using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using PdfUnlocker.Services;
using PdfUnlocker.Services.Interfaces;
using PdfUnlocker.Theming;
using PdfUnlocker.Views;

namespace PdfUnlocker
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Length == 1 &&
                (string.Equals(e.Args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(e.Args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    if (string.Equals(e.Args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase))
                        SelnoToTelemetry.OpenInstallPage();
                    else
                        SelnoToTelemetry.OpenUninstallPage();
                }
                finally { Shutdown(); }
                return;
            }
            ThemeManager.Initialize();
            DispatcherUnhandledException += (_, ex) =>
            {
                ModernMessageBox.Show(
                    "Unexpected error:\n" + ex.Exception.Message,
                    "PDF Password Remover",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                ex.Handled = true;
            };

            IDeviceIdentityProvider deviceIdentityProvider = new DeviceIdentityProvider();
            ILicenseService licenseService = new LicenseService(deviceIdentityProvider);
            await licenseService.ValidateStoredLicenseAsync(CancellationToken.None);

            MainWindow = new MainWindow(licenseService);
            MainWindow.Show();
        }
    }
}
