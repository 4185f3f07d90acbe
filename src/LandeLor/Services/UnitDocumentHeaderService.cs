/*
 * Stores each unit's header, footer and watermark settings as JSON in TblSetups rows, keyed by an
 * entity name plus the unit id written into Description. Prepare turns an uploaded PDF, DOCX or
 * DOC template into a cropped PNG of its header or footer band by rendering the first page and
 * scanning pixels for content. ApplyDocx and ApplyPdf stamp the configured bands into generated
 * documents. They then record a SHA-256 fingerprint under Marker, and they return any input that
 * already carries that marker unchanged, so a second pass does nothing. ApplyGeneratedFileAsync
 * picks the path from the content type and round-trips DOC through DOCX.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Microsoft.EntityFrameworkCore;
using DevExpress.Pdf;
using SkiaSharp;
using DevExpress.Drawing;
using iText.IO.Image;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Kernel.Pdf.Canvas;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using PdfDocument = iText.Kernel.Pdf.PdfDocument;
namespace LandeLor.Services;
public class UnitDocumentHeaderService(IApplicationDbContext db)
{
    readonly IApplicationDbContext din = db;
    /// <summary>
    /// Used both as the DOCX docVar name and as the PDF info key; the presence of this key is what
    /// marks a file as already stamped.
    /// </summary>
    public const string Marker = "DmsUnitDocumentHeader";
    /// <summary>
    /// Takes Value1 of the first matching row; a missing row or a blank value yields null, meaning
    /// the unit has no header.
    /// </summary>
    public async Task<UnitDocumentHeaderDto?> GetAsync(int unitId) => Deserialize(await din.TblSetups.Where(
        p => p.Entity == "UnitDocumentHeader" && p.Description == unitId.ToString()).Select(p => p.Value1).FirstOrDefaultAsync());
    /// <summary>
    /// Footers use their own entity name but the same DTO shape as headers, so Validate and AddBand
    /// serve both.
    /// </summary>
    public async Task<UnitDocumentHeaderDto?> GetFooterAsync(int unitId) => Deserialize(await din.TblSetups.Where(
        p => p.Entity == "UnitDocumentFooter" && p.Description == unitId.ToString()).Select(p => p.Value1).FirstOrDefaultAsync());
    public async Task<UnitDocumentWatermarkDto?> GetWatermarkAsync(int unitId)
    {
        var v = await din.TblSetups.Where(p => p.Entity == "UnitDocumentWatermark" && p.Description == unitId.ToString())
            .Select(p => p.Value1).FirstOrDefaultAsync();
        // Blank values count as not configured; malformed JSON makes JsonSerializer throw.
        return string.IsNullOrWhiteSpace(v) ? null : JsonSerializer.Deserialize<UnitDocumentWatermarkDto>(v);
    }
    /// <summary>Stores a unit's setting (entity UnitDocumentHeader, UnitDocumentFooter or UnitDocumentWatermark), replacing the one it had.</summary>
    public async Task SaveAsync(string entity, int unitId, string? value)
    {
        // Upsert: one row per entity and unit id string. A null value is stored as given, which
        // the getters then read as not configured.
        var row = await din.TblSetups.FirstOrDefaultAsync(p => p.Entity == entity && p.Description == unitId.ToString());
        // The new row is tracked by the context, so the Value1 assignment below applies to either
        // a new or an existing row.
        if (row is null) din.TblSetups.Add(row = new SyviTecDB.Models.ContextGeneral.TblSetup { Entity = entity, Description = unitId.ToString() });
        row.Value1 = value;
        await din.SaveChangesAsync();
    }
    /// <summary>
    /// Blank input gives null rather than an exception; malformed JSON still throws.
    /// </summary>
    public static UnitDocumentHeaderDto? Deserialize(string? json) => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<UnitDocumentHeaderDto>(json);
    public static string? Serialize(UnitDocumentHeaderDto? header)
    {
        if (header is null) return null;
        // Validating first means this path never serializes an image that ApplyDocx or ApplyPdf
        // would later reject; the returned bytes are not needed here.
        Validate(header);
        return JsonSerializer.Serialize(header);
    }
    /// <summary>
    /// The base64 cap of 3,000,000 characters is about 2,250,000 decoded bytes. SKCodec reads only
    /// the image header to get its size. The 20–3000 by 5–1500 pixel bounds reject images that look
    /// like a whole page rather than a band. Returns the decoded bytes so callers can reuse them.
    /// </summary>
    static byte[] Validate(UnitDocumentHeaderDto header)
    {
        if (string.IsNullOrWhiteSpace(header.ImageBase64) || header.ImageBase64.Length > 3_000_000) throw new ArgumentException("Imaginea pentru antet sau subsol este goală sau prea mare.");
        byte[] image;
        try { image = Convert.FromBase64String(header.ImageBase64); } catch (FormatException) { throw new ArgumentException("Imaginea pentru antet sau subsol nu este validă."); }
        using var data = SKData.CreateCopy(image);
        // SKCodec.Create returns null for data it cannot recognise as an image, and that case is
        // rejected together with the size checks.
        using var codec = SKCodec.Create(data);
        if (codec is null || codec.Info.Width > 3000 || codec.Info.Height > 1500 || codec.Info.Width < 20 || codec.Info.Height < 5)
            throw new ArgumentException("Modelul trebuie să conțină doar zona de antet sau subsol, fără corpul documentului.");
        if (string.IsNullOrWhiteSpace(header.FileName) || header.FileName.Length > 255) throw new ArgumentException("Numele modelului nu este valid.");
        return image;
    }
    /// <summary>
    /// 10 MB here is 10,485,760 bytes. Word templates are first exported to PDF, so both kinds go
    /// through the same rendering and cropping path.
    /// </summary>
    public static UnitDocumentHeaderDto Prepare(byte[] bytes, string fileName, bool footer = false)
    {
        if (bytes.Length == 0 || bytes.Length > 10 * 1024 * 1024) throw new ArgumentException("Modelul trebuie să aibă cel mult 10 MB.");
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ext is not (".pdf" or ".docx" or ".doc")) throw new ArgumentException("Încarcă un model PDF, DOCX sau DOC.");
        if (ext != ".pdf")
        {
            using var server = new RichEditDocumentServer();
            using var input = new MemoryStream(bytes);
            server.LoadDocument(input, ext == ".docx" ? DevExpress.XtraRichEdit.DocumentFormat.OpenXml : DevExpress.XtraRichEdit.DocumentFormat.Doc);
            using var output = new MemoryStream();
            server.ExportToPdf(output);
            bytes = output.ToArray();
        }
        using var processor = new PdfDocumentProcessor();
        using var stream = new MemoryStream(bytes);
        processor.LoadDocument(stream);
        // Page numbers below are 1-based, so page 1 must exist.
        if (processor.Document.Pages.Count == 0) throw new ArgumentException("Modelul nu conține pagini.");
        using var renderedFirstPage = processor.CreateDXBitmap(1, 2200);
        using var pngStream = new MemoryStream();
        // Round-trips the rendered page through PNG to obtain an SKBitmap whose pixels
        // FindHeaderBounds can read.
        renderedFirstPage.Save(pngStream, DXImageFormat.Png);
        using var rendered = SKBitmap.Decode(pngStream.ToArray());
        var source = FindHeaderBounds(rendered, footer);
        using var image = new SKBitmap(source.Width, source.Height, false);
        if (!rendered.ExtractSubset(image, source)) throw new ArgumentException("Zona de antet sau subsol nu a putut fi extrasă din model.");
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        var header = new UnitDocumentHeaderDto { FileName = Path.GetFileName(fileName), ImageBase64 = Convert.ToBase64String(encoded.ToArray()) };
        // The cropped band is checked again. If no blank gap separated header from body, the crop
        // can exceed 1500 pixels of height and is rejected with the "header area only" message.
        Validate(header);
        return header;
    }
    /// <summary>
    /// Returns a padded rectangle around the first block of content from the top (header) or bottom
    /// (footer) that is separated from the rest of the page by a tall enough blank run.
    /// </summary>
    static SKRectI FindHeaderBounds(SKBitmap image, bool footer)
    {
        // Inferă culoarea de fundal din marginile paginii, suportând modele cu fundal alb, gri sau de altă culoare.
        var off = Math.Min(8, image.Width / 4);
        // Samples are inset 8 pixels from each corner, or a quarter of the size on tiny images, so
        // that edge artefacts of the render are skipped.
        var vOff = Math.Min(8, image.Height / 4);
        var background = new[]
        {
            image.GetPixel(off, vOff),
            image.GetPixel(image.Width - 1 - off, vOff),
            image.GetPixel(off, image.Height - 1 - vOff),
            image.GetPixel(image.Width - 1 - off, image.Height - 1 - vOff)
        };
        // Sorting the four samples and taking index 2 means one odd corner cannot shift the
        // background: reds 40,255,255,255 still give 255.
        var bgR = background.Select(p => p.Red).OrderBy(v => v).ElementAt(2);
        var bgG = background.Select(p => p.Green).OrderBy(v => v).ElementAt(2);
        var bgB = background.Select(p => p.Blue).OrderBy(v => v).ElementAt(2);
        // Per-row horizontal extent of content. minX starts at Width and maxX at -1, so maxX < 0
        // marks a row with no content.
        var minX = Enumerable.Repeat(image.Width, image.Height).ToArray();
        var maxX = Enumerable.Repeat(-1, image.Height).ToArray();
        int top = image.Height, bottom = -1;
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                var p = image.GetPixel(x, y);
                // A pixel counts as content when it is not nearly transparent and any channel
                // differs from the background by more than 24.
                if (p.Alpha > 20 && (Math.Abs(p.Red - bgR) > 24 || Math.Abs(p.Green - bgG) > 24 || Math.Abs(p.Blue - bgB) > 24))
                {
                    minX[y] = Math.Min(minX[y], x);
            maxX[y] = Math.Max(maxX[y], x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
            }
        // bottom stays -1 and top stays Height only when no content pixel was found.
        if (bottom < top) throw new ArgumentException("Prima pagină a modelului este goală.");
        // gap holds the first empty row of the current blank run, or -1 inside content. minGap is
        // at least 48 rows, and 275 for a 2200-pixel page.
        var gap = -1;
        var minGap = Math.Max(48, image.Height / 8);
        var lineStart = footer ? bottom : top;
        var lineEnd = footer ? top : bottom;
        var step = footer ? -1 : 1;
        // Walks from the first content row toward the other end: downward for headers, upward for
        // footers.
        for (int y = lineStart; footer ? y >= lineEnd : y <= lineEnd; y += step)
        {
            if (maxX[y] < 0)
            {
                if (gap < 0) gap = y;
                continue;
            }
            // Cuts at the first blank run of at least minGap rows. Header example: content in rows
            // 100–300, blank rows 301–700, body at 701. Then 701−301 = 400 ≥ 275, so bottom
            // becomes 300. Without such a run the whole content span is kept.
            if (gap >= 0 && Math.Abs(y - gap) >= minGap) { if (footer) top = gap + 1; else bottom = gap - 1; break; }
            gap = -1;
        }
        while (bottom > top && maxX[bottom] < 0) bottom--;
        while (top < bottom && maxX[top] < 0) top++;
        // Empty rows add Width to the minimum and -1 to the maximum, so they never widen the
        // result.
        var left = minX.Skip(top).Take(bottom - top + 1).Min();
        var right = maxX.Skip(top).Take(bottom - top + 1).Max();
        // Pads 6 pixels on each side within the image. Right and bottom are exclusive, hence +7: a
        // last content column of 999 gives 1006.
        return new SKRectI(Math.Max(0, left - 6), Math.Max(0, top - 6), Math.Min(image.Width, right + 7), Math.Min(image.Height, bottom + 7));
    }
    /// <summary>
    /// Loads all three unit settings, and any of them may be null.
    /// </summary>
    public async Task<byte[]> ApplyDocxAsync(byte[] bytes, int unitId) => ApplyDocx(bytes, await GetAsync(unitId), await GetFooterAsync(unitId), await GetWatermarkAsync(unitId));
    public static string? DocxMarker(byte[] bytes)
    {
        // DOCX files are ZIP archives starting with "PK". Anything else, a missing settings part
        // or a missing docVar gives null; otherwise the stored fingerprint is returned.
        if (bytes.Length < 2 || bytes[0] != 'P' || bytes[1] != 'K') return null;
        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var settings = archive.GetEntry("word/settings.xml");
        if (settings is null) return null;
        using var stream = settings.Open();
        return XDocument.Load(stream).Descendants(Word + "docVar")
            .FirstOrDefault(v => (string?)v.Attribute(Word + "name") == Marker)?.Attribute(Word + "val")?.Value;
    }
    public static byte[] ApplyDocx(byte[] bytes, UnitDocumentHeaderDto? header, UnitDocumentHeaderDto? footer = null, UnitDocumentWatermarkDto? watermark = null)
    {
        // Nothing configured, or the marker is already present, returns the input array itself.
        if (header is null && footer is null && watermark is null) return bytes;
        if (DocxMarker(bytes) is not null) return bytes;
        // Images are rendered or validated before the document is loaded, so invalid settings
        // throw without any other work.
        var watermarkImage = watermark is null ? null : UnitDocumentWatermark.Render(watermark);
        var imageBytes = header is null ? null : Validate(header);
        var footerBytes = footer is null ? null : Validate(footer);
        using var server = new RichEditDocumentServer();
        server.LoadDocument(new MemoryStream(bytes), DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
        // Points are the unit for all the sizes used here and in AddBand (130, 18, 34).
        server.Document.Unit = DevExpress.Office.DocumentUnit.Point;
        var document = server.Document;
        // Later sections get their own copies of the original headers and footers before any
        // section is changed, so first-page copies keep each section's original content.
        var firstPageOnly = header?.FirstPageOnly == true || footer?.FirstPageOnly == true || watermark?.FirstPageOnly == true;
        if (firstPageOnly)
            for (int j = 1; j < document.Sections.Count; j++)
                foreach (var type in new[] { HeaderFooterType.Primary, HeaderFooterType.First, HeaderFooterType.Even })
                { document.Sections[j].UnlinkHeaderFromPrevious(type); document.Sections[j].UnlinkFooterFromPrevious(type); }
        for (int i = 0; i < document.Sections.Count; i++)
        {
            var section = document.Sections[i];
            // Before enabling DifferentFirstPage, the primary header and footer are copied as RTF
            // into the First variants. Other pages keep showing the primary content, while the
            // first page gets a separate header and footer to edit.
            if (firstPageOnly && !section.DifferentFirstPage)
            {
                SubDocument primaryHeader = section.BeginUpdateHeader(HeaderFooterType.Primary);
                string primaryHeaderRtf;
                try { primaryHeaderRtf = primaryHeader.GetRtfText(primaryHeader.Range); }
                finally { section.EndUpdateHeader(primaryHeader); }
                SubDocument primaryFooter = section.BeginUpdateFooter(HeaderFooterType.Primary);
                string primaryFooterRtf;
                try { primaryFooterRtf = primaryFooter.GetRtfText(primaryFooter.Range); }
                finally { section.EndUpdateFooter(primaryFooter); }
                section.DifferentFirstPage = true;
                SubDocument firstHeader = section.BeginUpdateHeader(HeaderFooterType.First);
                // The First variant is cleared before inserting, so old first-page content is not
                // mixed with the copy.
                try { firstHeader.Delete(firstHeader.Range); firstHeader.InsertRtfText(firstHeader.Range.Start, primaryHeaderRtf); }
                finally { section.EndUpdateHeader(firstHeader); }
                SubDocument firstFooter = section.BeginUpdateFooter(HeaderFooterType.First);
                try { firstFooter.Delete(firstFooter.Range); firstFooter.InsertRtfText(firstFooter.Range.Start, primaryFooterRtf); }
                finally { section.EndUpdateFooter(firstFooter); }
            }
            // Text width between the side margins; AddBand reads it to size the band.
            var width = section.Page.Width - section.Margins.Left - section.Margins.Right;
            if (header is not null) AddBand(header, imageBytes!, false, ref i, ref width, section);
            if (footer is not null) AddBand(footer, footerBytes!, true, ref i, ref width, section);
        }
        // Sections are walked from last to first. Each section unlinks from its predecessor before
        // it is edited, so it copies content that does not yet have a watermark and ends up with
        // exactly one picture.
        if (watermark is not null)
            for (int i = document.Sections.Count - 1; i >= 0; i--)
            {
                var section = document.Sections[i];
                foreach (var type in new[] { HeaderFooterType.Primary, HeaderFooterType.First, HeaderFooterType.Even })
                {
                    // The unlink runs even for header kinds that the next check skips.
                    if (i >0) section.UnlinkHeaderFromPrevious(type);
                    // With FirstPageOnly, only section 0's First header receives the picture; the
                    // loop above has already enabled DifferentFirstPage.
                    if (watermark.FirstPageOnly && !(i == 0 && type == HeaderFooterType.First)) continue;
                    var watermarkHeader = section.BeginUpdateHeader(type);
                    try
                    {
                        using var stream = new MemoryStream(watermarkImage!);
                        var shape = watermarkHeader.Shapes.InsertPicture(watermarkHeader.Range.Start, DocumentImageSource.FromStream(stream));
                        // Square side is the smaller of 82% of page width and 72% of page height.
                        // On A4 (595×842 pt) that is min(487.9, 606.2) = 487.9 pt.
                        var size = Math.Min(section.Page.Width * 0.82f, section.Page.Height * 0.72f);
                        shape.Size = new System.Drawing.SizeF(size, size);
                        // Anchored to the page, centred and behind the text, so the header picture
                        // sits in the middle of every page that uses this header.
                        shape.TextWrapping = TextWrappingType.BehindText;
                        shape.RelativeHorizontalPosition = ShapeRelativeHorizontalPosition.Page;
                        shape.RelativeVerticalPosition = ShapeRelativeVerticalPosition.Page;
                        shape.HorizontalAlignment = ShapeHorizontalAlignment.Center;
                        shape.VerticalAlignment = ShapeVerticalAlignment.Center;
                    }
                    finally { section.EndUpdateHeader(watermarkHeader); }
                }
            }
        using var output = new MemoryStream();
        server.SaveDocument(output, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
        // The saved bytes are copied into an expandable stream, because Update mode needs a
        // readable, writable and seekable stream. leaveOpen keeps it usable after the archive
        // writes its changes on dispose.
        var result = new MemoryStream();
        result.Write(output.ToArray());
        result.Position = 0;
        using (var archive = new ZipArchive(result, ZipArchiveMode.Update, true))
        {
            var entry = archive.GetEntry("word/settings.xml")!;
            XDocument xml; using (var settings = entry.Open()) xml = XDocument.Load(settings);
            var vars = xml.Root!.Element(Word + "docVars");
            if (vars is null) { vars = new XElement(Word + "docVars"); xml.Root.Add(vars); }
            vars.Add(new XElement(Word + "docVar", new XAttribute(Word + "name", Marker), new XAttribute(Word + "val", BandFingerprint(header, footer, watermark))));
            // Deleting and re-creating the entry means it holds only the new XML.
            entry.Delete(); using var save = archive.CreateEntry("word/settings.xml").Open(); xml.Save(save);
        }
        return result.ToArray();
    }
    /// <summary>
    /// WordprocessingML main namespace, used for the docVars element and its name and val
    /// attributes.
    /// </summary>
    static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Concatenates the parts that are present. A first-page-only header plus an all-pages footer
    /// gives "&lt;hash&gt;-first|footer:&lt;hash&gt;-all". The watermark part hashes its serialized
    /// settings instead of an image.
    /// </summary>
    static string BandFingerprint(UnitDocumentHeaderDto? header, UnitDocumentHeaderDto? footer, UnitDocumentWatermarkDto? watermark = null) => (header is null ? "" : Fingerprint(header)) + (footer is null ? "" : "|footer:" + Fingerprint(footer)) + (watermark is null ? "" : "|watermark:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(UnitDocumentWatermark.Serialize(watermark)))));
    /// <summary>
    /// 64 uppercase hex characters of SHA-256 over the decoded image, plus a suffix so that
    /// changing FirstPageOnly changes the fingerprint.
    /// </summary>
    static string Fingerprint(UnitDocumentHeaderDto header) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(header.ImageBase64))) + (header.FirstPageOnly ? "-first" : "-all");
    /// <summary>
    /// Writes the given value under Marker in the info dictionary. A non-empty value makes ApplyPdf
    /// return that file unchanged.
    /// </summary>
    public static byte[] MarkPdf(byte[] bytes, string marker)
    {
        using var output = new MemoryStream();
        using (var pdf = new PdfDocument(new PdfReader(new MemoryStream(bytes)), new PdfWriter(output)))
            pdf.GetDocumentInfo().SetMoreInfo(Marker, marker);
        return output.ToArray();
    }
    public async Task<byte[]> ApplyGeneratedFileAsync(byte[] bytes, string contentType, int unitId)
    {
        var header = await GetAsync(unitId); var footer = await GetFooterAsync(unitId); var watermark = await GetWatermarkAsync(unitId);
        if (header is null && footer is null && watermark is null) return bytes;
        // "msword" must be tested before "word", since "application/msword" also contains "word".
        // DOC is converted to DOCX, stamped, then converted back. Types matching neither Word nor
        // PDF are returned untouched.
        if (contentType.Contains("msword", StringComparison.OrdinalIgnoreCase))
            return ConvertWord(ApplyDocx(ConvertWord(bytes, DevExpress.XtraRichEdit.DocumentFormat.Doc, DevExpress.XtraRichEdit.DocumentFormat.OpenXml), header, footer, watermark), DevExpress.XtraRichEdit.DocumentFormat.OpenXml, DevExpress.XtraRichEdit.DocumentFormat.Doc);
        if (contentType.Contains("word", StringComparison.OrdinalIgnoreCase)) return ApplyDocx(bytes, header, footer, watermark);
        if (!contentType.Contains("pdf", StringComparison.OrdinalIgnoreCase)) return bytes;
        return ApplyPdf(bytes, header, footer, watermark);
    }
    static byte[] ConvertWord(byte[] bytes, DevExpress.XtraRichEdit.DocumentFormat from, DevExpress.XtraRichEdit.DocumentFormat to)
    {
        using var server = new RichEditDocumentServer();
        server.LoadDocument(new MemoryStream(bytes), from);
        using var output = new MemoryStream();
        server.SaveDocument(output, to);
        return output.ToArray();
    }
    /// <summary>
    /// Each source page is copied as a form XObject into a new document and scaled uniformly, so
    /// its content shrinks to free bands at the top and bottom for the images.
    /// </summary>
    public static byte[] ApplyPdf(byte[] bytes, UnitDocumentHeaderDto? header, UnitDocumentHeaderDto? footer = null, UnitDocumentWatermarkDto? watermark = null)
    {
        if (header is null && footer is null && watermark is null) return bytes;
        var watermarkImage = watermark is null ? null : ImageDataFactory.Create(UnitDocumentWatermark.Render(watermark));
        var imageData = header is null ? null : ImageDataFactory.Create(Validate(header));
        var footerData = footer is null ? null : ImageDataFactory.Create(Validate(footer));
        using var source = new PdfDocument(new PdfReader(new MemoryStream(bytes)));
        if (!string.IsNullOrEmpty(source.GetDocumentInfo().GetMoreInfo(Marker))) return bytes;
        using var output = new MemoryStream();
        using (var result = new PdfDocument(new PdfWriter(output)))
        {
            for (int i = 1; i <= source.GetNumberOfPages(); i++)
            {
                var page = source.GetPage(i);
                var size = page.GetPageSizeWithRotation();
                var outputPage = result.AddNewPage(new iText.Kernel.Geom.PageSize(size.GetWidth(), size.GetHeight()));
                var canvas = new PdfCanvas(outputPage);
                var hasHeader = imageData is not null && (header!.FirstPageOnly == false || i == 1);
                var hasFooter = footerData is not null && (footer!.FirstPageOnly == false || i == 1);
                // Band height fits the page width minus 36 pt on each side, capped at 130 pt. A
                // 612 pt page with a 2000×400 image gives 540×400/2000 = 108 pt.
                float headerH = hasHeader ? Math.Min(130, (size.GetWidth() - 72) * imageData!.GetHeight() / imageData.GetWidth()) : 0;
                float footerH = hasFooter ? Math.Min(130, (size.GetWidth() - 72) * footerData!.GetHeight() / footerData.GetWidth()) : 0;
                // Each band reserves 36 pt beyond its height: 18 pt from the page edge plus 18 pt
                // before the content. Two 108 pt bands on a 792 pt page give scale (792−288)/792 ≈
                // 0.636.
                float top = hasHeader ? headerH + 36 : 0, bottom = hasFooter ? footerH + 36 : 0;
                var scale = (size.GetHeight() - top - bottom) / size.GetHeight();
                // Zero or below means the bands take the whole page height.
                if (scale <= 0) throw new ArgumentException("Pagina este prea mică pentru antetul și subsolul configurate.");
                // Centres the shrunk page horizontally and lifts it above the footer band.
                // Subtracting the page box origin times scale handles boxes that do not start at
                // 0,0.
                canvas.AddXObjectWithTransformationMatrix(page.CopyAsFormXObject(result), scale, 0, 0, scale, size.GetWidth() * (1 - scale) / 2 - page.GetPageSize().GetX() * scale, bottom - page.GetPageSize().GetY() * scale);
                if (watermarkImage is not null && (watermark!.FirstPageOnly == false || i == 1))
                {
                    var waterScale = Math.Min(size.GetWidth() * 0.82f, size.GetHeight() * 0.72f);
                    // Same square sizing as the DOCX path, centred on the page. It is drawn after
                    // the page content, so it paints over it.
                    canvas.AddImageWithTransformationMatrix(watermarkImage, waterScale, 0, 0, waterScale, (size.GetWidth() - waterScale) / 2, (size.GetHeight() - waterScale) / 2, false);
                }
                if (hasHeader)
                {
                    float w = headerH * imageData!.GetWidth() / imageData.GetHeight();
                    canvas.AddImageWithTransformationMatrix(imageData, w, 0, 0, headerH, (size.GetWidth() - w) / 2, size.GetHeight() - headerH - 18, false);
                }
                if (hasFooter)
                {
                    float w = footerH * footerData!.GetWidth() / footerData.GetHeight();
                    canvas.AddImageWithTransformationMatrix(footerData, w, 0, 0, footerH, (size.GetWidth() - w) / 2, 18, false);
                }
            }
            // The fingerprint is written into the new document, so a later call finds the marker
            // and skips the file.
            result.GetDocumentInfo().SetMoreInfo(Marker, BandFingerprint(header, footer, watermark));
        }
        return output.ToArray();
    }
    /// <summary>
    /// Height keeps the image's aspect ratio within the text width, capped at 130 pt. On A4 with 72
    /// pt side margins (451 pt wide), a 2000×400 image becomes 451×90.2 pt.
    /// </summary>
    static void AddBand(UnitDocumentHeaderDto band, byte[] imageBytes, bool isFooter, ref int sectionIndex, ref float width, Section section)
    {
        using var image = SKBitmap.Decode(imageBytes);
        var height = Math.Min(130f, width * image.Height / image.Width);
        var widthPoints = height * image.Width / image.Height;
        if (isFooter)
        {
            section.Margins.FooterOffset = 18;
            // The body margin is at least height + 34: 18 pt offset, the band, then a 16 pt gap.
            // Larger existing margins are kept.
            section.Margins.Bottom = Math.Max(section.Margins.Bottom, height + 34);
        }
        else
        {
            section.Margins.HeaderOffset = 18;
            section.Margins.Top = Math.Max(section.Margins.Top, height + 34);
        }
        foreach (var type in new[] { HeaderFooterType.Primary, HeaderFooterType.First, HeaderFooterType.Even })
        {
            // Later sections are unlinked before editing, so changing this section's header or
            // footer does not alter the previous one.
            if (sectionIndex > 0) { if (isFooter) section.UnlinkFooterFromPrevious(type); else section.UnlinkHeaderFromPrevious(type); }
            var subDocument = isFooter ? section.BeginUpdateFooter(type) : section.BeginUpdateHeader(type);
            try
            {
                // The existing content of every kind is cleared, so the band replaces it. With
                // FirstPageOnly, only section 0's First variant gets the image and the rest stay
                // empty.
                subDocument.Delete(subDocument.Range);
                if (!band.FirstPageOnly || sectionIndex == 0 && type == HeaderFooterType.First)
                {
                    using var stream = new MemoryStream(imageBytes);
                    DocumentImage documentImage = subDocument.Images.Append(DocumentImageSource.FromStream(stream));
                    documentImage.Size = new System.Drawing.SizeF(widthPoints, height);
                }
            }
            finally { if (isFooter) section.EndUpdateFooter(subDocument); else section.EndUpdateHeader(subDocument); }
        }
    }
}
