// Stand-in for iText 7 iText.Kernel.Pdf.Canvas (not served here): PdfCanvas writes PDF content operators for a page; PdfSharpCore adds them to the page when the document is closed.
using System.Globalization;
using System.Text;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas;

/// <summary>
/// Draws over a page in PDF user space (or, after PdfPage.SetIgnorePageRotationForContent(true), in the
/// space of the page as displayed). Everything drawn by one canvas goes into one content stream added
/// after the page's existing content.
/// </summary>
public class PdfCanvas
{
    internal readonly PdfPage Page;
    private readonly StringBuilder content = new();

    public PdfCanvas(PdfPage page)
    {
        Page = page;
        page.Document.AddCanvas(this);
        if (page.IgnoreRotationForContent)
        {
            // Maps the displayed page (origin at its lower-left corner) onto user space.
            var box = page.GetPageSize();
            float x = box.GetX(), y = box.GetY(), w = box.GetWidth(), h = box.GetHeight();
            switch (page.Rotation)
            {
                case 90: Write(0, 1, -1, 0, x + w, y).Append("cm\n"); break;
                case 180: Write(-1, 0, 0, -1, x + w, y + h).Append("cm\n"); break;
                case 270: Write(0, -1, 1, 0, x, y + h).Append("cm\n"); break;
                default: if (x != 0 || y != 0) Write(1, 0, 0, 1, x, y).Append("cm\n"); break;
            }
        }
    }

    public PdfCanvas SaveState() => Op("q");
    public PdfCanvas RestoreState() => Op("Q");

    public PdfCanvas SetFillColor(Color color)
    {
        Write(color.Red, color.Green, color.Blue);
        return Op("rg");
    }

    public PdfCanvas SetStrokeColorRgb(float r, float g, float b)
    {
        Write(r, g, b);
        return Op("RG");
    }

    public PdfCanvas SetLineWidth(float lineWidth)
    {
        Write(lineWidth);
        return Op("w");
    }

    public PdfCanvas SetLineCapStyle(int lineCapStyle)
    {
        Write(lineCapStyle);
        return Op("J");
    }

    public PdfCanvas SetLineJoinStyle(int lineJoinStyle)
    {
        Write(lineJoinStyle);
        return Op("j");
    }

    public PdfCanvas MoveTo(double x, double y)
    {
        Write(x, y);
        return Op("m");
    }

    public PdfCanvas LineTo(double x, double y)
    {
        Write(x, y);
        return Op("l");
    }

    public PdfCanvas Rectangle(double x, double y, double width, double height)
    {
        Write(x, y, width, height);
        return Op("re");
    }

    public PdfCanvas Stroke() => Op("S");
    public PdfCanvas Fill() => Op("f");

    /// <summary>Draws the image stretched over the rectangle.</summary>
    public PdfCanvas AddImageFittedIntoRectangle(ImageData image, Rectangle rect, bool asInline) =>
        AddImageWithTransformationMatrix(image, rect.GetWidth(), 0, 0, rect.GetHeight(), rect.GetX(), rect.GetY(), asInline);

    /// <summary>Draws the image's unit square through the matrix [a b c d e f]; asInline is ignored (always an XObject).</summary>
    public PdfCanvas AddImageWithTransformationMatrix(ImageData image, float a, float b, float c, float d, float e, float f, bool asInline) =>
        DrawXObject(Page.AddXObject(Page.Document.GetImage(image)), a, b, c, d, e, f);

    /// <summary>Draws the XObject (in its own space) through the matrix [a b c d e f].</summary>
    public PdfCanvas AddXObjectWithTransformationMatrix(PdfXObject xObject, float a, float b, float c, float d, float e, float f) =>
        DrawXObject(Page.AddXObject(xObject.Dictionary), a, b, c, d, e, f);

    /// <summary>The operators drawn so far, kept apart from the rest of the page by q/Q.</summary>
    internal string GetContent() => "q\n" + content + "Q\n";

    private PdfCanvas DrawXObject(string name, float a, float b, float c, float d, float e, float f)
    {
        content.Append("q\n");
        Write(a, b, c, d, e, f).Append("cm\n");
        content.Append(name).Append(" Do\nQ\n");
        return this;
    }

    private PdfCanvas Op(string op)
    {
        content.Append(op).Append('\n');
        return this;
    }

    private StringBuilder Write(params double[] numbers)
    {
        foreach (var number in numbers)
            content.Append(number.ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ');
        return content;
    }
}

/// <summary>Values of the line cap (J) and line join (j) operators.</summary>
public static class PdfCanvasConstants
{
    public static class LineCapStyle
    {
        public const int ROUND = 1;
    }

    public static class LineJoinStyle
    {
        public const int ROUND = 1;
    }
}
