using PdfUnlocker.Models;

namespace PdfUnlocker.Services.Interfaces
{
    public interface ILicenseService
    {
        /// <summary>Activates the key for this device with the licence server and stores the licence it grants.</summary>
        Task<StoredLicense> ActivateAsync(string licenseKey, CancellationToken cancellationToken);

        /// <summary>The stored licence when it reads back for this device and has not expired, else null.</summary>
        StoredLicense? LoadValidLicense();

        /// <summary>Re-checks a stored licence with the server; a refused one is removed.</summary>
        Task ValidateStoredLicenseAsync(CancellationToken cancellationToken);
    }
}
