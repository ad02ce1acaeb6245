using System.Security.Cryptography;
using System.Text;
using PdfUnlocker.Services.Interfaces;

namespace PdfUnlocker.Services
{
    public sealed class DeviceIdentityProvider : IDeviceIdentityProvider
    {
        public string DeviceId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Environment.MachineName}|{Environment.UserDomainName}\\{Environment.UserName}")));

        public string DeviceName => Environment.MachineName;
    }
}
