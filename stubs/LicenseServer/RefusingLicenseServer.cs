// Stand-in for the vendor's licence server, which cannot be had here. It answers every
// activate and validate request with 403 and a JSON message naming the refused key: it grants nothing.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:5178/";

        private readonly HttpListener _listener = new HttpListener();

        public RefusingLicenseServer(string prefix)
        {
            _listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var answer = Answer(context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync());
                context.Response.StatusCode = answer.Status;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message = answer.Message }));
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private static (int Status, string Message) Answer(string path, string body)
        {
            if (!path.EndsWith("/activate", StringComparison.OrdinalIgnoreCase) && !path.EndsWith("/validate", StringComparison.OrdinalIgnoreCase))
            {
                return (404, "Not found.");
            }

            string key = "(none)";
            try
            {
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.TryGetProperty("licenseKey", out var value) && value.ValueKind == JsonValueKind.String)
                {
                    key = value.GetString()!;
                }
            }
            catch (JsonException)
            {
            }

            return (403, $"The license key {key} is not valid.");
        }

        public void Dispose() => _listener.Close();
    }
}
