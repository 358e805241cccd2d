using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using GenericPrinter;

namespace Example
{
    /// <summary>
    /// Example caller: Example FILE | Example ticket FILE.xml | Example html FILE.html
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            bool? succeed = null;
            GenericPrintSystem printSystem = new GenericPrintSystem();
            printSystem.ProgressChanged += (s, progress) => Console.WriteLine("Progress " + progress);
            printSystem.PrintSucceed += (s, e) => { Console.WriteLine("PrintSucceed"); succeed = succeed ?? true; };
            printSystem.PrintFailed += (s, error) => { Console.WriteLine("PrintFailed " + error); succeed = false; };

            bool html = args.Length == 2 && args[0] == "html";
            if (args.Length == 2 && args[0] == "ticket")
                printSystem.PrintTicketXml(File.ReadAllText(args[1]));
            else if (html)
                printSystem.PrintHTML(File.ReadAllText(args[1]));
            else if (args.Length == 1)
                printSystem.PrintObject(args[0]);
            else
            {
                Console.WriteLine("Usage: Example FILE | Example ticket FILE.xml | Example html FILE.html");
                return 1;
            }

            //Wait for the result and for the printing task to hand the job to the spooler;
            //an html page prints after PrintHTML returns, so its message loop keeps running
            DateTime limit = DateTime.Now.AddSeconds(html ? 20 : 120);
            while (DateTime.Now < limit && (succeed == null || (html && succeed == true) || Printing()))
            {
                if (html)
                    Application.DoEvents();
                Thread.Sleep(50);
            }
            return succeed == true ? 0 : 1;
        }

        private static bool Printing()
        {
            ThreadPool.GetAvailableThreads(out int available, out _);
            ThreadPool.GetMaxThreads(out int max, out _);
            return available < max;
        }
    }
}
