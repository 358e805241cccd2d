/*
 * Tests PrintObject and PrintObjectTyped through a PrintRecorder, which blocks until PrintSucceed
 * or PrintFailed and keeps every progress value and failure message. The "Printer" collection
 * hands each test class the same PrintFixture, so the two-page PDF and landscape PNG are written
 * once and shared. The tests cover successful PDF and PNG prints, a typed print of a file URI
 * whose name has no extension, and the failure messages for an unknown extension and for a PDF
 * that cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using GenericPrinter.Helper;
using GenericPrinter.PrintModule;
using Xunit;

namespace GenericPrinter.Tests
{
    [Collection("Printer")]
    public class PrintObjectTests
    {
        private PrintFixture files;

        public PrintObjectTests(PrintFixture files)
        {
            this.files = files;
        }

        [Fact]
        public void PdfPrintsEveryPageWithProgressRisingTo100()
        {
            PrintRecorder recorder = new PrintRecorder();
            HashSet<string> pageImages = new HashSet<string>();
            // The sender is cast to PDFPrinter and its page images are gathered at each progress
            // step; a set is used so the same image reported at several steps counts once, making
            // the later count of 2 mean one image per page.
            recorder.PrintSystem.ProgressChanged += (s, progress) => pageImages.UnionWith(((PDFPrinter)s).GeneratedImages);
            recorder.PrintSystem.PrintObject(this.files.TwoPagePdf);
            recorder.Wait();

            Assert.Empty(recorder.Failures);
            Assert.True(recorder.Succeeded);
            // Comparing the values with a sorted copy of themselves checks that progress never
            // goes down.
            Assert.Equal(recorder.Progress.OrderBy(p => p), recorder.Progress);
            Assert.Equal(100, recorder.Progress.Last());
            Assert.Equal(2, pageImages.Count);
            // Once printing has ended, none of the generated page images may still be on disk.
            Assert.DoesNotContain(pageImages, File.Exists);
        }

        [Fact]
        public void LandscapePngPrints()
        {
            PrintRecorder recorder = new PrintRecorder();
            recorder.PrintSystem.PrintObject(this.files.LandscapePng);
            recorder.Wait();

            Assert.Empty(recorder.Failures);
            Assert.True(recorder.Succeeded);
        }

        [Fact]
        public void FileUriOfPdfWithoutExtensionPrintsAsTyped()
        {
            // The copy has no extension, so the type cannot come from the name and is passed as
            // "pdf" instead.
            string scan = Path.Combine(this.files.Folder, "scan");
            File.Copy(this.files.TwoPagePdf, scan, true);
            PrintRecorder recorder = new PrintRecorder();
            recorder.PrintSystem.PrintObjectTyped(new Uri(scan).AbsoluteUri, "pdf");
            recorder.Wait();

            Assert.Empty(recorder.Failures);
            Assert.True(recorder.Succeeded);
        }

        [Fact]
        public void UnknownExtensionFails()
        {
            PrintRecorder recorder = new PrintRecorder();
            // notes.txt is never created; the failure comes from the extension alone, and the
            // message carries it with its dot.
            recorder.PrintSystem.PrintObject(Path.Combine(this.files.Folder, "notes.txt"));
            recorder.Wait();

            Assert.Equal(new[] { "Unknow extention to print .txt" }, recorder.Failures);
            Assert.False(recorder.Succeeded);
        }

        [Theory]
        [InlineData("missing.pdf", null)]
        [InlineData("damaged.pdf", "%PDF-1.4 damaged")]
        public void PdfThatCannotBeReadFailsToConvert(string name, string content)
        {
            string path = Path.Combine(this.files.Folder, name);
            // Null content leaves the file absent (missing.pdf); otherwise a PDF header followed
            // by text that is not a valid PDF is written.
            if (content != null)
                File.WriteAllText(path, content);
            PrintRecorder recorder = new PrintRecorder();
            recorder.PrintSystem.PrintObject(path);
            recorder.Wait();

            Assert.StartsWith("Unable to convert PDF", recorder.Failures.First());
            Assert.False(recorder.Succeeded);
        }

        [Fact]
        public void PageImageNamesAreTwentyLettersOfTheAlphabet()
        {
            // The name is twenty letters taken from the given set, followed by the extension
            // passed in.
            Assert.Matches("^[AZERTYUIOPQSDFGHJKLMWXCVBN]{20}\\.png$", UniqueGenerator.GenerateShortUniqueFineName(".png"));
        }
    }
}
