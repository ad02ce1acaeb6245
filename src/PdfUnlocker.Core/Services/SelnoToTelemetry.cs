using System.Diagnostics;

namespace PdfUnlocker.Services
{
    /// <summary>Pages the installer opens after installing (--telemetry-install) and uninstalling (--telemetry-uninstall).</summary>
    public static class SelnoToTelemetry
    {
        public const string InstallPageUrl = "https://selnoto.example/pdf-tools/thank-you.html";
        public const string UninstallPageUrl = "https://selnoto.example/pdf-tools/uninstall-feedback.html";

        public static void OpenInstallPage() => OpenInBrowser(InstallPageUrl);

        public static void OpenUninstallPage() => OpenInBrowser(UninstallPageUrl);

        private static void OpenInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
