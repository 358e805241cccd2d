/*
 * Prints a PDF in two phases. At construction it rasterizes every page to a temporary PNG. Each
 * page event then prints one stored image. The constructor fills GeneratedImages in page order,
 * and the page handler consumes that list from the front, deleting each file after drawing it and
 * asking for another page while any remain. Errors in either phase are reported through the
 * failure event rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Printing;
using System.IO;

using ImageMagick;
using GenericPrinter.Helper;

namespace GenericPrinter.PrintModule
{
    public class PDFPrinter : BasePrinter
    {
        /// <summary>
        /// Paths of the PNGs still to print, in page order. The caller checks for an empty list,
        /// which is what a failed conversion leaves, before starting the print.
        /// </summary>
        public List<string> GeneratedImages;

        public PDFPrinter(string path,EventHandler<double> progressChanged, EventHandler printSucceed, EventHandler<string> printFailed) : base(path, progressChanged, printSucceed, printFailed)
        {
            this.GeneratedImages = new List<string>();

            //Read PDF content
            try
            {
                
                //Read PDF and create images for each pages
                this.RaiseProgressChanged(5);

                MagickReadSettings settings = new MagickReadSettings();
                // Pages are rasterized at 300 DPI in both directions.
                settings.Density = new Density(300, 300);
                //Force cache directory to the temporary directory so it work both in server and app
                string cacheDirectory = System.IO.Path.GetTempPath();

                using (MagickImageCollection images = new MagickImageCollection())
                {
                    images.Read(this.Path, settings);
                    // An empty result is turned into an exception so it goes through the same
                    // failure report as read errors.
                    if (images.Count == 0)
                        throw new InvalidDataException("no page");

                    this.RaiseProgressChanged(25);
                    double progress = 1;

                    foreach (MagickImage image in images)
                    {
                        // Spreads progress from 25 to 50 across the pages: with 4 pages this
                        // reports 31.25, 37.5, 43.75 and 50.
                        this.RaiseProgressChanged(25 + ((25 * progress) / images.Count));
                        string generatedFilePath = System.IO.Path.Combine(cacheDirectory, UniqueGenerator.GenerateShortUniqueFineName(".png"));
                        image.Write(generatedFilePath);
                        this.GeneratedImages.Add(generatedFilePath);
                        progress++;
                    }
                }
                

                
            }
            catch (Exception ex)
            {
                // Any images already written before the error stay in GeneratedImages.
                this.RaisePrintFailed("Unable to convert PDF :" + ex.Message);
            }

        }

        public override PrintPageEventHandler GetHandler()
        {
            return this.OnPrintPage;
        }

        private void OnPrintPage(object sender, PrintPageEventArgs args )
        {
            try
            {

                if (this.GeneratedImages.Count > 0)
                {
                    string path = this.GeneratedImages.First();

                    // The image is disposed before File.Delete below, because an Image loaded from
                    // a file keeps that file locked while it is open.
                    using (System.Drawing.Image image = System.Drawing.Image.FromFile(path))
                    {
                        ImagePrinter.DrawImageInGraphics(image, args.Graphics, args.MarginBounds);

                        // Computed before the removal below. With 4 images left this reports 62.5,
                        // then about 66.7, then 75, and 100 on the last page.
                        this.RaiseProgressChanged(50 + ((50.0) / this.GeneratedImages.Count));
                    }

                    

                    //Remove generated image
                    File.Delete(path);
                    this.GeneratedImages.RemoveAt(0);

                    // If the list was empty on entry, nothing is drawn and HasMorePages keeps its
                    // default, ending the job.
                    args.HasMorePages = this.GeneratedImages.Count > 0;

                    if (!args.HasMorePages)
                    {
                        this.RaisePrintSucceed();
                    }

                    
                    
                }

            }
            catch (Exception ex)
            {
                this.RaisePrintFailed("Unable to print page :" + ex.Message);
            }

        }
    }
}
