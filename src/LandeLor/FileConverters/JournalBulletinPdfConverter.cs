/*
 * Writes one-page bulletin PDFs under wwwroot/journal-bulletins. EnsureGenerated builds the path
 * from the unit and bulletin ids. It returns a file that already exists untouched; otherwise it
 * draws the bulletin's name, or a fallback text with its id, and saves the page. RelativePathFrom
 * then maps that path back to one relative to wwwroot, with forward slashes.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.FileConverters
{
    /// <summary>The PDF of an official journal bulletin, written once under wwwroot/journal-bulletins/&lt;unit&gt;/.</summary>
    public class JournalBulletinPdfConverter
    {
        private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "wwwroot");

        public (string FullPath, bool Created) EnsureGenerated(DmsFileJournalBulletin bulletin, int unitId)
        {
            // Unit 7 and bulletin 42 give wwwroot/journal-bulletins/7/42.pdf under the app's base
            // directory.
            var fullPath = Path.Combine(Root, "journal-bulletins", unitId.ToString(), $"{bulletin.Id}.pdf");
            // A file already on disk is never redrawn, even if the bulletin's name has changed
            // since.
            if (File.Exists(fullPath)) return (fullPath, false);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            using var document = new PdfDocument();
            var page = document.AddPage();
            using (var gfx = XGraphics.FromPdfPage(page))
                gfx.DrawString(bulletin.Name ?? $"Buletin {bulletin.Id}", new XFont("Arial", 14), XBrushes.Black, new XPoint(40, 60));
            document.Save(fullPath);
            return (fullPath, true);
        }

        public string? RelativePathFrom(string fullPath) =>
            fullPath.StartsWith(Root) ? Path.GetRelativePath(Root, fullPath).Replace('\\', '/') : null;
    }
}

namespace LandeLor.Services
{
    public static class PdfDownloadChainPolicy
    {
        // A file carries processing for the public view when its processing chain is recorded.
        public static bool HasProcessingForPublicView(string? pdfDownloadProcessing) => !string.IsNullOrWhiteSpace(pdfDownloadProcessing);
    }
}
