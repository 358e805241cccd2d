using System;
using System.Drawing.Printing;
using System.Linq;

namespace GenericPrinter.PrintModule
{
    /// <summary>
    /// Base for the file printers. It holds the file path and the caller's event handlers;
    /// subclasses supply the PrintPage handler.
    /// </summary>
    public abstract class BasePrinter : IDisposable
    {
        #region Member variables

        /// <summary>
        /// Path of file to print
        /// </summary>
        public string Path { get; set; }

        #endregion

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

        /// <summary>
        /// Raise progress changed event
        /// </summary>
        /// <param name="value"></param>
        public void RaiseProgressChanged(double value)
        {
            //Ensure we don't go higher than 100 due to calculation errors
            this.ProgressChanged?.Invoke(this, Math.Min(value, 100));
        }

        /// <summary>
        /// Raise print succeed
        /// </summary>
        public void RaisePrintSucceed()
        {
            // Passes a new EventArgs rather than null, unlike PrintHTML.
            this.PrintSucceed?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Raise print failed
        /// </summary>
        /// <param name="error"></param>
        public void RaisePrintFailed(string error)
        {
            this.PrintFailed?.Invoke(this, error);
        }

        #endregion

        /// <summary>
        /// Any handler may be null; adding null to an event leaves it unchanged.
        /// </summary>
        public BasePrinter(string path, EventHandler<double> progressChanged, EventHandler printSucceed, EventHandler<string> printFailed)
        {
            this.Path = path;

            this.ProgressChanged += progressChanged;
            this.PrintSucceed += printSucceed;
            this.PrintFailed += printFailed;
        }

        /// <summary>
        /// The returned handler is attached to PrintDocument.PrintPage and is called once per page.
        /// </summary>
        public abstract PrintPageEventHandler GetHandler();

        /// <summary>
        /// Only clears subscribers; there are no other resources. Events raised afterwards reach no
        /// one.
        /// </summary>
        public void Dispose()
        {//Detach all references
            this.ProgressChanged = null;
            this.PrintSucceed = null;
            this.PrintFailed = null;
        }
    }
}
