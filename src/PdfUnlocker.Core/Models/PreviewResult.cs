namespace PdfUnlocker.Models
{
    public sealed class PreviewResult
    {
        public int TotalPages { get; set; }

        public int PreviewPages { get; set; }

        public bool IsRestricted { get; set; }

        /// <summary>One PNG image per shown page.</summary>
        public List<byte[]> Pages { get; set; } = new List<byte[]>();
    }
}
