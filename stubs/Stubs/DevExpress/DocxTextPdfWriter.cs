// Stand-in for DevExpress Office File API's DOCX-to-PDF renderer (not served here): a plain text
// layout, the body paragraphs' text word-wrapped onto PDF pages with PdfSharpCore.
using DevExpress.XtraRichEdit.API.Native;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DevExpress.XtraRichEdit
{
    internal static class DocxTextPdfWriter
    {
        const double FontSize = 11;

        public static void Write(Document document, Stream output)
        {
            var props = document.Body.Descendants<W.SectionProperties>().First();
            var size = props.GetFirstChild<W.PageSize>();
            var margin = props.GetFirstChild<W.PageMargin>();
            double width = (size?.Width?.Value ?? 12240) / 20.0, height = (size?.Height?.Value ?? 15840) / 20.0;
            double left = (margin?.Left?.Value ?? 1440) / 20.0, right = (margin?.Right?.Value ?? 1440) / 20.0;
            double top = Math.Abs(margin?.Top?.Value ?? 1440) / 20.0, bottom = Math.Abs(margin?.Bottom?.Value ?? 1440) / 20.0;

            using var pdf = new PdfDocument();
            var font = new XFont("Arial", FontSize, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            double lineHeight = font.GetHeight();
            double maxWidth = Math.Max(36, width - left - right);

            PdfPage? page = null;
            XGraphics? gfx = null;
            double y = 0;
            void NewPage()
            {
                gfx?.Dispose();
                page = pdf.AddPage();
                page.Width = XUnit.FromPoint(width);
                page.Height = XUnit.FromPoint(height);
                gfx = XGraphics.FromPdfPage(page);
                y = top;
            }
            NewPage();

            foreach (var paragraph in document.Body.Descendants<W.Paragraph>())
            {
                foreach (var line in ParagraphText(paragraph).Split('\n'))
                    foreach (var wrapped in Wrap(gfx!, font, line, maxWidth))
                    {
                        if (y + lineHeight > height - bottom) NewPage();
                        if (wrapped.Length > 0) gfx!.DrawString(wrapped, font, XBrushes.Black, new XPoint(left, y), XStringFormats.TopLeft);
                        y += lineHeight;
                    }
                y += lineHeight * 0.3;
            }
            gfx?.Dispose();
            pdf.Save(output, false);
        }

        static string ParagraphText(W.Paragraph paragraph)
        {
            var text = new System.Text.StringBuilder();
            foreach (var el in paragraph.Descendants())
            {
                switch (el)
                {
                    case W.Text t: text.Append(t.Text); break;
                    case W.TabChar: text.Append("    "); break;
                    case W.Break:
                    case W.CarriageReturn: text.Append('\n'); break;
                }
            }
            return text.ToString();
        }

        static IEnumerable<string> Wrap(XGraphics gfx, XFont font, string text, double maxWidth)
        {
            var line = "";
            foreach (var word in text.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && gfx.MeasureString(candidate, font).Width > maxWidth)
                {
                    yield return line;
                    line = word;
                }
                else line = candidate;
            }
            yield return line;
        }
    }
}
