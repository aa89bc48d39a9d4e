/*
 * Renders a mail message into a PDF with PDFsharp. Both public overloads run the work on a
 * thread-pool task, and the MAPI overload first converts the message to a MailMessage. WritePdf
 * builds a list of header and body lines, wraps each one to the page width with Wrap, and draws
 * them from the top down, adding a new page whenever the next line would cross the bottom margin.
 * HTML bodies are flattened to plain text by HtmlToText, and Address drops the angle-bracket
 * addresses when conversion is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Aspose.Email.Mapi;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace TorveBex.Helpers
{
    /// <summary>
    /// Writes a message as PDF pages: its headers, then its body as text; attachments are
    /// embedded in the file when asked.
    /// </summary>
    public static class PdfHelper
    {
        /// <summary>
        /// Margin in points on every side of the page. The usable width is the page width minus
        /// twice this value.
        /// </summary>
        private const double Margin = 40;
        /// <summary>
        /// Guards the one-time assignment of the global font resolver when several exports run at
        /// the same time.
        /// </summary>
        private static readonly object FontLock = new object();

        public static Task SaveAsPdfAsync(MailMessage message, string path, bool embedAttachments = false, bool convertEmailAddresses = true)
        {
            return Task.Run(() =>
            {
                // FileMode.Create truncates any existing file at this path before writing.
                using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                WritePdf(message, stream, embedAttachments, convertEmailAddresses);
            });
        }

        public static Task SaveAsPdfAsync(MapiMessage message, Stream stream, string path, CancellationToken token, bool embedAttachments = false, bool convertEmailAddresses = true)
        {
            // The token is passed only to Task.Run, so it can stop the task from starting but does
            // not interrupt WritePdf once it is running. The stream is written to here but never
            // closed, so the caller owns it.
            return Task.Run(() => WritePdf(message.ToMailMessage(new MailConversionOptions()), stream, embedAttachments, convertEmailAddresses), token);
        }

        private static void WritePdf(MailMessage message, Stream stream, bool embedAttachments, bool convertEmailAddresses)
        {
            lock (FontLock)
            {
                // PDFsharp has no fonts of its own on Linux; the resolver is set once, before the
                // first XFont.
                GlobalFontSettings.FontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
            }
            var document = new PdfDocument();
            document.Info.Title = message.Subject ?? "";
            // Each entry pairs a line of text with whether it uses the bold font. Among the
            // headers, only the subject is bold.
            var lines = new List<(string Text, bool Bold)>
            {
                ("From: " + Address(message.From, convertEmailAddresses), false),
                ("To: " + Address(message.To, convertEmailAddresses), false),
                ("Cc: " + Address(message.CC, convertEmailAddresses), false),
                ("Date: " + message.Date.ToString("f"), false),
                ("Subject: " + message.Subject, true)
            };
            if (message.Attachments.Count > 0)
            {
                lines.Add(("Attachments: " + string.Join(", ", message.Attachments.ConvertAll(a => a.Name)), false));
            }
            // This empty entry leaves one blank line between the headers and the body.
            lines.Add(("", false));
            // The HTML body is used whenever it is present. A message with neither body gives an
            // empty string, which still draws one empty line.
            string body = string.IsNullOrEmpty(message.HtmlBody) ? message.Body ?? "" : HtmlToText(message.HtmlBody);
            // Carriage returns are removed first, so CRLF and LF bodies split into the same lines.
            foreach (var line in body.Replace("\r", "").Split('\n'))
            {
                lines.Add((line, false));
            }

            var font = new XFont("Arial", 10);
            var boldFont = new XFont("Arial", 12, XFontStyleEx.Bold);
            PdfPage page = document.AddPage();
            XGraphics graphics = XGraphics.FromPdfPage(page);
            double y = Margin;
            foreach (var (text, bold) in lines)
            {
                var lineFont = bold ? boldFont : font;
                // Wrapping measures text with the same graphics object that draws it, so measured
                // widths match the rendered font.
                foreach (var part in Wrap(graphics, text, lineFont, page.Width.Point - 2 * Margin))
                {
                    // The page break happens before drawing, when this line's bottom would pass
                    // the bottom margin. The old graphics object is disposed before the next
                    // page's one is created.
                    if (y + lineFont.Height > page.Height.Point - Margin)
                    {
                        graphics.Dispose();
                        page = document.AddPage();
                        graphics = XGraphics.FromPdfPage(page);
                        y = Margin;
                    }
                    // DrawString takes the baseline, so text is placed one font height below the
                    // current top.
                    graphics.DrawString(part, lineFont, XBrushes.Black, new XPoint(Margin, y + lineFont.Height));
                    // Lines advance by 1.2 times the font height, which leaves a gap of one fifth
                    // of the height between lines.
                    y += lineFont.Height * 1.2;
                }
            }
            graphics.Dispose();

            if (embedAttachments)
            {
                foreach (var attachment in message.Attachments)
                {
                    // Attachments are stored as embedded files in the PDF; they are not drawn on
                    // the pages.
                    document.AddEmbeddedFile(attachment.Name, new MemoryStream(attachment.Data));
                }
            }
            // Passing false keeps the stream open after saving, so whoever supplied it closes it.
            document.Save(stream, false);
        }

        /// <summary>
        /// With conversion off, text such as "Name &lt;addr&gt;" becomes "Name". A null list gives
        /// an empty string in both modes.
        /// </summary>
        private static string Address(string addresses, bool convertEmailAddresses)
        {
            // Without the conversion only the display names are written.
            return convertEmailAddresses ? addresses ?? "" : Regex.Replace(addresses ?? "", @"\s*<[^>]*>", "");
        }

        private static string HtmlToText(string html)
        {
            // Removes style, script and head elements together with their content, so CSS and
            // script text never appear. The backreference makes each opening tag match its own
            // closing tag.
            string text = Regex.Replace(html, @"(?is)<(style|script|head)[^>]*>.*?</\1>", "");
            // Line breaks and the ends of block elements become newlines before the remaining tags
            // are stripped, so the block structure survives as lines.
            text = Regex.Replace(text, @"(?i)<br\s*/?>|</(p|div|tr|h[1-6]|li)>", "\n");
            text = Regex.Replace(text, "<[^>]+>", "");
            // Entities are decoded last, so an encoded "&lt;" ends up as a literal "<" rather than
            // being removed as a tag.
            return WebUtility.HtmlDecode(text).Trim();
        }

        /// <summary>
        /// Greedy word wrap: words are added to a line while it still fits. A single word wider
        /// than the line is emitted on its own and never split. Splitting on single spaces turns
        /// runs of spaces into empty words.
        /// </summary>
        private static IEnumerable<string> Wrap(XGraphics graphics, string text, XFont font, double width)
        {
            string current = "";
            foreach (var word in text.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                // The length test means the first word always goes onto a line, even when it is
                // too wide.
                if (current.Length > 0 && graphics.MeasureString(candidate, font).Width > width)
                {
                    yield return current;
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            // The last line is always returned, so an empty text yields one empty string.
            yield return current;
        }
    }
}
