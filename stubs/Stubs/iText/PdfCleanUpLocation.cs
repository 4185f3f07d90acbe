// Stand-in for iText pdfSweep iText.PdfCleanup (not served here): PdfCleanUpLocation, the page and area to redact; the program covers the areas itself and calls no cleaner.
using iText.Kernel.Colors;
using iText.Kernel.Geom;

namespace iText.PdfCleanup;

public class PdfCleanUpLocation
{
    private readonly int page;
    private readonly Rectangle region;
    /// <summary>The colour is taken as iText takes it; the program draws the covering itself (PdfCanvas).</summary>
    public PdfCleanUpLocation(int page, Rectangle region, Color? cleanUpColor)
    {
        this.page = page;
        this.region = region;
    }

    /// <summary>The 1-based page number.</summary>
    public int GetPage() => page;

    public Rectangle GetRegion() => region;
}
