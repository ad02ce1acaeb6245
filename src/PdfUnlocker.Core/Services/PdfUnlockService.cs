using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfUnlocker.Models;
using PDFtoImage;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace PdfUnlocker.Services
{
    /// <summary>The PDF operations behind the main window and its dialogs.</summary>
    public static class PdfUnlockService
    {
        /// <summary>
        /// Also the folder name EnsureParentFolder matches, ignoring case, so a chosen output
        /// folder that already has this name is not nested again.
        /// </summary>
        public const string OutputFolderName = "PDF Password Remover";

        /// <summary>Pages a preview shows without a licence.</summary>
        public const int TrialPreviewPages = 3;

        /// <summary>
        /// Read on each access and never created here; CreateParentFolder or
        /// Directory.CreateDirectory makes it when a file is written.
        /// </summary>
        public static string BaseOutputFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), OutputFolderName);

        /// <summary>The folder itself when it already is a "PDF Password Remover" folder, else that folder inside it. Creates nothing.</summary>
        public static string EnsureParentFolder(string folder)
        {
            // Whitespace and a trailing separator are removed first, because Path.GetFileName of
            // "C:\Docs\" is empty and the name test would fail. Example: " D:\pdf password
            // remover\ " gives "D:\pdf password remover", and "C:\Docs" gives "C:\Docs\PDF
            // Password Remover".
            var trimmed = Path.TrimEndingDirectorySeparator(folder.Trim());
            return string.Equals(Path.GetFileName(trimmed), OutputFolderName, StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : Path.Combine(trimmed, OutputFolderName);
        }

        /// <summary>Whether the item's unlocked copy is there to merge, split, print, convert or preview.</summary>
        public static bool HasExportSource(PdfWorkItem item)
        {
            return !string.IsNullOrEmpty(item.OutputPath) && File.Exists(item.OutputPath);
        }

        /// <summary>The PDF files among dropped or picked paths: files ending in ".pdf" and the PDFs at the top level of folders.</summary>
        public static List<string> CollectPdfFiles(IEnumerable<string> paths, ICollection<string> skipped)
        {
            var pdfs = new List<string>();
            // Folders are not searched recursively. Each folder's PDFs are sorted by name ignoring
            // case, and the given paths keep their order. Anything else, including a path that no
            // longer exists, goes to skipped, which the caller must supply.
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    pdfs.AddRange(Directory.EnumerateFiles(path).Where(IsPdf).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                else if (File.Exists(path) && IsPdf(path))
                {
                    pdfs.Add(path);
                }
                else
                {
                    skipped.Add(path);
                }
            }

            return pdfs;
        }

        /// <summary>
        /// The full path always has a parent directory, even for a bare file name. CreateDirectory
        /// does nothing when the directory exists.
        /// </summary>
        private static void CreateParentFolder(string filePath) => Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);

        /// <summary>
        /// Only the name is tested. A misnamed file is caught later, when a reader throws.
        /// </summary>
        private static bool IsPdf(string path) => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

        /// <summary>"{name}{extension}" in the folder, or "{name} (2){extension}" and on while one of the taken paths is that path.</summary>
        private static string FreeOutputPath(string folder, string name, string extension, IEnumerable<string?> taken)
        {
            var path = Path.Combine(folder, name + extension);
            // Taken paths are compared ignoring case, and null entries never match. Example: with
            // "a_unlocked.pdf" and "a_unlocked (2).pdf" taken, the result is "a_unlocked (3).pdf".
            for (int n = 2; taken.Contains(path, StringComparer.OrdinalIgnoreCase); n++)
            {
                path = Path.Combine(folder, $"{name} ({n}){extension}");
            }

            return path;
        }

        /// <summary>Writes an unencrypted copy of the source. A file that is not a PDF throws.</summary>
        public static UnlockResult Unlock(string sourcePath, string? password, string outputPath)
        {
            // Import mode is what allows these pages to be added to another document. The password
            // callback aborts instead of asking, so a file that cannot be opened with the given
            // password comes back as null instead of throwing.
            using var source = PdfReader.Open(sourcePath, password, PdfDocumentOpenMode.Import, args => args.Abort = true);
            if (source == null)
            {
                // With no password given, the file needs one. A given password that still fails
                // counts as wrong.
                return new UnlockResult(string.IsNullOrEmpty(password) ? UnlockStatus.PasswordRequired : UnlockStatus.WrongPassword);
            }

            // The new document has no security settings, so the saved copy is unencrypted.
            using var copy = new PdfDocument();
            foreach (var page in source.Pages)
            {
                copy.AddPage(page);
            }

            int pageCount = copy.PageCount;
            // The folder is created only after the source has opened, so a failed open leaves no
            // new folder.
            CreateParentFolder(outputPath);
            copy.Save(outputPath);
            return new UnlockResult(UnlockStatus.Unlocked, pageCount);
        }

        /// <summary>
        /// Unlocks a queue item into "{name}_unlocked.pdf" in the folder (numbered when another item's copy has that path), asking for the password while it is missing or wrong.
        /// The prompt gets the file name and why it asks, and answers null when the user cancels.
        /// </summary>
        public static async Task UnlockItemAsync(PdfWorkItem item, string outputFolder, Func<string, string, Task<string?>> promptPassword, IEnumerable<string?>? takenPaths = null)
        {
            item.Status = PdfWorkStatus.Processing;
            // The path is chosen once, so every retry with a new password writes to the same file.
            var outputPath = FreeOutputPath(outputFolder, Path.GetFileNameWithoutExtension(item.FileName) + "_unlocked", ".pdf", takenPaths ?? []);
            // Null on the first pass, so an unprotected file opens without a prompt.
            string? password = null;
            try
            {
                while (true)
                {
                    // The PDF work runs on the thread pool. The prompt below runs back on the
                    // caller's context, where its dialog lives.
                    var result = await Task.Run(() => Unlock(item.FilePath, password, outputPath));
                    if (result.Status == UnlockStatus.Unlocked)
                    {
                        item.PageCount = result.PageCount;
                        item.OutputPath = outputPath;
                        item.Message = "Password removed";
                        item.Status = PdfWorkStatus.Success;
                        return;
                    }

                    password = await promptPassword(item.FileName, result.Status == UnlockStatus.PasswordRequired
                        ? "This file needs a password to open. Enter it to remove the protection."
                        : "The password was wrong. Please try again.");
                    // Cancelling leaves the item as WaitingPassword. That status still counts as
                    // pending, so a later Remove Passwords run asks again.
                    if (password == null)
                    {
                        item.Message = "Needs Password";
                        item.Status = PdfWorkStatus.WaitingPassword;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a file that is not a PDF, ends as Failed with the
                // exception text. Failed items are not pending, so they are not retried.
                item.Message = ex.Message;
                item.Status = PdfWorkStatus.Failed;
            }
        }

        public static void Merge(IEnumerable<string> sourcePaths, string outputPath)
        {
            // Pages follow the order of the paths. If a source fails to open, the method throws
            // before anything is written.
            using var merged = new PdfDocument();
            foreach (var path in sourcePaths)
            {
                using var source = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                foreach (var page in source.Pages)
                {
                    merged.AddPage(page);
                }
            }

            CreateParentFolder(outputPath);
            merged.Save(outputPath);
        }

        /// <summary>Plans the parts the split dialog lists: pages spread evenly, earlier parts taking the remainder.</summary>
        public static List<SplitPart> CalculateSplitParts(string fileName, int totalPages, long fileSize, SplitOptions options)
        {
            // A size limit of zero or less adds no parts by size.
            int bySize = options.MaxSizeMb > 0 ? (int)Math.Ceiling(fileSize / (options.MaxSizeMb * 1024 * 1024)) : 1;
            // Any other mode takes the larger of the two counts.
            int count = options.Mode switch
            {
                SplitMode.ByNumberOfFiles => options.NumberOfParts,
                SplitMode.ByFileSize => bySize,
                _ => Math.Max(options.NumberOfParts, bySize)
            };
            // There are never more parts than pages, so no part is empty. A 0-page document still
            // gets one part.
            count = Math.Clamp(count, 1, Math.Max(1, totalPages));

            var name = Path.GetFileNameWithoutExtension(fileName);
            var parts = new List<SplitPart>();
            int start = 1;
            for (int i = 1; i <= count; i++)
            {
                // Example: 10 pages in 3 parts gives 4, 3 and 3 pages (10/3 = 3, and the first
                // 10%3 = 1 part gets one more). The parts cover pages 1–4, 5–7 and 8–10.
                int pages = totalPages / count + (i <= totalPages % count ? 1 : 0);
                // The size estimate is proportional to the page count, multiplied before dividing
                // to keep precision. Zero pages estimates 0 and avoids dividing by zero. Example:
                // a 10 MB file with 10 pages gives a 4-page part of about 4 MB.
                parts.Add(new SplitPart
                {
                    FileName = $"{name}_part{i}.pdf",
                    StartPage = start,
                    EndPage = start + pages - 1,
                    EstimatedBytes = totalPages > 0 ? fileSize * pages / totalPages : 0
                });
                start += pages;
            }

            return parts;
        }

        /// <summary>Writes each planned part into the folder and returns the written paths.</summary>
        public static List<string> Split(string sourcePath, IEnumerable<SplitPart> parts, string outputFolder)
        {
            Directory.CreateDirectory(outputFolder);
            // The source is opened once for all parts. Part page numbers are 1-based, hence page -
            // 1.
            using var source = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
            var written = new List<string>();
            foreach (var part in parts)
            {
                using var document = new PdfDocument();
                for (int page = part.StartPage; page <= part.EndPage; page++)
                {
                    document.AddPage(source.Pages[page - 1]);
                }

                var path = Path.Combine(outputFolder, part.FileName);
                document.Save(path);
                written.Add(path);
            }

            return written;
        }

        /// <summary>One .docx holding the text of every page of the sources: a paragraph per line, a page break between pages.</summary>
        public static void ConvertToWord(IEnumerable<string> sourcePaths, string outputDocx)
        {
            // The whole body is built in memory before the .docx is created, so a PDF that fails
            // to read leaves no partial document.
            var body = new Body();
            // Shared across all sources, so a page break also separates one file's last page from
            // the next file's first. No break comes before the very first page.
            bool firstPage = true;
            foreach (var path in sourcePaths)
            {
                using var pdf = PigDocument.Open(path);
                foreach (var page in pdf.GetPages())
                {
                    if (!firstPage)
                    {
                        body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                    }

                    firstPage = false;
                    // Each line is split on '\n' and loses a trailing '\r', so LF and CRLF text
                    // both give one paragraph per line. An empty line gives an empty paragraph.
                    foreach (var line in ContentOrderTextExtractor.GetText(page).Split('\n'))
                    {
                        // Preserve keeps leading and trailing spaces that Word would otherwise
                        // drop.
                        body.Append(new Paragraph(new Run(new Text(line.TrimEnd('\r')) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
                    }
                }
            }

            CreateParentFolder(outputDocx);
            using var word = WordprocessingDocument.Create(outputDocx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            word.AddMainDocumentPart().Document = new Document(body);
        }

        /// <summary>"Merged_{yyyyMMdd_HHmmss}" with the extension: the name of a merged output.</summary>
        public static string MergedFileName(string extension) => $"Merged_{DateTime.Now:yyyyMMdd_HHmmss}{extension}";

        /// <summary>Word documents from the items' unlocked copies: one merged document, or "{name}.docx" for each (numbered for a name met before). Returns the written paths.</summary>
        public static List<string> ConvertItemsToWord(IReadOnlyList<PdfWorkItem> items, bool merged, string outputFolder)
        {
            if (merged)
            {
                // All items go into one document, in the order given.
                var mergedPath = Path.Combine(outputFolder, MergedFileName(".docx"));
                ConvertToWord(items.Select(i => i.OutputPath!), mergedPath);
                return new List<string> { mergedPath };
            }

            var written = new List<string>();
            foreach (var item in items)
            {
                // Numbering checks only the paths written in this call. Example: two items named
                // "a.pdf" from different folders give "a.docx" and "a (2).docx".
                var path = FreeOutputPath(outputFolder, Path.GetFileNameWithoutExtension(item.FileName), ".docx", written);
                ConvertToWord(new[] { item.OutputPath! }, path);
                written.Add(path);
            }

            return written;
        }

        /// <summary>Every page of the items' unlocked copies as images to print: one merged document, or one per item.</summary>
        public static List<(string Name, PreviewResult Pages)> RenderForPrint(IReadOnlyList<PdfWorkItem> items, bool merged, int dpi)
        {
            if (!merged)
            {
                // Rendered unrestricted, so every page is included. Each item's file name becomes
                // its print job name.
                return items.Select(i => (i.FileName, RenderPreview(i.OutputPath!, false, dpi))).ToList();
            }

            // The merged PDF is only temporary. Its pages are read into memory before the finally
            // deletes it.
            var mergedPath = Path.Combine(Path.GetTempPath(), MergedFileName(".pdf"));
            try
            {
                Merge(items.Select(i => i.OutputPath!), mergedPath);
                return new List<(string Name, PreviewResult Pages)> { (Path.GetFileName(mergedPath), RenderPreview(mergedPath, false, dpi)) };
            }
            finally
            {
                // Also runs when Merge failed. File.Delete does not throw for a missing file.
                File.Delete(mergedPath);
            }
        }

        /// <summary>PNG images of the pages; only the first pages of a longer document when restricted.</summary>
        public static PreviewResult RenderPreview(string path, bool restricted, int dpi = 96)
        {
            // The file is read once, and the same bytes serve the page count and every page
            // render.
            var bytes = File.ReadAllBytes(path);
            int total = Conversion.GetPageCount(bytes);
            // Example: restricted with 10 pages shows 3, and IsRestricted is true. With 2 pages it
            // shows 2, and IsRestricted is false because nothing was cut.
            int shown = restricted ? Math.Min(TrialPreviewPages, total) : total;
            var result = new PreviewResult { TotalPages = total, PreviewPages = shown, IsRestricted = restricted && total > shown };
            var options = new RenderOptions(Dpi: dpi);
            // Page indexes are 0-based here.
            for (int page = 0; page < shown; page++)
            {
                using var png = new MemoryStream();
                Conversion.SavePng(png, bytes, page, options: options);
                result.Pages.Add(png.ToArray());
            }

            return result;
        }
    }
}
