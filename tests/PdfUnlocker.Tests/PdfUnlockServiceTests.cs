using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfUnlocker.Models;
using PdfUnlocker.Services;
using Xunit;

namespace PdfUnlocker.Tests
{
    public sealed class PdfUnlockServiceTests : IDisposable
    {
        private readonly TestPdf _pdf = new TestPdf();

        public void Dispose() => _pdf.Dispose();

        [Fact]
        public void Unlock_WithRightPassword_WritesCopyThatOpensWithoutOne()
        {
            var source = _pdf.CreateEncrypted("locked.pdf", "secret", "First page", "Second page");
            var output = _pdf.Path("out/locked_unlocked.pdf");

            var result = PdfUnlockService.Unlock(source, "secret", output);

            // UnlockResult is compared by value, with status and page count together.
            Assert.Equal(new UnlockResult(UnlockStatus.Unlocked, 2), result);
            Assert.Equal(new[] { "First page", "Second page" }, TestPdf.PageTexts(output));
        }

        [Fact]
        public void Unlock_AnswersMissingAndWrongPasswordApart_AndWritesNothing()
        {
            var source = _pdf.CreateEncrypted("locked.pdf", "secret", "Text");
            var output = _pdf.Path("locked_unlocked.pdf");

            // No password and a wrong password give different statuses, and neither writes the
            // output file.
            Assert.Equal(UnlockStatus.PasswordRequired, PdfUnlockService.Unlock(source, null, output).Status);
            Assert.Equal(UnlockStatus.WrongPassword, PdfUnlockService.Unlock(source, "guess", output).Status);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public async Task UnlockItem_AsksAgainAfterAWrongPassword_ThenMarksTheItemUnlocked()
        {
            var item = new PdfWorkItem(_pdf.CreateEncrypted("report.pdf", "secret", "One", "Two", "Three"));
            var asked = new List<string>();
            // The first answer is wrong and the second right, so the prompt runs twice: first for
            // a missing password, then for a wrong one.
            var answers = new Queue<string>(new[] { "guess", "secret" });

            await PdfUnlockService.UnlockItemAsync(item, _pdf.Path("out"), (file, message) =>
            {
                asked.Add($"{file}: {message}");
                return Task.FromResult<string?>(answers.Dequeue());
            });

            Assert.Equal(2, asked.Count);
            Assert.Contains("needs a password", asked[0]);
            Assert.Contains("wrong", asked[1]);
            // The copy is named "<name>_unlocked.pdf" in the output folder, and its page count is
            // recorded on the item.
            Assert.Equal((PdfWorkStatus.Success, 3, _pdf.Path("out/report_unlocked.pdf")), (item.Status, item.PageCount, item.OutputPath));
            Assert.True(PdfUnlockService.HasExportSource(item));
        }

        [Fact]
        public async Task UnlockItem_NumbersTheCopyOfASameNamedFileFromAnotherFolder_AndKeepsTheFirstCopy()
        {
            var first = new PdfWorkItem(_pdf.Create("report.pdf", "One", "Two"));
            Directory.CreateDirectory(_pdf.Path("other"));
            var second = new PdfWorkItem(_pdf.Create("other/report.pdf", "Other"));
            var queue = new[] { first, second };

            // The queue's output paths count as taken, so the second "report.pdf" gets " (2)" and
            // the first copy is not overwritten.
            await PdfUnlockService.UnlockItemAsync(first, _pdf.Path("out"), (_, _) => Task.FromResult<string?>(null), queue.Select(i => i.OutputPath));
            await PdfUnlockService.UnlockItemAsync(second, _pdf.Path("out"), (_, _) => Task.FromResult<string?>(null), queue.Select(i => i.OutputPath));

            Assert.Equal(_pdf.Path("out/report_unlocked (2).pdf"), second.OutputPath);
            Assert.Equal(new[] { "One", "Two" }, TestPdf.PageTexts(first.OutputPath!));
        }

        [Fact]
        public async Task UnlockItem_WaitsForThePasswordWhenTheUserCancels_AndFailsForAFileThatIsNotAPdf()
        {
            var locked = new PdfWorkItem(_pdf.CreateEncrypted("locked.pdf", "secret", "Text"));
            var broken = new PdfWorkItem(_pdf.Path("broken.pdf"));
            File.WriteAllText(broken.FilePath, "not a pdf");

            // A null answer means the user cancelled. The item waits with "Needs Password" and
            // gets no output.
            await PdfUnlockService.UnlockItemAsync(locked, _pdf.Folder, (_, _) => Task.FromResult<string?>(null));
            // A file that is not a PDF fails with a message rather than throwing.
            await PdfUnlockService.UnlockItemAsync(broken, _pdf.Folder, (_, _) => Task.FromResult<string?>(null));

            Assert.Equal((PdfWorkStatus.WaitingPassword, "Needs Password", null), (locked.Status, locked.Message, locked.OutputPath));
            Assert.Equal(PdfWorkStatus.Failed, broken.Status);
            Assert.NotEmpty(broken.Message);
            Assert.Null(broken.OutputPath);
        }

        [Fact]
        public void Merge_KeepsOrderAndPages()
        {
            var first = _pdf.Create("a.pdf", "A1", "A2");
            var second = _pdf.Create("b.pdf", "B1");
            var output = _pdf.Path("Merged.pdf");

            // Pages follow the order of the input list, not the file names.
            PdfUnlockService.Merge(new[] { second, first }, output);

            Assert.Equal(new[] { "B1", "A1", "A2" }, TestPdf.PageTexts(output));
        }

        /// <summary>
        /// With 10 pages and 1 MB: 3 parts give 4,3,3, with the leftover page on the first part.
        /// 0.4 MB gives ceil(1/0.4) = 3 parts. Both uses the larger of the two counts, so 2 vs 3
        /// gives 3 and 4 vs 3 gives 4 (3,3,2,2). 25 parts are capped at one page each.
        /// </summary>
        [Theory]
        [InlineData(SplitMode.ByNumberOfFiles, 3, 100.0, new[] { 4, 3, 3 })]
        [InlineData(SplitMode.ByFileSize, 2, 0.4, new[] { 4, 3, 3 })]
        [InlineData(SplitMode.Both, 2, 0.4, new[] { 4, 3, 3 })]
        [InlineData(SplitMode.Both, 4, 0.4, new[] { 3, 3, 2, 2 })]
        [InlineData(SplitMode.ByNumberOfFiles, 25, 1.0, new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 })]
        public void CalculateSplitParts_CountsPartsByModeAndSpreadsPages(SplitMode mode, int parts, double maxSizeMb, int[] expectedPages)
        {
            long fileSize = 1024 * 1024; // 1 MB: 0.4 MB parts make three
            var options = new SplitOptions { Mode = mode, NumberOfParts = parts, MaxSizeMb = maxSizeMb };

            var plan = PdfUnlockService.CalculateSplitParts("report.pdf", 10, fileSize, options);

            Assert.Equal(expectedPages, plan.Select(p => p.EndPage - p.StartPage + 1));
            Assert.Equal(1, plan[0].StartPage);
            Assert.Equal(10, plan[^1].EndPage);
            Assert.All(plan.Skip(1), p => Assert.Equal(plan[plan.IndexOf(p) - 1].EndPage + 1, p.StartPage));
            Assert.Equal("report_part1.pdf", plan[0].FileName);
            // The estimate is proportional to pages. Example: 1,048,576 × 4 / 10 = 419,430 bytes,
            // using integer division.
            Assert.Equal(fileSize * expectedPages[0] / 10, plan[0].EstimatedBytes);
        }

        [Fact]
        public void Split_WritesThePlannedPagesIntoEachPart()
        {
            var source = _pdf.Create("report.pdf", "P1", "P2", "P3", "P4", "P5");
            // 5 pages in 2 parts give 3 and 2, and 5,000 bytes shows as ~0.0 MB.
            var plan = PdfUnlockService.CalculateSplitParts("report.pdf", 5, 5000, new SplitOptions { Mode = SplitMode.ByNumberOfFiles, NumberOfParts = 2 });

            var written = PdfUnlockService.Split(source, plan, _pdf.Path("parts"));

            Assert.Equal(new[] { _pdf.Path("parts/report_part1.pdf"), _pdf.Path("parts/report_part2.pdf") }, written);
            Assert.Equal(new[] { "P1", "P2", "P3" }, TestPdf.PageTexts(written[0]));
            Assert.Equal(new[] { "P4", "P5" }, TestPdf.PageTexts(written[1]));
            Assert.Equal("report_part1.pdf  -  pages 1-3  (~0.0 MB)", plan[0].ToString());
        }

        private PdfWorkItem Unlocked(string name, params string[] pageTexts)
        {
            var item = new PdfWorkItem(_pdf.Path(name));
            // Exports read the unlocked copy at OutputPath, not the source FilePath.
            item.OutputPath = _pdf.Create("unlocked-" + name, pageTexts);
            return item;
        }

        [Fact]
        public void ConvertItemsToWord_MergedWritesOneDocumentWithEveryPage_SeparateOnePerFile()
        {
            var items = new[] { Unlocked("a.pdf", "Alpha text", "Beta text"), Unlocked("b.pdf", "Gamma text") };

            var merged = PdfUnlockService.ConvertItemsToWord(items, merged: true, _pdf.Path("word"));
            var separate = PdfUnlockService.ConvertItemsToWord(items, merged: false, _pdf.Path("word"));

            // Merged output is a single file with a timestamped name.
            Assert.Matches(@"Merged_\d{8}_\d{6}\.docx$", Assert.Single(merged));
            using (var word = WordprocessingDocument.Open(merged[0], false))
            {
                var body = word.MainDocumentPart!.Document!.Body!;
                Assert.Equal(new[] { "Alpha text", "Beta text", "Gamma text" }, body.Descendants<Text>().Select(t => t.Text).Where(t => t.Length > 0));
                // Three pages give two page breaks, so breaks go between pages, including across
                // files, and not after the last page.
                Assert.Equal(2, body.Descendants<Break>().Count(b => b.Type?.Value == BreakValues.Page));
            }

            Assert.Equal(new[] { _pdf.Path("word/a.docx"), _pdf.Path("word/b.docx") }, separate);
            using (var second = WordprocessingDocument.Open(separate[1], false))
            {
                Assert.Equal("Gamma text", second.MainDocumentPart!.Document!.Body!.InnerText);
            }

            var sameName = new PdfWorkItem(_pdf.Path("other/a.pdf")) { OutputPath = _pdf.Create("unlocked-other-a.pdf", "Delta text") };
            var numbered = PdfUnlockService.ConvertItemsToWord(new[] { items[0], sameName }, merged: false, _pdf.Path("word"));
            // A second source with the same base name is numbered " (2)" rather than overwriting
            // the first.
            Assert.Equal(new[] { _pdf.Path("word/a.docx"), _pdf.Path("word/a (2).docx") }, numbered);
            using var first = WordprocessingDocument.Open(numbered[0], false);
            // InnerText joins runs with no separator. Pages within one file still come out in
            // order.
            Assert.Equal("Alpha textBeta text", first.MainDocumentPart!.Document!.Body!.InnerText);
        }

        [Fact]
        public void RenderForPrint_RendersEveryPage_MergedAsOneDocument()
        {
            var items = new[] { Unlocked("a.pdf", "1", "2", "3", "4"), Unlocked("b.pdf", "5") };

            var merged = PdfUnlockService.RenderForPrint(items, merged: true, dpi: 72);
            var separate = PdfUnlockService.RenderForPrint(items, merged: false, dpi: 72);

            Assert.Equal(5, Assert.Single(merged).Pages.Pages.Count);
            // The merged print document leaves no file under its name in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), merged[0].Name)));
            Assert.Equal(new[] { ("a.pdf", 4), ("b.pdf", 1) }, separate.Select(d => (d.Name, d.Pages.Pages.Count)));
        }

        [Fact]
        public void RenderPreview_IsRestrictedOnlyWhenAskedAndMorePagesExist()
        {
            var longFile = _pdf.Create("long.pdf", "1", "2", "3", "4", "5");
            var shortFile = _pdf.Create("short.pdf", "1", "2");

            var restricted = PdfUnlockService.RenderPreview(longFile, restricted: true);
            var full = PdfUnlockService.RenderPreview(longFile, restricted: false);
            var shortRestricted = PdfUnlockService.RenderPreview(shortFile, restricted: true);

            Assert.True(restricted.IsRestricted);
            // A restricted preview of 5 pages renders 3. A 2-page file is not restricted even when
            // asked.
            Assert.Equal((5, 3, 3), (restricted.TotalPages, restricted.PreviewPages, restricted.Pages.Count));
            Assert.False(full.IsRestricted);
            Assert.Equal(5, full.Pages.Count);
            Assert.False(shortRestricted.IsRestricted);
            Assert.Equal(2, shortRestricted.Pages.Count);
            // Page images are PNG, and their bytes start with the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, restricted.Pages[0].Take(4));
        }

        [Fact]
        public void EnsureParentFolder_AppendsTheFolderNameOnlyWhenItIsNotThereYet()
        {
            var picked = _pdf.Path("exports");

            Assert.Equal(Path.Combine(picked, "PDF Password Remover"), PdfUnlockService.EnsureParentFolder(picked));
            // A trailing separator after the folder name does not add a second copy of it.
            Assert.Equal(Path.Combine(picked, "PDF Password Remover"), PdfUnlockService.EnsureParentFolder(Path.Combine(picked, "PDF Password Remover") + Path.DirectorySeparatorChar));
            var root = Path.GetPathRoot(picked)!;
            // A drive root also gets the folder appended.
            Assert.Equal(Path.Combine(root, "PDF Password Remover"), PdfUnlockService.EnsureParentFolder(root));
            // EnsureParentFolder only builds the path and never creates the directory.
            Assert.False(Directory.Exists(picked));
        }

        [Fact]
        public void CollectPdfFiles_TakesPdfsOfFilesAndTopFolderLevel_AndReportsTheRest()
        {
            var loose = _pdf.Create("loose.pdf", "x");
            var folder = Directory.CreateDirectory(_pdf.Path("folder")).FullName;
            File.WriteAllText(Path.Combine(folder, "UPPER.PDF"), "");
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "");
            Directory.CreateDirectory(Path.Combine(folder, "nested"));
            File.WriteAllText(Path.Combine(folder, "nested", "deep.pdf"), "");
            var text = _pdf.Path("notes.txt");
            File.WriteAllText(text, "");
            var skipped = new List<string>();

            var pdfs = PdfUnlockService.CollectPdfFiles(new[] { loose, folder, text }, skipped);

            // The .pdf match ignores case, and only the top level of a folder is read. Nested PDFs
            // and non-PDFs inside a folder are dropped without a report.
            Assert.Equal(new[] { loose, Path.Combine(folder, "UPPER.PDF") }, pdfs);
            // Only non-PDF files passed in directly are reported as skipped.
            Assert.Equal(new[] { text }, skipped);
        }

        [Fact]
        public void HasExportSource_NeedsTheUnlockedCopyOnDisk()
        {
            var item = new PdfWorkItem(_pdf.Create("a.pdf", "x"));
            // No OutputPath, or one pointing at a missing file, means there is nothing to export.
            Assert.False(PdfUnlockService.HasExportSource(item));

            item.OutputPath = _pdf.Path("gone.pdf");
            Assert.False(PdfUnlockService.HasExportSource(item));

            item.OutputPath = item.FilePath;
            Assert.True(PdfUnlockService.HasExportSource(item));
        }
    }
}
