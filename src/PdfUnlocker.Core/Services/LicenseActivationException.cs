namespace PdfUnlocker.Services
{
    /// <summary>The licence server refused an activation; the message is the server's.</summary>
    public sealed class LicenseActivationException : Exception
    {
        public LicenseActivationException(string message) : base(message)
        {
        }
    }
}
