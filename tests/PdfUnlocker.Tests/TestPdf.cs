using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PdfUnlocker.Tests
{
    /// <summary>A temporary folder with the PDFs a test makes in it.</summary>
    public sealed class TestPdf : IDisposable
    {
        /// <summary>
        /// Each instance gets its own new temp folder, so parallel tests never share files.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("pdfunlocker-").FullName;

        public string Path(string name) => System.IO.Path.Combine(Folder, name);

        /// <summary>A text PDF with one page per text.</summary>
        public string Create(string name, params string[] pageTexts)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var text in pageTexts)
            {
                builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(40, 700), font);
            }

            var path = Path(name);
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        public string CreateEncrypted(string name, string userPassword, params string[] pageTexts)
        {
            // The unencrypted source gets a "plain-" prefix so that saving to Path(name) below
            // never overwrites the file that is still open for reading.
            var plain = Create("plain-" + name, pageTexts);
            using var document = PdfReader.Open(plain, PdfDocumentOpenMode.Modify);
            document.SecuritySettings.UserPassword = userPassword;
            // The owner password is derived from the user password, so the two always differ.
            document.SecuritySettings.OwnerPassword = userPassword + "-owner";
            var path = Path(name);
            document.Save(path);
            return path;
        }

        public static List<string> PageTexts(string path)
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            return document.GetPages().Select(p => p.Text).ToList();
        }

        /// <summary>
        /// Deletes recursively, taking every PDF this instance made with it.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }
}
