namespace PdfUnlocker.Services
{
    public static class MessageSanitizer
    {
        private const int MaxLength = 300;

        /// <summary>The trimmed message, or the fallback when it is empty or is markup, JSON or too long to be a sentence meant for a person.</summary>
        public static string Sanitize(string? message, string fallback)
        {
            var text = message?.Trim() ?? string.Empty;
            bool unfit = text.Length == 0
                         || text.Length > MaxLength
                         || text.StartsWith('{')
                         || text.StartsWith('[')
                         || (text.Contains('<') && text.Contains('>'));
            return unfit ? fallback : text;
        }
    }
}
