using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfUnlocker.Models;
using PdfUnlocker.Services.Interfaces;

namespace PdfUnlocker.Services
{
    /// <summary>Activates and re-checks licences with the licence server and keeps the granted one encrypted for this user and device.</summary>
    public sealed class LicenseService : ILicenseService
    {
        public const string ServerUrlVariable = "PDFUNLOCKER_LICENSE_SERVER";
        public const string DefaultServerUrl = "https://publisher.example/api/license/";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly IDeviceIdentityProvider _device;
        private readonly string _storagePath;
        private readonly HttpClient _http;

        public LicenseService(IDeviceIdentityProvider deviceIdentityProvider, string? serverUrl = null, string? storagePath = null)
        {
            _device = deviceIdentityProvider ?? throw new ArgumentNullException(nameof(deviceIdentityProvider));
            var url = serverUrl ?? Environment.GetEnvironmentVariable(ServerUrlVariable);
            url = string.IsNullOrWhiteSpace(url) ? DefaultServerUrl : url.Trim();
            _http = new HttpClient
            {
                BaseAddress = new Uri(url.EndsWith('/') ? url : url + "/"),
                Timeout = TimeSpan.FromSeconds(10)
            };
            _storagePath = storagePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PdfUnlockService.OutputFolderName, "license.dat");
        }

        public async Task<StoredLicense> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
        {
            using var response = await _http.PostAsJsonAsync(
                "activate",
                new { licenseKey, deviceId = _device.DeviceId, deviceName = _device.DeviceName },
                cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseActivationException(ReadMessage(body)
                    ?? $"The license server refused the activation ({(int)response.StatusCode}).");
            }

            LicenseInfo? license;
            try
            {
                license = JsonSerializer.Deserialize<LicenseInfo>(body, JsonOptions);
            }
            catch (JsonException)
            {
                license = null;
            }

            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                throw new InvalidOperationException("The license server sent a response that could not be read.");
            }

            var stored = new StoredLicense { License = license, DeviceId = _device.DeviceId };
            Save(stored);
            return stored;
        }

        public StoredLicense? LoadValidLicense()
        {
            var stored = LoadStored();
            if (stored == null || string.IsNullOrEmpty(stored.License.ExpiresAt))
            {
                return stored;
            }

            return DateTimeOffset.TryParse(stored.License.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiry)
                   && expiry > DateTimeOffset.UtcNow
                ? stored
                : null;
        }

        public async Task ValidateStoredLicenseAsync(CancellationToken cancellationToken)
        {
            var stored = LoadStored();
            if (stored == null)
            {
                return;
            }

            try
            {
                using var response = await _http.PostAsJsonAsync(
                    "validate",
                    new { licenseKey = stored.License.LicenseKey, deviceId = _device.DeviceId },
                    cancellationToken);
                int status = (int)response.StatusCode;
                if (status >= 400 && status < 500)
                {
                    File.Delete(_storagePath);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Unreachable or silent server: the stored licence stays until the server can answer.
            }
        }

        private static string? ReadMessage(string body)
        {
            try
            {
                using var json = JsonDocument.Parse(body);
                return json.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                    ? message.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The stored licence when it decrypts with this device's key and names this device.</summary>
        private StoredLicense? LoadStored()
        {
            if (!File.Exists(_storagePath))
            {
                return null;
            }

            try
            {
                var data = File.ReadAllBytes(_storagePath);
                var nonce = data.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
                var tag = data.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize);
                var cipher = data.AsSpan(nonce.Length + tag.Length);
                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(DeriveKey(), tag.Length);
                aes.Decrypt(nonce, cipher, tag, plain);
                var stored = JsonSerializer.Deserialize<StoredLicense>(plain, JsonOptions);
                return stored?.DeviceId == _device.DeviceId ? stored : null;
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException)
            {
                return null;
            }
        }

        private void Save(StoredLicense stored)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(stored, JsonOptions);
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(DeriveKey(), tag.Length))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_storagePath))!);
            File.WriteAllBytes(_storagePath, [.. nonce, .. tag, .. cipher]);
        }

        private byte[] DeriveKey() => SHA256.HashData(Encoding.UTF8.GetBytes("PDF Password Remover licence|" + _device.DeviceId));
    }
}
