/*
 * Builds a receipt-style page from XML and draws it with GDI+. The constructor parses a ticket
 * root element into a Ticket that holds ticket-wide defaults and an ordered list of tag objects.
 * The page handler walks that list once, drawing each tag at a running vertical position. Tags
 * between two br elements share one row, and the tallest of them decides how far the next row
 * moves down. FormatTicket is a separate helper that turns plain text into this tag markup.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace GenericPrinter.PrintModule
{
    public class TicketPrinter : BasePrinter
    {
        /// <summary>
        /// Filled by the constructor; its Tags list keeps the document order of the recognised
        /// child elements.
        /// </summary>
        public Ticket CurrentTicket;
        /// <summary>
        /// False when no drawable tag was found; the caller then returns without printing.
        /// </summary>
        public bool ProperlyInitialized { get; set; }

        #region Line computing
        /// <summary>
        /// Top of the row being drawn. The page handler only ever adds to it.
        /// </summary>
        private float _currentHeight = 0;
        private float _lineHeight = 0;
        /// <summary>
        /// Line auto-reset on first printing
        /// </summary>
        public bool LineHeightReset = false;
        #endregion

        /// <summary>
        /// No file is involved, so the base path is empty and the XML text arrives in content.
        /// </summary>
        public TicketPrinter(string content, EventHandler<double> progressChanged, EventHandler printSucceed, EventHandler<string> printFailed) : base("", progressChanged, printSucceed, printFailed)
        {
            this.RaiseProgressChanged(10);

            //Load ticket from xml content
            XmlDocument myXML = new XmlDocument();
            // With no resolver, external resources referenced by the XML, such as a DTD, are not
            // fetched while loading.
            myXML.XmlResolver = null;
            myXML.LoadXml(content);
            
            // The root element must be named ticket. Otherwise ticketNode is null and the
            // ChildNodes loop below throws out of the constructor.
            XmlNode ticketNode = myXML.SelectSingleNode("ticket");
            this.CurrentTicket = new Ticket(ticketNode);

            foreach (XmlNode node in ticketNode.ChildNodes)
            {
                // Names are matched case-sensitively. Any other child, including comments and text
                // nodes, is skipped.
                switch (node.Name)
                {
                    case "text":
                        this.CurrentTicket.Tags.Add(new TagText(this.CurrentTicket, node));
                        break;

                    case "img":
                        this.CurrentTicket.Tags.Add(new TagImage(this.CurrentTicket, node));
                        break;

                    case "br":
                        this.CurrentTicket.Tags.Add(new TagBr(this.CurrentTicket, node));
                        break;

                    case "line":
                        this.CurrentTicket.Tags.Add(new TagLine(this.CurrentTicket, node));
                        break;

                    case "cmd":
                        this.CurrentTicket.Tags.Add(new TagCmd(this.CurrentTicket, node));
                        break;

                }

            }

            // Ticket creates Tags itself, so the Count test is what detects a ticket with no
            // recognised children.
            if (this.CurrentTicket.Tags == null || this.CurrentTicket.Tags.Count == 0)
            {
                this.RaisePrintFailed("ERROR| PRINT: no xml Ticket");
                this.ProperlyInitialized = false;
            }
            else
            {
                this.ProperlyInitialized = true;
            }
        }

        public override PrintPageEventHandler GetHandler()
        {
            return this.Print_PrintXmlTicket;
        }

        #region Properties help

        /// <summary>
        /// Store current height
        /// </summary>
        public float CurrentHeight
        {
            get
            {
                return _currentHeight;
            }
            set { _currentHeight = value; }
        }

        /// <summary>
        /// Store current line height
        /// </summary>
        public float LineHeight
        {
            get
            {
                return _lineHeight;
            }
            set
            {
                // Only a taller value or zero is stored, so repeated sets within a row leave the
                // row's tallest height. For example, setting 14 then 12 keeps 14, and setting 0
                // starts a fresh row.
                if (value > _lineHeight || value == 0)
                {
                    _lineHeight = value;
                }
            }
        }

        #endregion

        #region Printing Business



        /// <summary>
        /// Draws the whole ticket on one page. Each non-br tag renders at the current top and
        /// offers its height to LineHeight. A br moves the top down by the row's tallest height,
        /// clears it, then adds its own height. Example: text heights 14 and 16 followed by a br of
        /// height 5 move the top down by 21.
        /// </summary>
        private void Print_PrintXmlTicket(object sender, PrintPageEventArgs e)
        {
            try
            {
                
                Graphics graphic = e.Graphics;
                //For each tag
                foreach (TagBase tag in this.CurrentTicket.Tags)
                {
                    //If we break the line
                    if (tag.TagName == "br")
                    {
                        this.CurrentHeight += this.LineHeight;
                        this.LineHeight = 0;
                        this.CurrentHeight += tag.Render((PrintDocument)sender, graphic, this.CurrentHeight);
                    }
                    else
                    {
                        //Line up to be render
                        this.LineHeight = tag.Render((PrintDocument)sender, graphic, this.CurrentHeight);
                    }
                }

                this.RaisePrintSucceed();
                this.RaiseProgressChanged(100);
            }
            catch (Exception exx)
            {
                // Any exception stops the remaining tags, and the full exception text, not only
                // its message, goes into the failure report.
                this.RaisePrintFailed("ERROR| PRINTING:" + this.CurrentTicket.Name + " ERROR:" + exx.ToString());
            }
            // Set even after an error, so a ticket never spans more than one page.
            e.HasMorePages = false;

           
        }

        #endregion

        #region xml ticket Helpers

        /// <summary>
        /// Format ticket string with xml tags
        /// </summary>
        /// <param name="ticket"></param>
        /// <param name="boldlines"></param>
        /// <returns></returns>
        public static String FormatTicket(String ticket, String boldlines = null)
        {
            // Splits text into lines and emits each one as an escaped text tag followed by a br
            // tag. The result has no ticket root, so it must be wrapped in one before the
            // constructor can load it.
            if (ticket == null)
                return "";
            if (boldlines == null)
                boldlines = "";

            StringBuilder strb = new StringBuilder();
            StringReader reader = new StringReader(ticket);
            int index = 0;
            while (true)
            {
                String line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }
                // Escaping keeps characters such as < and & in the text from being read as markup
                // when the result is loaded as XML.
                line = System.Security.SecurityElement.Escape(line);
                // boldlines holds zero-based line indexes in square brackets, matched by
                // substring: "[0][2]" bolds the first and third lines, while "0,2" bolds nothing.
                if (boldlines.Contains("["+index.ToString()+"]"))
                    strb.AppendFormat("<text style=\"Bold\">{0}</text><br/>", line);
                else
                    strb.AppendFormat("<text>{0}</text><br/>", line);
                index++;
            }
            return strb.ToString();
        }


        #endregion





        #region Tag types

        /// <summary>
        /// Ticket-wide defaults read from the root's attributes, plus the ordered tags. Tag
        /// constructors fall back to these values.
        /// </summary>
        public class Ticket
        {
            public List<TagBase> Tags = new List<TagBase>();

            #region Properties
            public String Font { get; set; }
            public Int32 Size { get; set; }
            public String Name { get; set; }
            public Int32 MarginLeft { get; set; }
            public Int32 MarginRight { get; set; }
            #endregion

            public Ticket(XmlNode node)
            {
                // Each default applies when the attribute is missing or fails to convert: Arial,
                // size 10 (given as the string "10" and converted like an attribute value), an
                // empty name, and 10 for both margins.
                this.Font = GetAttributeValue<String>(node, "font", "Arial");

                this.Size = GetAttributeValue<Int32>(node, "size", "10");
                this.Name = GetAttributeValue<String>(node, "name", "");
                this.MarginLeft = GetAttributeValue<Int32>(node, "marginleft", 10);

                this.MarginRight = GetAttributeValue<Int32>(node, "marginright", 10);
            }

            /// <summary>
            /// A missing attribute throws inside the try, as does a value that cannot be converted
            /// to T, so both yield defaultValue converted to T, or default(T) when defaultValue is
            /// null. Example: size="abc" with default "10" gives 10. A default that itself cannot
            /// convert throws to the caller.
            /// </summary>
            public T GetAttributeValue<T>(XmlNode node, String attribute, object defaultValue = null)
            {
                try
                {
                    return (T)Convert.ChangeType(node.Attributes[attribute].Value, typeof(T));
                }
                catch
                {
                    if (defaultValue != null)
                    {
                        return (T)Convert.ChangeType(defaultValue, typeof(T));
                    }
                    else
                    {
                        return default(T);
                    }
                }
            }
        }

        /// <summary>
        /// Common base of the drawable elements. TagName keeps the XML element name, which the page
        /// handler compares with br.
        /// </summary>
        public abstract class TagBase
        {
            #region Properties
            public String TagName { get; set; }
            #endregion

            public TagBase(XmlNode node)
            {
                this.TagName = node.Name;
            }

            /// <summary>
            /// Draws the tag with currentHeight as its top and returns the vertical space the tag
            /// takes.
            /// </summary>
            public abstract float Render(PrintDocument printer, Graphics g, float currentHeight);
        }

        public class TagText : TagBase
        {
            #region Properties
            public Int32 Left { get; set; }
            public Int32 Right { get; set; }
            public string Font { get; set; }
            public Int32 Size { get; set; }
            public string Style { get; set; }

            // Right Center Left
            public string Align { get; set; }
            public string Value { get; set; }

            /// <summary>
            /// Style strings are matched exactly and case-sensitively. "Regular|Italic" gives plain
            /// italic, and any unrecognised value falls back to Regular.
            /// </summary>
            public FontStyle FormatedFontStyle
            {
                get
                {
                    switch (this.Style)
                    {
                        case "Regular":
                            return System.Drawing.FontStyle.Regular;

                        case "Bold":
                            return System.Drawing.FontStyle.Bold;

                        case "Regular|Italic":
                            return System.Drawing.FontStyle.Italic;

                        case "Bold|Italic":
                            return System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic;

                        case "Italic":
                            return System.Drawing.FontStyle.Italic;
                    }

                    return System.Drawing.FontStyle.Regular;
                }
            }

            #endregion

            public TagText(Ticket ticket, XmlNode node) : base(node)
            {
                // Each attribute falls back to the ticket-wide value, so a text tag with no
                // attributes uses the ticket's margins, font and size.
                this.Left = ticket.GetAttributeValue<Int32>(node, "left", ticket.MarginLeft);
                this.Right = ticket.GetAttributeValue<Int32>(node, "right", ticket.MarginRight);

                this.Font = ticket.GetAttributeValue<String>(node, "font", ticket.Font);
                this.Size = ticket.GetAttributeValue<Int32>(node, "size", ticket.Size);
                this.Style = ticket.GetAttributeValue<String>(node, "style", "Regular");
                this.Align = ticket.GetAttributeValue<String>(node, "align", "Left");

                // InnerText joins all text inside the element, so any nested markup is dropped.
                this.Value = node.InnerText;
            }

            public override float Render(PrintDocument printer, Graphics g, float currentHeight)
            {
                SolidBrush drawBrush = new SolidBrush(System.Drawing.Color.Black);
                Font textFont = new Font(Font, Size, FormatedFontStyle);

                float x = Left;
                SizeF wh = g.MeasureString(this.Value, textFont);

                // Center centres on the full paper width regardless of margins. Right places the
                // text Right units from the paper's right edge. Any other align value keeps x at
                // Left.
                if (this.Align == "Center")
                {
                    x = (printer.DefaultPageSettings.PaperSize.Width - wh.Width) / 2;
                }

                if (this.Align == "Right")
                {
                    x = printer.DefaultPageSettings.PaperSize.Width - wh.Width - Right;
                }

                g.DrawString(this.Value, textFont, drawBrush, x, currentHeight);
                drawBrush.Dispose();
                textFont.Dispose();

                // The measured text height is what the page handler uses to size the row.
                return wh.Height;

            }
        }

        /// <summary>
        /// Draws an image from a file path or a URL, optionally scaled to a fixed height.
        /// </summary>
        public class TagImage : TagBase
        {
            #region Properties
            public Int32 Left { get; set; }
            public Int32 Right { get; set; }
            public Int32 Height { get; set; }
            public string Source { get; set; }

            // Right Center Left
            public string Align { get; set; }
            #endregion

            public TagImage(Ticket ticket, XmlNode node) : base(node)
            {
                this.Left = ticket.GetAttributeValue<Int32>(node, "left", ticket.MarginLeft);
                this.Right = ticket.GetAttributeValue<Int32>(node, "right", ticket.MarginRight);

                // With no src attribute, Source is null, so the Uri constructor in Render throws
                // and the fallback height is used.
                this.Source = ticket.GetAttributeValue<string>(node, "src", null);
                this.Height = ticket.GetAttributeValue<Int32>(node, "height", 0);
                this.Align = ticket.GetAttributeValue<String>(node, "align", "Left");
            }

            public override float Render(PrintDocument printer, Graphics g, float currentHeight)
            {
                try
                {
                    // Check path type
                    Uri uri = new Uri(this.Source);
                    Image img;
                    int x;

                    // Anything that is not a file URI is downloaded into a Cache folder beside the
                    // executing assembly, named after the last segment of the URL path. A later
                    // image with the same file name overwrites it.
                    if (!uri.IsFile)
                    {
                        // IS URL
                        string cache_path = "";

                        if (String.IsNullOrEmpty(cache_path))
                        {
                            string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            cache_path = System.IO.Path.Combine(dir, "Cache");
                        }

                        if (!Directory.Exists(cache_path))
                        {
                            Directory.CreateDirectory(cache_path);
                        }

                        string filename = System.IO.Path.GetFileName(uri.AbsolutePath);
                        string fullPath = String.Format("{0}\\{1}", cache_path, filename);

                        //For webclient we have to indicate file:// for local or relative path - otherwise it won't handle it.
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(Source, fullPath);
                        }

                        // Source is replaced by the local copy, so later renders of this tag read
                        // the cached file instead of downloading again.
                        Source = fullPath;
                    }

                    img = new Bitmap(Source);
                    if (Height > 0)
                    {
                        // Scales to the requested height while keeping the aspect ratio, rounding
                        // the width up. Example: a 400x200 image with height 50 gives rapport 2
                        // and a width of 100.
                        double rapport = img.Width / (img.Height * 1.0);
                        int w = (int)Math.Ceiling(rapport * this.Height);
                        // The unscaled bitmap is disposed once the resized copy exists.
                        using (Image original = img)
                            img = new Bitmap(original, w, this.Height);
                    }

                    x = Left;

                    if (this.Align == "Center")
                    {
                        // Center subtracts Left as well as the image width before halving.
                        x = (printer.DefaultPageSettings.PaperSize.Width - img.Width - Left) / 2;
                    }

                    if (this.Align == "Right")
                    {
                        x = printer.DefaultPageSettings.PaperSize.Width - img.Width - Right;
                    }

                    using (img)
                    {
                        g.DrawImage(img, x, currentHeight);

                        // Returns the height of the image as drawn, after any scaling, so the row
                        // height allows for it.
                        return img.Height;
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including a relative path, a missing file or a download error,
                    // is only written to the console. A nominal height of 10 is returned so the
                    // rest of the ticket still prints.
                    Console.WriteLine(@"Can't print header image. Image URL : " + Source + " Exception : " + e.ToString());
                    return 10;
                }
            }
        }

        /// <summary>
        /// Line printer it draw a  horizontal line
        /// from left to rigth 
        /// </summary>
        public class TagLine : TagBase
        {
            #region Properties
            public Int32 Left { get; set; }
            public Int32 Height { get; set; }
            public Int32 Right { get; set; }
            public string Color { get; set; }
            #endregion

            public TagLine(Ticket ticket, XmlNode node) : base(node)
            {
                this.Left = ticket.GetAttributeValue<Int32>(node, "left", ticket.MarginLeft);
                this.Height = ticket.GetAttributeValue<Int32>(node, "height", 0);
                this.Right = ticket.GetAttributeValue<Int32>(node, "right", ticket.MarginRight);
                this.Color = ticket.GetAttributeValue<String>(node, "color", "Black");
            }

            public override float Render(PrintDocument printer, Graphics g, float currentHeight)
            {
                System.Drawing.Color lineColor = System.Drawing.Color.Black;
                // Only the exact value White gives a white line; every other value, including the
                // default, draws black.
                if (this.Color == "White")
                {
                    lineColor = System.Drawing.Color.White;
                }

                // The pen width is the tag's Height. The line runs at the current top, from Left
                // to Right units short of the paper's right edge.
                Pen myPen = new Pen(lineColor, Height);

                g.DrawLine(myPen,
                    Left,
                    currentHeight,
                    printer.DefaultPageSettings.PaperSize.Width - Right,
                    currentHeight);
                myPen.Dispose();

                // Height is returned so the row height allows for the line's thickness.
                return this.Height;

            }
        }

        /// <summary>
        /// Fake tag used for saving line height
        /// </summary>
        public class TagBr : TagBase
        {
            #region Properties
            public Int32 Height { get; set; }
            #endregion

            public TagBr(Ticket ticket, XmlNode node)
                : base(node)
            {
                // Extra space added below the row's tallest tag. With the default of 0, a br only
                // moves to the next row.
                this.Height = ticket.GetAttributeValue<int>(node, "height", 0);
            }

            public override float Render(PrintDocument printer, Graphics g, float currentHeight)
            {
                return this.Height;
            }
        }

        /// <summary>
        /// Draws characters given as hexadecimal codes separated by |, in Arial 12 starting at x 0.
        /// </summary>
        public class TagCmd : TagBase
        {
            #region Properties
            public string Value { get; set; }

            #endregion

            public TagCmd(Ticket ticket, XmlNode node) : base(node)
            {
                this.Value = node.InnerText;
            }

            public override float Render(PrintDocument printer, Graphics g, float currentHeight)
            {
                SolidBrush drawBrush = new SolidBrush(Color.Black);
                Font textFont = new Font("Arial", 12, FontStyle.Regular);

                string decode = "";
                foreach (string cmd in this.Value.Split('|'))
                {
                    // Each piece is parsed as base 16 and turned into the character with that
                    // code, so "20|7E" gives codes 32 and 126. A piece that is not valid hex
                    // throws, which stops the whole ticket in the page handler's catch.
                    int value = Convert.ToInt32(cmd, 16);
                    decode += Convert.ToChar(value);
                }

                SizeF wh = g.MeasureString(decode, textFont);

                g.DrawString(decode, textFont, drawBrush, 0, currentHeight);
                drawBrush.Dispose();
                textFont.Dispose();

                // The measured height of the decoded text sizes the row, as for text tags.
                return wh.Height;
            }
        }
        #endregion
    }
}
