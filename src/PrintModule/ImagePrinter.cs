/*
 * Prints one PNG or JPEG file on a single page. The constructor only stores the path and reports
 * progress. The page handler loads the file, turns wide images upright, scales them into the page
 * margins, and then reports completion. The scaling helper is static so the PDF printer can reuse
 * it.
 */
using System;
using System.Drawing.Printing;

namespace GenericPrinter.PrintModule
{
    public class ImagePrinter : BasePrinter
    {
        public ImagePrinter(string path, EventHandler<double> progressChanged, EventHandler printSucceed, EventHandler<string> printFailed) : base(path, progressChanged, printSucceed, printFailed)
        {
            this.RaiseProgressChanged(50);
        }

        public override PrintPageEventHandler GetHandler()
        {
            return this.OnPrintPage;
        }


        private void OnPrintPage(object sender, PrintPageEventArgs args)
        {
            try
            {
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(this.Path))
                {
                    // A wider-than-tall image is rotated 90 degrees before fitting, so it is laid
                    // along the page's length.
                    if (image.Width > image.Height)
                        image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);

                    ImagePrinter.DrawImageInGraphics(image, args.Graphics, args.MarginBounds);

                    this.RaiseProgressChanged(100);
                    this.RaisePrintSucceed();
                }
            }
            catch (Exception ex)
            {
                this.RaisePrintFailed("Unable to print image :" + ex.Message);
            }
            
        }

        /// <summary>
        /// Fits the image inside bounds without distorting it, anchored at the bounds' top-left
        /// corner. If the image is relatively wider than bounds, its width is kept and its height
        /// shrinks; otherwise the height is kept. Example: a 2000x1000 image into 800x1000 bounds
        /// gives ratios 2 &gt; 0.8, so the height becomes 400.
        /// </summary>
        public static void DrawImageInGraphics(System.Drawing.Image image, System.Drawing.Graphics g, System.Drawing.Rectangle bounds)
        {
            if ((double)image.Width / image.Height > (double)bounds.Width / bounds.Height)
            {
                bounds.Height = (int)((double)image.Height / image.Width * bounds.Width);
            }
            else
            {
                bounds.Width = (int)((double)image.Width / image.Height * bounds.Height);
            }

            g.DrawImage(image, bounds);
        }
    }
}
