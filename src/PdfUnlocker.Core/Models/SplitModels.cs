using System.Globalization;

namespace PdfUnlocker.Models
{
    public enum SplitMode
    {
        ByNumberOfFiles,
        ByFileSize,
        Both
    }

    public sealed class SplitOptions
    {
        public string OutputFolder { get; set; } = string.Empty;

        public SplitMode Mode { get; set; }

        public int NumberOfParts { get; set; }

        public double MaxSizeMb { get; set; }
    }

    public sealed class SplitPart
    {
        public string FileName { get; set; } = string.Empty;

        /// <summary>1-based, inclusive.</summary>
        public int StartPage { get; set; }

        /// <summary>1-based, inclusive.</summary>
        public int EndPage { get; set; }

        public long EstimatedBytes { get; set; }

        public override string ToString()
        {
            var pages = StartPage == EndPage ? $"page {StartPage}" : $"pages {StartPage}-{EndPage}";
            var size = (EstimatedBytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture);
            return $"{FileName}  -  {pages}  (~{size} MB)";
        }
    }

    public sealed class SplitDialogResult
    {
        public PdfWorkItem TargetItem { get; set; } = null!;

        public SplitOptions Options { get; set; } = new SplitOptions();

        public List<SplitPart> PlannedParts { get; set; } = new List<SplitPart>();
    }
}
