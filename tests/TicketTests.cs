/*
 * Tests TicketPrinter, both through PrintTicketXml and directly. One test prints a ticket that
 * uses every tag, serving an image from a local HttpListener and checking that the ticket fetched
 * it. Malformed and empty tickets must end in failure with no success reported. FormatTicket is
 * checked on plain text, and the page handler is run on a bitmap to measure how tags add to
 * CurrentHeight.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using GenericPrinter.PrintModule;
using Xunit;

namespace GenericPrinter.Tests
{
    [Collection("Printer")]
    public class TicketTests
    {
        private PrintFixture files;

        public TicketTests(PrintFixture files)
        {
            this.files = files;
        }

        [Fact]
        public void TicketWithEveryTagPrintsAndFetchesHttpImage()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // that HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                string fetched = null;
                // Serves one request only: it records the requested path and answers with the PNG
                // bytes, so "/logo.png" in fetched shows the img tag's URL was requested.
                Task serving = Task.Run(() =>
                {
                    HttpListenerContext context = server.GetContext();
                    fetched = context.Request.Url.AbsolutePath;
                    byte[] png = File.ReadAllBytes(this.files.LandscapePng);
                    context.Response.OutputStream.Write(png, 0, png.Length);
                    context.Response.Close();
                });

                PrintRecorder recorder = new PrintRecorder();
                recorder.PrintSystem.PrintTicketXml(
                    "<ticket name=\"full\">" +
                    "<text style=\"Bold\" size=\"14\" align=\"Center\">Shop</text><br height=\"5\"/>" +
                    "<img src=\"" + this.files.LandscapePng + "\" height=\"20\"/><br/>" +
                    "<img src=\"http://127.0.0.1:" + port + "/logo.png\" align=\"Right\"/><br/>" +
                    "<line height=\"2\"/><br/><cmd>1B|70|00</cmd>" +
                    "</ticket>");
                recorder.Wait();

                Assert.Empty(recorder.Failures);
                Assert.True(recorder.Succeeded);
                Assert.Equal("/logo.png", fetched);
            }
        }

        [Theory]
        [InlineData("<ticket><text>unclosed</ticket>")]
        [InlineData("<ticket name=\"empty\"/>")]
        public void BadTicketFailsAndDoesNotPrint(string xml)
        {
            PrintRecorder recorder = new PrintRecorder();
            recorder.PrintSystem.PrintTicketXml(xml);
            // The 3000 ms settle gives a PrintSucceed that arrives after the failure time to set
            // Succeeded before the assertion.
            recorder.Wait(3000);

            Assert.NotEmpty(recorder.Failures);
            Assert.False(recorder.Succeeded);
        }

        [Fact]
        public void FormatTicketMakesBoldLinesByIndex()
        {
            // "[1]" makes the line at index 1 ("b") bold; each line becomes a text tag followed by
            // br, XML special characters are escaped, and null gives an empty string.
            Assert.Equal("<text>a</text><br/><text style=\"Bold\">b</text><br/><text>c</text><br/>",
                TicketPrinter.FormatTicket("a\nb\nc", "[1]"));
            Assert.Equal("<text>Fish &amp; chips &lt;2&gt;</text><br/>", TicketPrinter.FormatTicket("Fish & chips <2>"));
            Assert.Equal("", TicketPrinter.FormatTicket(null));
        }

        [Fact]
        public void LineIsAsHighAsItsTallestTagAndBrAddsItsOwnHeight()
        {
            TicketPrinter printer = new TicketPrinter(
                "<ticket><line height=\"30\"/><line height=\"50\"/><line height=\"20\"/><br height=\"5\"/>" +
                "<line height=\"8\"/><br/></ticket>", null, null, null);

            using (Bitmap surface = new Bitmap(400, 400))
            using (Graphics graphics = Graphics.FromImage(surface))
            {
                PrintDocument document = new PrintDocument();
                Rectangle bounds = new Rectangle(0, 0, 400, 400);
                // The handler is invoked with event args over a 400x400 bitmap, so the page is
                // laid out without a printer.
                printer.GetHandler()(document, new PrintPageEventArgs(graphics, bounds, bounds, document.DefaultPageSettings));
            }

            // The first row's lines are 30, 50 and 20, so the row is 50 high and its br adds 5;
            // the second row's line adds 8 and its plain br adds nothing: 50 + 5 + 8 = 63.
            Assert.Equal(50 + 5 + 8, printer.CurrentHeight);
        }
    }
}
