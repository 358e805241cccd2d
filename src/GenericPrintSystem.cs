using System;
using System.Drawing.Printing;
using System.IO;
using System.Threading.Tasks;

using GenericPrinter.PrintModule;

namespace GenericPrinter
{
    /// <summary>
    /// Starts each print on a background task and returns at once, so results only come back
    /// through ProgressChanged, PrintSucceed and PrintFailed.
    /// </summary>
    public class GenericPrintSystem
    {
        #region Events

        /// <summary>
        /// Event raised when printing progression change
        /// </summary>
        public event EventHandler<double> ProgressChanged;

        /// <summary>
        /// Event raised when printing succeed
        /// </summary>
        public event EventHandler PrintSucceed;

        /// <summary>
        /// Event raised when printing fail
        /// </summary>
        public event EventHandler<string> PrintFailed;

        #endregion

        public GenericPrintSystem()
        {

        }

        /// <summary>
        /// Print given file
        /// </summary>
        /// <param name="path">File to print</param>
        public void PrintObject(string path)
        {
            // The extension keeps its leading dot and is lowercased, e.g. "Scan.PDF" gives ".pdf".
            // PrintObjectTyped compares with EndsWith, so the dot does not matter.
            string type = Path.GetExtension(path).ToLower();

            this.PrintObjectTyped(path, type);
        }

        /// <summary>
        /// Print given file
        /// </summary>
        /// <param name="path">File to print</param>
        /// <param name="type">Type of file</param>
        public void PrintObjectTyped(string path, string type)
        {
            //Handle file URI if given
            if (path.StartsWith("file:///"))
                path = new Uri(path).LocalPath;
            //Task
            Task.Factory.StartNew(() =>
            {
                try
                {
                    
                    //Get printer depending on type
                    BasePrinter printer = null;
                    // EndsWith matching is case-sensitive. Callers that bypass PrintObject must
                    // pass a lowercase type.
                    if (type.EndsWith("pdf"))
                    {
                        printer = new PDFPrinter(path, this.ProgressChanged, this.PrintSucceed, this.PrintFailed);
                        // PDFPrinter reports conversion errors itself through PrintFailed and
                        // leaves GeneratedImages empty. Returning here avoids starting an empty
                        // print job.
                        if (((PDFPrinter)printer).GeneratedImages.Count == 0)
                            return;
                    }
                    else if (type.EndsWith("png") || type.EndsWith("jpg") || type.EndsWith("jpeg"))
                    {
                        printer = new ImagePrinter(path, this.ProgressChanged, this.PrintSucceed, this.PrintFailed);
                    }
                    else
                    {
                        // An unsupported type is reported as a failure event, not thrown, and
                        // nothing is printed.
                        this.PrintFailed?.Invoke(this, "Unknow extention to print " + type);
                        return;
                    }

                    

                    //Create print document
                    PrintDocument printDoc = new PrintDocument();

                    //Setup print parameters
                    printDoc.OriginAtMargins = true;
                    // With OriginAtMargins set and all margins at zero, the drawing origin and
                    // MarginBounds start at the page edge. The printer modules therefore scale
                    // images to the whole page.
                    printDoc.DefaultPageSettings.Margins.Top = 0;
                    printDoc.DefaultPageSettings.Margins.Left = 0;
                    printDoc.DefaultPageSettings.Margins.Right = 0;
                    printDoc.DefaultPageSettings.Margins.Bottom = 0;

                    //Specify print behavior by setting the correct printer behavior in print event
                    printDoc.PrintPage += printer.GetHandler();

                    //This will be raised when printing start.
                    printDoc.QueryPageSettings += new QueryPageSettingsEventHandler(this.printDoc_QueryPageSettings);
                    //This will be raised when printing is finished
                    printDoc.EndPrint += new PrintEventHandler((s, e) => printer.Dispose());

                    //Print the given file
                    printDoc.Print();
                }
                catch (Exception ex)
                {
                    // Errors from the printer constructors or from Print end up here, on the
                    // background task. Nothing reaches the caller except this event.
                    this.PrintFailed?.Invoke(this, "Fail to print " + ex.Message);
                }
            });

        }

        /// <summary>
        /// Print given xml printer
        /// </summary>
        /// <param name="xml">XML content to print</param>
        public void PrintTicketXml(string xml)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    //Get printer depending on type
                    TicketPrinter printer = new TicketPrinter(xml, this.ProgressChanged, this.PrintSucceed, this.PrintFailed);
                    // TicketPrinter has already raised PrintFailed for a ticket without tags.
                    // Malformed XML throws from its constructor and lands in the catch below.
                    if (!printer.ProperlyInitialized)
                        return;

                    //Create print document
                    PrintDocument printDoc = new PrintDocument();

                    //Setup printer parameters
                    printDoc.PrintController = new StandardPrintController();

                    //Specify print behavior by setting the correct printer behavior in print event
                    printDoc.PrintPage += printer.GetHandler();

                    //This will be raised when printing is finished
                    printDoc.EndPrint += new PrintEventHandler((s, e) => printer.Dispose());

                    //Print the given file
                    printDoc.Print();
                }
                catch (Exception ex)
                {
                    this.PrintFailed?.Invoke(this, "Fail to print " + ex.Message);
                }
            });
        }

        #region Events Help

        /// <summary>
        /// Raised before each page is printed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void printDoc_QueryPageSettings(object sender, QueryPageSettingsEventArgs e)
        {
        }

        #endregion

        #region Printing html

        /// <summary>
        /// Unlike the other entry points, this runs on the calling thread. The WebBrowser control
        /// needs an STA thread with a message loop, or DocumentCompleted is never raised.
        /// </summary>
        public void PrintHTML(string html)
        {
            try
            {
                var wb = new System.Windows.Forms.WebBrowser();
                wb.DocumentCompleted += (s, e) =>
                {
                    //We have to set up the footer previously, otherwise it won't be taken into account
                    IESetupFooter();

                    //Print the document
                    wb.Print();

                    // Success is raised as soon as wb.Print() returns, with null event arguments.
                    this.PrintSucceed?.Invoke(this, null);
                };

                //Prepare the control
                wb.Navigate("about:blank");
                // Loading about:blank and writing an empty string first gives the control a
                // document, so assigning DocumentText replaces its content.
                System.Windows.Forms.HtmlDocument doc = wb.Document;
                doc.Write(string.Empty);
                wb.DocumentText = html;
            }
            catch (Exception ex)
            {
                this.PrintFailed?.Invoke(this, "Fail to print " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the header and footer values in the current user's Internet Explorer page setup,
        /// which WebBrowser printing uses. The change persists for that user. Any error, including
        /// a missing key, is ignored so printing still goes ahead.
        /// </summary>
        private void IESetupFooter()
        {
            try
            {
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", writable: true);
                key.SetValue("footer", "");
                key.SetValue("header", "");
                key.Close();
            }
            catch (Exception)
            {

            }
        }

        #endregion

        
    }
}
