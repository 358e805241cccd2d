using System.Collections.Generic;
using System.IO;
using System.Threading;

using ImageMagick;
using Xunit;

namespace GenericPrinter.Tests
{
    /// <summary>
    /// Makes the test files with Magick.NET, which also loads Magick.NET before System.Drawing:
    /// under Mono the other order aborts the process (see README).
    /// </summary>
    public class PrintFixture
    {
        public string Folder = Path.Combine(Path.GetTempPath(), "GenericPrinterTests");
        public string TwoPagePdf => Path.Combine(this.Folder, "two.pdf");
        public string LandscapePng => Path.Combine(this.Folder, "landscape.png");

        public PrintFixture()
        {
            Directory.CreateDirectory(this.Folder);
            using (MagickImageCollection pages = new MagickImageCollection())
            {
                pages.Add(new MagickImage(MagickColors.White, 200, 100));
                pages.Add(new MagickImage(MagickColors.Black, 200, 100));
                pages.Write(this.TwoPagePdf);
            }
            using (MagickImage image = new MagickImage(MagickColors.Red, 300, 100))
                image.Write(this.LandscapePng);
        }
    }

    [CollectionDefinition("Printer")]
    public class PrinterCollection : ICollectionFixture<PrintFixture>
    {
    }

    /// <summary>
    /// A calling program: a GenericPrintSystem whose events are recorded
    /// </summary>
    public class PrintRecorder
    {
        public GenericPrintSystem PrintSystem = new GenericPrintSystem();
        public List<double> Progress = new List<double>();
        public List<string> Failures = new List<string>();
        public bool Succeeded;
        private ManualResetEventSlim ended = new ManualResetEventSlim();

        public PrintRecorder()
        {
            this.PrintSystem.ProgressChanged += (s, progress) => { lock (this) this.Progress.Add(progress); };
            this.PrintSystem.PrintSucceed += (s, e) => { this.Succeeded = true; this.ended.Set(); };
            this.PrintSystem.PrintFailed += (s, error) => { lock (this) this.Failures.Add(error); this.ended.Set(); };
        }

        /// <summary>
        /// Wait for PrintSucceed or PrintFailed, then for what may follow them
        /// </summary>
        public void Wait(int settleMilliseconds = 0)
        {
            Assert.True(this.ended.Wait(60000), "neither PrintSucceed nor PrintFailed");
            Thread.Sleep(settleMilliseconds);
        }
    }
}
