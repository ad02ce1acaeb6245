using System.Net;
using System.Net.Sockets;
using System.Text;
using LicenseServer;
using PdfUnlocker.Services;
using PdfUnlocker.Services.Interfaces;
using Xunit;

namespace PdfUnlocker.Tests
{
    public sealed class LicenseServiceTests : IDisposable
    {
        private const string Key = "WU-AAAAA-BBBBB-CCCCC-DDDDD";

        private readonly TestPdf _folder = new TestPdf();

        public void Dispose() => _folder.Dispose();

        private string StoragePath => _folder.Path("license.dat");

        /// <summary>
        /// Every call builds a new service on the same storage file, so state carries between
        /// instances only through that file.
        /// </summary>
        private LicenseService Service(string serverUrl, string deviceId = "device-A") =>
            new LicenseService(new FixedDevice(deviceId), serverUrl, StoragePath);

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is then released. A URL with nothing
        /// listening stands for an unreachable server.
        /// </summary>
        private static string FreeLoopbackUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/api/license/";
        }

        /// <summary>
        /// With $$ the single braces are literal JSON and only {{ }} interpolates. "O" writes the
        /// expiry as a round-trip ISO 8601 timestamp.
        /// </summary>
        private static string Grant(DateTimeOffset expiresAt) =>
            $$"""{"licenseKey":"{{Key}}","licenseName":"Jane Doe","licenseType":"Personal","expiresAt":"{{expiresAt:O}}","maxDevices":2,"activationCount":1}""";

        private async Task ActivateWithGrant(DateTimeOffset expiresAt)
        {
            // The server is closed after activation, so later loads in the calling test can read
            // only what was stored.
            using var server = new FixedReplyServer(FreeLoopbackUrl(), 200, Grant(expiresAt));
            await Service(server.Url).ActivateAsync(Key, CancellationToken.None);
        }

        [Fact]
        public async Task Activate_AgainstTheStandIn_IsRefusedWithItsMessage_AndStoresNothing()
        {
            var url = FreeLoopbackUrl();
            using var server = new RefusingLicenseServer(url.Replace("api/license/", ""));

            var error = await Assert.ThrowsAsync<LicenseActivationException>(() => Service(url).ActivateAsync(Key, CancellationToken.None));

            // The key named in the 403 body must reach the exception message.
            Assert.Contains(Key, error.Message);
            Assert.False(File.Exists(StoragePath));
        }

        [Fact]
        public async Task Activate_WhenTheServerIsUnreachable_ThrowsHttpRequestException()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => Service(FreeLoopbackUrl()).ActivateAsync(Key, CancellationToken.None));
        }

        [Fact]
        public async Task Activate_WithAnAnswerThatIsNotALicence_ThrowsInvalidOperation()
        {
            using var server = new FixedReplyServer(FreeLoopbackUrl(), 200, "<html>Welcome</html>");

            await Assert.ThrowsAsync<InvalidOperationException>(() => Service(server.Url).ActivateAsync(Key, CancellationToken.None));
            Assert.False(File.Exists(StoragePath));
        }

        [Fact]
        public async Task LoadValidLicense_ReturnsTheGrantedLicenceOnlyForThisDevice()
        {
            Assert.Null(Service(FreeLoopbackUrl()).LoadValidLicense());

            await ActivateWithGrant(DateTimeOffset.UtcNow.AddDays(30));

            var loaded = Service(FreeLoopbackUrl()).LoadValidLicense();
            // The fields checked here come from the grant body returned by the server.
            Assert.Equal((Key, "Jane Doe", 2), (loaded?.License.LicenseKey, loaded?.License.LicenseName, loaded?.License.MaxDevices));
            // A licence stored on device-A does not load for another device id.
            Assert.Null(Service(FreeLoopbackUrl(), "device-B").LoadValidLicense());
            // The stored file must not hold the licensee name as plain UTF-8 text.
            Assert.DoesNotContain("Jane Doe", Encoding.UTF8.GetString(File.ReadAllBytes(StoragePath)));
        }

        [Fact]
        public async Task LoadValidLicense_IsNullOnceTheLicenceHasExpired()
        {
            // An expired grant is still written to disk but is not returned as valid.
            await ActivateWithGrant(DateTimeOffset.UtcNow.AddDays(-1));

            Assert.True(File.Exists(StoragePath));
            Assert.Null(Service(FreeLoopbackUrl()).LoadValidLicense());
        }

        [Fact]
        public async Task ValidateStoredLicense_KeepsItWhenTheServerIsUnreachable_AndRemovesItWhenRefused()
        {
            await ActivateWithGrant(DateTimeOffset.UtcNow.AddDays(30));

            // An unreachable server keeps the stored licence, while a refusal deletes the file.
            await Service(FreeLoopbackUrl()).ValidateStoredLicenseAsync(CancellationToken.None);
            Assert.NotNull(Service(FreeLoopbackUrl()).LoadValidLicense());

            var url = FreeLoopbackUrl();
            using var server = new RefusingLicenseServer(url.Replace("api/license/", ""));
            await Service(url).ValidateStoredLicenseAsync(CancellationToken.None);
            Assert.Null(Service(url).LoadValidLicense());
            Assert.False(File.Exists(StoragePath));
        }

        [Fact]
        public void MessageSanitizer_KeepsASentence_AndFallsBackForMarkupJsonOrNothing()
        {
            Assert.Equal("The license key is not valid.", MessageSanitizer.Sanitize("  The license key is not valid. ", "fallback"));
            Assert.Equal("fallback", MessageSanitizer.Sanitize("<html><body>502 Bad Gateway</body></html>", "fallback"));
            Assert.Equal("fallback", MessageSanitizer.Sanitize("{\"error\":\"x\"}", "fallback"));
            Assert.Equal("fallback", MessageSanitizer.Sanitize(" ", "fallback"));
            // A 400-character message is too long to keep and falls back.
            Assert.Equal("fallback", MessageSanitizer.Sanitize(new string('a', 400), "fallback"));
        }

        private sealed class FixedDevice : IDeviceIdentityProvider
        {
            public FixedDevice(string deviceId) => DeviceId = deviceId;

            public string DeviceId { get; }

            public string DeviceName => "Test machine";
        }

        /// <summary>This test's own licence server: every request gets the same reply.</summary>
        private sealed class FixedReplyServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public FixedReplyServer(string url, int status, string body)
            {
                Url = url;
                _listener.Prefixes.Add(url);
                _listener.Start();
                _ = Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        context.Response.StatusCode = status;
                        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                        context.Response.Close();
                    }
                });
            }

            public string Url { get; }

            public void Dispose() => _listener.Close();
        }
    }
}
