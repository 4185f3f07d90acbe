// Stand-in for DevExpress PDF Document API (DevExpress.Pdf, DevExpress.Drawing; not served here):
// opens a PDF with PdfPig for its page count and sizes; a page is rendered to a bitmap with PDFtoImage
// (PDFium and SkiaSharp).
using SkiaSharp;
using DevExpress.Drawing;

namespace DevExpress.Drawing
{
    public enum DXImageFormat { Png, Jpeg }

    /// <summary>A bitmap that can be written as PNG or JPEG.</summary>
    public class DXBitmap : IDisposable
    {
        readonly SKBitmap _image;
        internal DXBitmap(SKBitmap image) { _image = image; }

        public void Save(Stream stream, DXImageFormat format) =>
            _image.Encode(stream, format == DXImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);

        public void Dispose() => _image.Dispose();
    }
}

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        PdfProcessorDocument? _document;
        byte[]? _bytes;

        /// <summary>The loaded document's pages.</summary>
        public PdfProcessorDocument Document => _document ?? throw new InvalidOperationException("PdfDocumentProcessor: no document loaded.");

        public void LoadDocument(Stream stream)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            _bytes = buffer.ToArray();
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(_bytes);
            var pages = new List<PdfProcessorPage>();
            for (int i = 1; i <= pdf.NumberOfPages; i++)
            {
                var page = pdf.GetPage(i);
                pages.Add(new PdfProcessorPage(page.Width, page.Height));
            }
            _document = new PdfProcessorDocument(pages);
        }

        /// <summary>The page rendered (PDFtoImage, white background) to a bitmap of the page's proportions
        /// whose longer side is largestEdgeLength pixels. pageNumber counts from 1.</summary>
        public DXBitmap CreateDXBitmap(int pageNumber, int largestEdgeLength)
        {
            var pages = Document.Pages;
            if (pageNumber < 1 || pageNumber > pages.Count) throw new ArgumentOutOfRangeException(nameof(pageNumber));
            if (largestEdgeLength < 1) throw new ArgumentOutOfRangeException(nameof(largestEdgeLength));
            var page = pages[pageNumber - 1];
            double scale = largestEdgeLength / Math.Max(1.0, Math.Max(page.Width, page.Height));
            int w = Math.Max(1, (int)Math.Round(page.Width * scale)), h = Math.Max(1, (int)Math.Round(page.Height * scale));
            return new DXBitmap(PDFtoImage.Conversion.ToImage(_bytes!, pageNumber - 1, options: new PDFtoImage.RenderOptions(Width: w, Height: h)));
        }

        public void Dispose() { _document = null; _bytes = null; }
    }

    /// <summary>The pages of a loaded PDF.</summary>
    public class PdfProcessorDocument
    {
        internal PdfProcessorDocument(IReadOnlyList<PdfProcessorPage> pages) { Pages = pages; }
        public IReadOnlyList<PdfProcessorPage> Pages { get; }
    }

    /// <summary>A page's size in points.</summary>
    public class PdfProcessorPage
    {
        internal PdfProcessorPage(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }
}
