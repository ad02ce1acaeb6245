namespace PdfUnlocker.Models
{
    public sealed class LicenseInfo
    {
        public string LicenseKey { get; set; } = string.Empty;

        public string LicenseName { get; set; } = string.Empty;

        public string LicenseType { get; set; } = string.Empty;

        /// <summary>ISO-8601; empty when the licence does not expire.</summary>
        public string ExpiresAt { get; set; } = string.Empty;

        public int MaxDevices { get; set; }

        public int ActivationCount { get; set; }
    }

    public sealed class StoredLicense
    {
        public LicenseInfo License { get; set; } = new LicenseInfo();

        public string DeviceId { get; set; } = string.Empty;
    }
}
