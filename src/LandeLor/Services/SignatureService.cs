/*
 * Checks the digital signatures in a PDF and stamps PDFs with text, QR codes or white cover-ups.
 * Check opens the bytes with iText, verifies each signature field's CMS data and fills a
 * PdfSignatureValidationResult, which VerifyPdfSignatureAsync turns into an object carrying the
 * first error that applies. AddTextAndQrCodeToPdf and RemoveSignatureTokens reopen the bytes with
 * PdfSharpCore, draw over each page's existing content and return newly saved bytes;
 * RemoveSignatureTokens first finds the placeholders with PdfPig. GenerateQrCodeImage renders a
 * ZXing matrix to a grayscale PNG with ImageSharp.
 */
using System.Text.RegularExpressions;
using IxroNex.Models.ExternalApis;
using IxroNex.Services.Contracts;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf.IO;
using ZXing;
using ZXing.QrCode;

namespace LandeLor.Services
{
    /// <summary>
    /// PDF signature checks (signature fields and their CMS data, through iText.Signatures) and PDF
    /// stamping (text and QR code, with PdfSharpCore and ZXing; a QR code as PNG). Trusted lists and revocation are
    /// not checked here, so no signature is confirmed as qualified. The Gov.pt/STS signing and the
    /// other image members are called by no job.
    /// </summary>
    public class SignatureService : ISignatureService
    {
        /// <summary>
        /// Matches a double-bracketed token with at least one non-bracket character inside:
        /// "[[SEMNATURA]]" matches, while "[[]]" and "[[a[b]]" do not. IsMatch searches inside the
        /// word, so a word such as "x[[SEMNATURA]]," also matches and its whole box is covered.
        /// </summary>
        private static readonly Regex SignatureToken = new(@"\[\[[^\[\]]+\]\]", RegexOptions.Compiled);

        public Task<object> VerifyPdfSignatureAsync(byte[] pdfBytes, string mode)
        {
            // The error is the first failure in this order: the PDF could not be opened, then no
            // signature field, then no signature passing integrity, then, in qualified mode only
            // (compared case-insensitively), AnyQualifiedConfirmed false. Two signatures that both
            // fail integrity give the third message in either mode.
            var check = Check(pdfBytes);
            bool qualified = string.Equals(mode, "qualified", StringComparison.OrdinalIgnoreCase);
            string? error = check.Error
                ?? (!check.AnySignatureFound ? "PDF-ul nu conține nicio semnătură digitală."
                : !check.AnyCryptographicallyValid ? "Nicio semnătură digitală din PDF nu este validă."
                : qualified && !check.AnyQualifiedConfirmed ? "Semnătura calificată nu a putut fi confirmată." : null);
            // ok is true only when no error was chosen, and signatures pairs each field name with
            // its integrity result.
            return Task.FromResult<object>(new
            {
                ok = error == null,
                error,
                warning = check.Warning,
                level = check.Level,
                signatures = check.Details.Select(d => new { name = d.SignatureName, valid = d.IntegrityOk })
            });
        }

        /// <summary>
        /// Returns the raw Check result with no mode-based error, so callers read its flags
        /// themselves.
        /// </summary>
        public Task<PdfSignatureValidationResult> VerifyPdfSignatureQualifiedOnlyAsync(byte[] pdfBytes) => Task.FromResult(Check(pdfBytes));

        private static PdfSignatureValidationResult Check(byte[] pdfBytes)
        {
            var result = new PdfSignatureValidationResult();
            try
            {
                // The PDF is opened for reading only. A corrupt or encrypted file throws here or
                // while its signatures are read, and the exception lands in the catch.
                using var pdf = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(new MemoryStream(pdfBytes)));
                var util = new iText.Signatures.SignatureUtil(pdf);
                // Each signed field's CMS data is checked against the signed byte ranges, and the
                // result is stored as that field's IntegrityOk.
                foreach (var name in util.GetSignatureNames())
                    result.Details.Add(new PdfSignatureValidationDetail { SignatureName = name, IntegrityOk = util.ReadSignatureData(name).VerifySignatureIntegrityAndAuthenticity() });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The flags below stay unset on this path, while details read before the failure
                // remain in the list.
                result.Error = "PDF-ul nu a putut fi deschis (fișier corupt sau criptat).";
                return result;
            }
            // Reached only after every field was read. Level never goes above advanced, because
            // trust lists and revocation are not checked.
            result.Ok = true;
            result.AnySignatureFound = result.Details.Count > 0;
            result.AnyCryptographicallyValid = result.Details.Any(d => d.IntegrityOk);
            result.Level = result.AnyCryptographicallyValid ? "advanced" : "none";
            if (result.AnySignatureFound) result.Warning = "Lista de încredere și revocarea certificatelor nu au fost verificate.";
            return result;
        }

        /// <summary>
        /// Stamps every page with the same block: an optional QR code at customX, and the text
        /// lines to its right or at customX when qrText is blank.
        /// </summary>
        public byte[] AddTextAndQrCodeToPdf(byte[] pdfBytes, List<string> lines, string qrText,
            int fontSize = 8, int customX = 10, int customY = 0, int qrSize = 80)
        {
            using var document = PdfReader.Open(new MemoryStream(pdfBytes), PdfDocumentOpenMode.Modify);
            // Unicode encoding lets characters outside the ANSI range, such as diacritics, render.
            var font = new XFont("Arial", fontSize, XFontStyle.Regular, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
            // Size 0 and margin 0 give a bare matrix with one cell per module and no quiet zone,
            // and scaling to qrSize happens while drawing.
            var qr = string.IsNullOrWhiteSpace(qrText) ? null
                : new QRCodeWriter().encode(qrText, BarcodeFormat.QR_CODE, 0, 0, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
            // Without a QR code, the block's height comes from the text alone.
            int qrWidth = qr == null ? 0 : qrSize;
            foreach (PdfSharpCore.Pdf.PdfPage page in document.Pages)
            {
                using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                // customX/customY place the stamp's lower-left corner, in points from the page's lower-left corner.
                double top = page.Height.Point - customY - Math.Max(qrWidth, lines.Count * font.GetHeight());
                if (qr != null)
                {
                    // A 21-module symbol at qrSize 80 gives about 3.81 points per module, and each
                    // dark cell is drawn as one filled square.
                    double module = (double)qrSize / qr.Width;
                    for (int y = 0; y < qr.Height; y++)
                        for (int x = 0; x < qr.Width; x++)
                            if (qr[x, y]) gfx.DrawRectangle(XBrushes.Black, customX + x * module, top + y * module, module, module);
                }
                // Line i starts i font heights below top and is shifted right by qrSize plus a
                // 4-point gap when a QR code exists. A null entry is drawn as empty.
                for (int i = 0; i < lines.Count; i++)
                    gfx.DrawString(lines[i] ?? "", font, XBrushes.Black, new XPoint(customX + (qr == null ? 0 : qrSize + 4), top + i * font.GetHeight()), XStringFormats.TopLeft);
            }
            using var output = new MemoryStream();
            document.Save(output, false);
            return output.ToArray();
        }

        /// <summary>
        /// Covers the signature placeholders ([[SEMNATURA]] and the like) with white, so that a signed
        /// copy does not show them. Returns the bytes unchanged when there are none.
        /// </summary>
        public static byte[] RemoveSignatureTokens(byte[] pdfBytes)
        {
            // This PdfPig pass only records where the placeholders sit, as 1-based page numbers
            // and word boxes in PDF user space.
            var found = new List<(int Page, UglyToad.PdfPig.Core.PdfRectangle Box)>();
            using (var pig = UglyToad.PdfPig.PdfDocument.Open(pdfBytes))
                foreach (var page in pig.GetPages())
                    foreach (var word in page.GetWords())
                        if (SignatureToken.IsMatch(word.Text)) found.Add((page.Number, word.BoundingBox));
            // With no placeholder, the input array itself is returned.
            if (found.Count == 0) return pdfBytes;
            using var document = PdfReader.Open(new MemoryStream(pdfBytes), PdfDocumentOpenMode.Modify);
            foreach (var group in found.GroupBy(f => f.Page))
            {
                // PdfPig numbers pages from 1, while PdfSharpCore indexes them from 0.
                var page = document.Pages[group.Key - 1];
                using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                foreach (var (_, box) in group)
                    gfx.DrawRectangle(XBrushes.White, box.Left - 1, page.Height.Point - box.Top - 2, box.Width + 2, box.Height + 4);
            }
            using var output = new MemoryStream();
            document.Save(output, false);
            return output.ToArray();
        }

        public Task<string> GetUserSignatureAsync(int userId) => throw NotUsed();
        public Task SaveUserSignatureAsync(int userId, string base64Image) => throw NotUsed();
        public Task DeleteUserSignatureAsync(int userId) => throw NotUsed();
        public byte[] AddImageToPdf(byte[] pdfBytes, byte[] imageBytes, int x, int y, int width, int height, int pageIndex, int renderedWidth, int renderedHeight) => throw NotUsed();
        public Task<(string SessionId, string AuthUrl)> InitAuthorizationAsync(string userId) => throw NotUsed();
        public Task<string> ExchangeCodeForTokenAsync(string code, string sessionId, int unitId) => throw NotUsed();
        public Task<string> SendHashForSigningAsync(string sessionId, List<StsDocumentToSign> documents) => throw NotUsed();
        public Task<List<StsDocumentToSign>> BuildStsDocsForFile(int fileId, string docName, string docId) => throw NotUsed();
        public Task<List<string>> GetSignBytesAsync(string sessionId, string signatureId) => throw NotUsed();
        public Task<byte[]> ApplyStsSignatureToPdf(byte[] originalPdf, string sessionId, float x, float y, float width, float height, int pageIndex, float renderedWidth, float renderedHeight) => throw NotUsed();
        public Task<string> GetStsClientIdForUnitAsync(int unitId) => throw NotUsed();
        public Task<byte[]> AddMultipleImagesToPdfAsync(byte[] pdfBytes, List<byte[]> imageBytes, List<int> xs, List<int> ys, List<int> widths, List<int> heights, List<int> pageIndexes, List<int> renderedWidths, List<int> renderedHeights) => throw NotUsed();
        public byte[] GenerateBarcodeImage(string text, int width = 300, int height = 50) => throw NotUsed();
        public byte[] AddTextAndBarcodeToPdf(byte[] pdfBytes, List<string> lines, string barcodeText, int fontSize = 8, int customX = 10, int customY = 0, int barcodeWidth = 150, int barcodeHeight = 40) => throw NotUsed();
        public byte[] GenerateQrCodeImage(string text, int size = 120)
        {
            // The default quiet zone applies, and the matrix comes out larger than size when the
            // text needs more modules.
            var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, size, size);
            using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>(matrix.Width, matrix.Height);
            // Each dark cell becomes a black L8 pixel (0) and each light cell a white one (255).
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    image[x, y] = new SixLabors.ImageSharp.PixelFormats.L8(matrix[x, y] ? (byte)0 : (byte)255);
            using var output = new MemoryStream();
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, output);
            return output.ToArray();
        }
        public Task<byte[]> AddImageToPdfAtTokenAsync(byte[] pdfBytes, byte[] imageBytes, string token, float? targetWidth, float? targetHeight, bool allMatches) => throw NotUsed();
        public Task<AddImageToPdfAtTokenTryResult> TryAddImageToPdfAtTokenAsync(byte[] pdfBytes, byte[] imageBytes, string token, float? targetWidth, float? targetHeight, bool allMatches) => throw NotUsed();

        private static NotSupportedException NotUsed() => new("Funcția nu este disponibilă în această versiune.");
    }
}
