using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace PdfUnlocker.Models
{
    public sealed class PdfWorkItem : INotifyPropertyChanged
    {
        public PdfWorkItem(string filePath)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
            FileSize = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
        }

        public string FilePath { get; }

        public string FileName { get; }

        public long FileSize { get; }

        public string FileSizeText => FileSize >= 1024 * 1024
            ? (FileSize / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
            : (FileSize / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";

        private int _pageCount;
        public int PageCount
        {
            get => _pageCount;
            set { _pageCount = value; Raise(); }
        }

        private PdfWorkStatus _status;
        public PdfWorkStatus Status
        {
            get => _status;
            set { _status = value; Raise(); }
        }

        private string _message = string.Empty;
        public string Message
        {
            get => _message;
            set { _message = value; Raise(); }
        }

        private string? _outputPath;
        /// <summary>The unlocked copy; null until the file is unlocked.</summary>
        public string? OutputPath
        {
            get => _outputPath;
            set { _outputPath = value; Raise(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
