/*
 * Manages folder entries and their stored files. Folders are found or created by name; uploads go
 * to blob storage and are recorded as DmsFile rows plus a new current entry and a version row;
 * deletes either mark a subtree as trashed or remove its rows outright. Subtrees are gathered by
 * WithDescendantsAsync, file names are made unique per folder by UniqueName, and timestamps come
 * from OraRomaniei. The conversion methods turn DOCX, XLSX, text and HTML into PDF or DOCX bytes,
 * and the XLSX and text paths both end in TextToPdf, which lays monospaced lines out on pages.
 */
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;
using DocumentFormat.OpenXml.Packaging;
using IxroNex.Models.DocumentManageement;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using PdfSharpCore.Drawing;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using W = DocumentFormat.OpenXml.Wordprocessing;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace LandeLor.Services
{
    /// <summary>
    /// The document tree of a unit: DmsFilesFolder entries (one per version of a file, chained by
    /// DmsFileVersion) whose bytes live in blob storage (IAzureBlobService), and the document
    /// conversions (DOCX through the DevExpress stand-in, XLSX/TXT/HTML with OpenXml and PdfSharpCore).
    /// </summary>
    public class DocumentManagementServices : IDocumentManagementServices
    {
        private readonly IApplicationDbContext _dmsDB;
        private readonly IAzureBlobService _azureBlobService;

        public DocumentManagementServices(IApplicationDbContext dmsDB, IAzureBlobService azureBlobService)
        {
            _dmsDB = dmsDB;
            _azureBlobService = azureBlobService;
        }

        public async Task<DmsFilesFolder> GetOrCreateFolderAsync(int unitId, int userId, string name, int? parentId = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Numele folderului este obligatoriu.", nameof(name));
            // A parent id of 0 is the top level, as null is.
            parentId = parentId == 0 ? null : parentId;
            // Only a live, current folder with the exact name under the same parent is reused; at
            // the top level a stored ParentId of null or 0 both count. Example: parentId 0 is
            // treated as null, so a folder saved with ParentId 0 is found, while a newly created
            // one is stored with null.
            var existing = await _dmsDB.DmsFilesFolders
                .FirstOrDefaultAsync(f => f.UnitId == unitId && f.IsFolder == true && f.IsCurrentVersion == true && f.DeletedDate == null
                    && (parentId == null ? f.ParentId == null || f.ParentId == 0 : f.ParentId == parentId)
                    && f.Name == name);
            if (existing != null)
                return existing;

            var now = OraRomaniei();
            var folder = new DmsFilesFolder
            {
                ParentId = parentId, Name = name, UnitId = unitId, UserId = userId, AddByUserId = userId,
                IsFolder = true, IsPublic = false, IsCurrentVersion = true, EntryDate = now, LastWriteTime = now
            };
            _dmsDB.DmsFilesFolders.Add(folder);
            // Saved at once so the caller gets the generated Id, which UploadFilesToAzure uses as
            // the parent for Templates.
            await _dmsDB.Instance.SaveChangesAsync();
            return folder;
        }

        /// <summary>
        /// Stores the files' bytes and files the last one in the folder. With fileFolderId it becomes
        /// the new current version of that entry (name, owner, category, permissions and tags carry
        /// over). Folder 0 is the unit's System/Templates folder, where the file becomes the
        /// category's template.
        /// </summary>
        public async Task<(int? fileId, int? fileFolderId)> UploadFilesToAzure(int folderId, int userId, List<FormFileLikeDTO> files,
            int? categoryId = null, int? fileFolderId = null, bool isTemplateFile = false, bool isTestFile = false)
        {
            if (files == null || files.Count == 0)
                throw new ArgumentException("Nu există fișiere pentru upload.");

            DmsFilesFolder? targetFolder;
            // For folder 0 the unit comes from the category; a null or unknown categoryId yields
            // no row and so the ArgumentException. System and Templates are reused once they
            // exist.
            if (folderId == 0)
            {
                int unit = await _dmsDB.DmsCategories.Where(c => c.Id == categoryId).Select(c => c.UnitId).FirstOrDefaultAsync()
                    ?? throw new ArgumentException("Categoria șablonului nu există.");
                var system = await GetOrCreateFolderAsync(unit, userId, "System");
                targetFolder = await GetOrCreateFolderAsync(unit, userId, "Templates", system.Id);
            }
            else
            {
                targetFolder = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(f => f.Id == folderId && f.IsFolder == true
                    && f.DeletedDate == null && f.IsCurrentVersion == true);
                // A missing, deleted, non-current or non-folder target gives (null, null) instead
                // of an exception.
                if (targetFolder == null)
                    return (null, null);
            }
            int unitId = targetFolder.UnitId ?? 0;

            DmsFilesFolder? previous = null;
            int versionId = 0;
            if (fileFolderId.HasValue)
            {
                // The replaced entry must be in the target folder's unit. Its chain id comes from
                // its newest version row (highest Id); with no rows versionId stays 0. It is
                // marked not current and saved before any file is uploaded.
                previous = await _dmsDB.DmsFilesFolders.Include(f => f.Tags)
                    .FirstOrDefaultAsync(f => f.Id == fileFolderId.Value && f.UnitId == unitId)
                    ?? throw new KeyNotFoundException("Documentul nu a fost găsit.");
                versionId = await _dmsDB.DmsFileVersions.Where(v => v.FileFolderId == previous.Id)
                    .OrderByDescending(v => v.Id).Select(v => v.VersionId).FirstOrDefaultAsync() ?? 0;
                previous.IsCurrentVersion = false;
                await _dmsDB.Instance.SaveChangesAsync();
            }

            DmsFile? stored = null;
            // Every file is uploaded and gets a DmsFile row, but stored ends as the last one: with
            // three files, three blobs and rows exist, and the entry and version point at the
            // third.
            foreach (var file in files)
            {
                var bytes = file.FileBytes;
                // Bytes come from FileBytes, else from copying Content; when both are absent an
                // empty array is uploaded and Size falls back to file.Length.
                if (bytes == null && file.Content != null)
                {
                    using var ms = new MemoryStream();
                    await file.Content.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }
                // The name is made unique against the folder's current entries; the blob name is
                // built from the unit id and folder name with a timestamp.
                var fileName = UniqueName(Path.GetFileName(file.FileName ?? file.Name ?? "fisier"), targetFolder.Id);
                var blobName = _azureBlobService.GenerateFileName(new[] { unitId.ToString(), targetFolder.Name ?? "" }, fileName, includeTimestamp: true);
                var url = await _azureBlobService.UploadFileToBlob(blobName, bytes ?? Array.Empty<byte>(), unitId, file.ContentType);
                if (string.IsNullOrEmpty(url))
                    throw new InvalidOperationException($"Fișierul '{fileName}' nu a putut fi salvat.");
                stored = new DmsFile
                {
                    Name = fileName, Url = url, UnitId = unitId, UserId = userId, Date = OraRomaniei(), EntryDate = OraRomaniei(),
                    Type = file.ContentType, Size = bytes?.Length ?? (int)file.Length, DownloadsCount = 0,
                    CategoryId = categoryId ?? previous?.CategoryId
                };
                _dmsDB.DmsFiles.Add(stored);
            }
            // Saving here assigns stored.Id, which the entry and version rows need.
            await _dmsDB.Instance.SaveChangesAsync();

            var now = OraRomaniei();
            // On a replacement the owner, name and first entry date carry over from the previous
            // entry, while AddByUserId records the uploader.
            var entry = new DmsFilesFolder
            {
                UnitId = unitId, UserId = previous?.UserId ?? userId, EmployeeIdCreate = previous?.UserId ?? userId, AddByUserId = userId, FileId = stored!.Id,
                ParentId = targetFolder.Id, Name = previous?.Name ?? stored.Name, IsFolder = false, IsPublic = false,
                CategoryId = categoryId ?? previous?.CategoryId, IsCurrentVersion = true,
                EntryDate = previous?.EntryDate ?? now, LastWriteTime = now
            };
            // previous was loaded with its Tags, so the same tag rows are linked to the new entry.
            foreach (var tag in previous?.Tags ?? new List<DmsFileTag>())
                entry.Tags.Add(tag);
            _dmsDB.DmsFilesFolders.Add(entry);
            // Saving here assigns entry.Id for the version row and the copied permissions.
            // Example: replacing an entry whose newest version row has VersionId 42 gives the new
            // row VersionId 42; a first upload whose file gets id 57 gives VersionId 57.
            await _dmsDB.Instance.SaveChangesAsync();

            // A new file starts its own version chain, named by its first stored file.
            _dmsDB.DmsFileVersions.Add(new DmsFileVersion
            {
                FileFolderId = entry.Id, FileId = stored.Id,
                VersionId = versionId == 0 ? stored.Id : versionId, PreviousVersionId = previous?.Id
            });
            if (previous != null)
            {
                // Permissions are read untracked and their Id reset to 0, so Add inserts copies
                // for the new entry instead of changing the originals.
                var permissions = await _dmsDB.DmsFilesPermissions.AsNoTracking().Where(p => p.FileFolderId == previous.Id).ToListAsync();
                foreach (var p in permissions)
                {
                    p.Id = 0;
                    p.FileFolderId = entry.Id;
                    _dmsDB.DmsFilesPermissions.Add(p);
                }
            }
            // The category's template link is set only for uploads to folder 0 that name a
            // category.
            if (folderId == 0 && categoryId.HasValue)
            {
                var category = await _dmsDB.DmsCategories.FirstOrDefaultAsync(c => c.Id == categoryId.Value);
                if (category != null) category.TemplateFileId = stored.Id;
            }
            // One save writes the version row, the permission copies and the template link.
            await _dmsDB.Instance.SaveChangesAsync();
            return (stored.Id, entry.Id);
        }

        public Task<byte[]?> GetFileBytes(string url) => _azureBlobService.ReadBlobInByteArray(url);

        /// <summary>Moves the entry, and everything under a folder, to the trash (DeletedDate).</summary>
        public async Task<bool> DeleteFilesOrFolders(int fileFolderId)
        {
            // With onlyLive an already trashed entry gives no ids and so false; trashed branches
            // under a live folder are not walked again.
            var ids = await WithDescendantsAsync(fileFolderId, onlyLive: true);
            if (ids.Count == 0) return false;
            var now = OraRomaniei();
            // ExecuteUpdateAsync sends one UPDATE straight to the database, so no SaveChanges is
            // needed and tracked copies of these entries are not refreshed.
            await _dmsDB.DmsFilesFolders.Where(f => ids.Contains(f.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.DeletedDate, now).SetProperty(f => f.IsInTrash, true));
            return true;
        }

        public async Task<byte[]> GetFilePreviewContent(int fileId, int userId, int unitId)
        {
            // Null when the file is deleted, belongs to another unit or has no URL.
            var url = await _dmsDB.DmsFiles.AsNoTracking().Where(f => f.Id == fileId && f.UnitId == unitId && f.DeletedDate == null)
                .Select(f => f.Url).FirstOrDefaultAsync();
            return string.IsNullOrEmpty(url) ? null : await _azureBlobService.ReadBlobInByteArray(url);
        }

        public async Task<byte[]> GetFilePreviewContentByFileFolderId(int fileFolderId, int userId, int unitId)
        {
            // Folder entries have no FileId, so they give null here.
            var fileId = await _dmsDB.DmsFilesFolders.AsNoTracking()
                .Where(f => f.Id == fileFolderId && f.UnitId == unitId && f.DeletedDate == null)
                .Select(f => f.FileId).FirstOrDefaultAsync();
            return fileId.HasValue ? await GetFilePreviewContent(fileId.Value, userId, unitId) : null;
        }

        /// <summary>A read-only link to the stored file; null when it is missing.</summary>
        public async Task<string> GetFileDownloadUrl(int fileId)
        {
            var url = await _dmsDB.DmsFiles.AsNoTracking().Where(f => f.Id == fileId && f.DeletedDate == null)
                .Select(f => f.Url).FirstOrDefaultAsync();
            return string.IsNullOrEmpty(url) ? null : _azureBlobService.GetBlobSasUri(url);
        }

        public async Task ChangeDocumentCategoryAsync(int fileFolderId, int newCategoryId, int unitId, int userId,
            bool logCategoryChanged = false, bool bypassAIRuleForThisSave = false)
        {
            // The entry and the category must both be in the unit; this is checked before the
            // no-change case, and moving to the current category returns without logging or
            // saving.
            var entry = await _dmsDB.DmsFilesFolders.Include(f => f.File).Include(f => f.Category)
                .FirstOrDefaultAsync(f => f.Id == fileFolderId && f.UnitId == unitId && f.DeletedDate == null)
                ?? throw new KeyNotFoundException("Documentul nu a fost găsit.");
            var category = await _dmsDB.DmsCategories.FirstOrDefaultAsync(c => c.Id == newCategoryId && c.UnitId == unitId)
                ?? throw new KeyNotFoundException("Categoria nu a fost găsită.");
            if (entry.CategoryId == newCategoryId) return;
            if (logCategoryChanged)
                _dmsDB.DmsActivityLogs.Add(new DmsActivityLog
                {
                    UserId = userId, UnitId = unitId, DocumentId = fileFolderId, ActionType = "CategoryChanged",
                    Action = "Schimbare categorie", ActionTime = OraRomaniei(), CreatedDate = OraRomaniei(), CreatedByUserId = userId, IsDeleted = false,
                    Description = $"Categoria documentului '{entry.Name}' a fost schimbată din '{entry.Category?.Name}' în '{category.Name}'."
                });
            entry.CategoryId = newCategoryId;
            // The stored DmsFile row is moved too, so the entry and its file name the same
            // category.
            if (entry.File != null) entry.File.CategoryId = newCategoryId;
            entry.LastWriteTime = OraRomaniei();
            await _dmsDB.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Removes the entry and everything under it from the database for good (their versions,
        /// metadata values and rights too); only its owner or a super admin may.
        /// </summary>
        public async Task HardDeleteFileFolderAsync(int fileFolderId, int unitId, int userId, bool isSuperAdmin)
        {
            // Fetched untracked only for the owner check; a trashed entry can still be
            // hard-deleted, since DeletedDate is not tested.
            var entry = await _dmsDB.DmsFilesFolders.AsNoTracking().FirstOrDefaultAsync(f => f.Id == fileFolderId && f.UnitId == unitId)
                ?? throw new KeyNotFoundException("Documentul nu a fost găsit.");
            if (!isSuperAdmin && entry.UserId != userId)
                throw new UnauthorizedAccessException("Nu aveți dreptul să ștergeți definitiv acest document.");
            // onlyLive false takes in trashed descendants too. File ids are captured before the
            // entries go, and each ExecuteDeleteAsync runs at once, in this order. Only database
            // rows are removed; the blob service is not called here.
            var ids = await WithDescendantsAsync(fileFolderId, onlyLive: false);
            var fileIds = await _dmsDB.DmsFilesFolders.Where(f => ids.Contains(f.Id) && f.FileId != null).Select(f => f.FileId!.Value).ToListAsync();
            await _dmsDB.DmsFileVersions.Where(v => v.FileFolderId != null && ids.Contains(v.FileFolderId.Value)).ExecuteDeleteAsync();
            // Versions and field values go before the entries they reference.
            await _dmsDB.DmsExtraFieldValues.Where(v => v.FileFolderId != null && ids.Contains(v.FileFolderId.Value)).ExecuteDeleteAsync();
            // Rights, tags and linked persons go with the entries (required links cascade).
            await _dmsDB.DmsFilesFolders.Where(f => ids.Contains(f.Id)).ExecuteDeleteAsync();
            // A stored file still named by another entry (an earlier version) stays.
            await _dmsDB.DmsFiles.Where(f => fileIds.Contains(f.Id) && !_dmsDB.DmsFilesFolders.Any(ff => ff.FileId == f.Id)).ExecuteDeleteAsync();
        }

        public byte[] ConvertDocxToPdfWithDevExpress(byte[] docx)
        {
            using var server = new RichEditDocumentServer();
            // Loads the bytes as an OpenXml document and exports the whole document as PDF.
            server.LoadDocument(new MemoryStream(docx), DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
            using var output = new MemoryStream();
            server.ExportToPdf(output);
            return output.ToArray();
        }

        /// <summary>Each sheet's rows, cells separated by tabs, laid out as landscape text pages.</summary>
        public byte[] ConvertXlsxToPdfWithDevExpress(byte[] xlsx)
        {
            var text = new System.Text.StringBuilder();
            using (var document = SpreadsheetDocument.Open(new MemoryStream(xlsx), false))
            {
                var workbook = document.WorkbookPart!;
                // Shared strings in index order; a workbook without a shared string part gives an
                // empty list.
                var shared = workbook.SharedStringTablePart?.SharedStringTable.Elements<S.SharedStringItem>().Select(s => s.InnerText).ToList() ?? new();
                foreach (var sheet in workbook.Workbook.Descendants<S.Sheet>())
                {
                    text.AppendLine(sheet.Name);
                    var part = (WorksheetPart)workbook.GetPartById(sheet.Id!);
                    // A shared-string cell holds an index: CellValue 3 prints shared[3], and an
                    // index past the list prints the raw 3. Inline strings print their text, other
                    // cells their stored value text. Only cells present in the row's XML are
                    // joined, so a row holding just A1 and C1 gives two tab-separated values.
                    foreach (var row in part.Worksheet.Descendants<S.Row>())
                        text.AppendLine(string.Join("\t", row.Elements<S.Cell>().Select(c =>
                            c.DataType?.Value == S.CellValues.SharedString && int.TryParse(c.CellValue?.Text, out var i) && i < shared.Count ? shared[i]
                            : c.DataType?.Value == S.CellValues.InlineString ? c.InnerText : c.CellValue?.Text ?? "")));
                    // A blank line separates one sheet from the next.
                    text.AppendLine();
                }
            }
            return TextToPdf(text.ToString());
        }

        public byte[] ConvertTxtToPdfLandscape(byte[] txt)
        {
            // Read as UTF-8 unless a byte order mark names another encoding.
            using var reader = new StreamReader(new MemoryStream(txt), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return TextToPdf(reader.ReadToEnd());
        }

        /// <summary>
        /// A DOCX of the HTML's block elements (headings, paragraphs, list items), one paragraph each,
        /// headings and b/strong in bold, br as line breaks; A4 with 2 cm margins.
        /// </summary>
        public byte[] ConvertHtmlToDocx(string html)
        {
            var body = new W.Body();
            // Matches h1 to h6, p, li and div, with \1 requiring the same closing tag. The lazy
            // body stops at the first such close, and once an outer block matches, blocks inside
            // it are not matched again but become part of its text. Example: <div><p>x</p></div>
            // gives one div item whose text is x.
            var blocks = Regex.Matches(html ?? "", @"<(h[1-6]|p|li|div)\b[^>]*>(.*?)</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // With no block at all, the whole HTML minus its head becomes one paragraph.
            var items = blocks.Count > 0 ? blocks.Select(m => (Tag: m.Groups[1].Value.ToLowerInvariant(), Inner: m.Groups[2].Value))
                : new[] { (Tag: "p", Inner: Regex.Replace(html ?? "", @"(?s)<head.*?</head>", "")) };
            foreach (var (tag, inner) in items)
            {
                bool heading = tag.StartsWith("h");
                var paragraph = new W.Paragraph();
                // Bold spans alternate with plain ones; <br> becomes a line break inside the run.
                var parts = Regex.Split(inner, @"(<(?:b|strong)\b[^>]*>.*?</(?:b|strong)>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                // The capture group keeps the bold pieces in the split result. Example: a <b>x</b>
                // c gives the pieces a, <b>x</b> and c (spaces kept), the middle one bold; empty
                // pieces are skipped.
                foreach (var part in parts.Where(p => p.Length > 0))
                {
                    bool bold = heading || Regex.IsMatch(part, @"^<(b|strong)\b", RegexOptions.IgnoreCase);
                    // Each piece is split at br tags, then its remaining tags are stripped and
                    // HTML entities decoded.
                    var lines = Regex.Split(part, @"<br\s*/?>", RegexOptions.IgnoreCase)
                        .Select(l => System.Net.WebUtility.HtmlDecode(Regex.Replace(l, "<[^>]+>", ""))).ToList();
                    var run = new W.Run();
                    // FontSize is in half-points: 36 gives 18 pt for h1, and 28 gives 14 pt for
                    // the other headings.
                    if (bold || heading)
                        run.Append(new W.RunProperties(bold ? new W.Bold() : null, heading ? new W.FontSize { Val = tag == "h1" ? "36" : "28" } : null));
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (i > 0) run.Append(new W.Break());
                        // Preserve keeps leading and trailing spaces, such as the one before a
                        // bold word.
                        run.Append(new W.Text(lines[i]) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                    }
                    paragraph.Append(run);
                }
                body.Append(paragraph);
            }
            // Page size and margins are in twentieths of a point.
            body.Append(new W.SectionProperties(new W.PageSize { Width = 11906, Height = 16838 },
                new W.PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U }));
            using var output = new MemoryStream();
            // Disposing the document at the end of this block writes the package into output
            // before ToArray reads it.
            using (var document = WordprocessingDocument.Create(output, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new W.Document(body);
            }
            return output.ToArray();
        }

        /// <summary>Plain text on landscape A4 pages, long lines wrapped.</summary>
        private static byte[] TextToPdf(string text)
        {
            using var pdf = new PdfSharpCore.Pdf.PdfDocument();
            // Monospaced 9 pt font with Unicode encoding.
            var font = new XFont("DejaVu Sans Mono", 9, XFontStyle.Regular, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
            // Margin of 36 points on every side, used both for wrapping and for page breaks.
            const double margin = 36;
            XGraphics? gfx = null;
            PdfSharpCore.Pdf.PdfPage? page = null;
            double y = 0, lineHeight = font.GetHeight();
            // Disposes the previous page's graphics, opens a landscape A4 page and resets y to the
            // top margin.
            void NewPage()
            {
                gfx?.Dispose();
                page = pdf.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                gfx = XGraphics.FromPdfPage(page);
                y = margin;
            }
            NewPage();
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                // Tabs become four spaces before measuring.
                var line = raw.Replace("\t", "    ");
                // Shortens the piece one character at a time until it fits between the side
                // margins; at least one character is kept, so each pass makes progress. An empty
                // line skips the shrinking, draws nothing visible and still advances y, so blank
                // lines keep their space.
                do
                {
                    int fit = line.Length;
                    while (fit > 1 && gfx!.MeasureString(line[..fit], font).Width > page!.Width.Point - 2 * margin) fit--;
                    // A new page starts when the next line would cross the bottom margin.
                    if (y + lineHeight > page!.Height.Point - margin) NewPage();
                    gfx!.DrawString(line[..fit], font, XBrushes.Black, new XPoint(margin, y), XStringFormats.TopLeft);
                    y += lineHeight;
                    line = line[fit..];
                } while (line.Length > 0);
            }
            // The last page's graphics are disposed before the document is saved.
            gfx?.Dispose();
            using var output = new MemoryStream();
            pdf.Save(output, false);
            return output.ToArray();
        }

        /// <summary>The entry and every entry under it (by ParentId).</summary>
        private async Task<List<int>> WithDescendantsAsync(int fileFolderId, bool onlyLive)
        {
            // Breadth-first by ParentId, one query per level. Example: 10 with children 11 and 12,
            // and 13 under 12, gives [10], then [11, 12], then [13], then an empty level. Except
            // drops ids already collected, so a ParentId loop still ends; a missing or
            // filtered-out root returns an empty list.
            var ids = await _dmsDB.DmsFilesFolders.Where(f => f.Id == fileFolderId && (!onlyLive || f.DeletedDate == null)).Select(f => f.Id).ToListAsync();
            var level = ids;
            while (level.Count > 0)
            {
                level = await _dmsDB.DmsFilesFolders.Where(f => f.ParentId != null && level.Contains(f.ParentId.Value) && (!onlyLive || f.DeletedDate == null))
                    .Select(f => f.Id).ToListAsync();
                level = level.Except(ids).ToList();
                ids.AddRange(level);
            }
            return ids;
        }

        /// <summary>The name made unique among the folder's current entries: "a.pdf", then "a(1).pdf" ...</summary>
        private string UniqueName(string fileName, int folderId)
        {
            // Loaded synchronously, and names compare ignoring case. Example: with a.pdf and
            // A(1).pdf present, a.pdf becomes a(2).pdf.
            var existing = _dmsDB.DmsFilesFolders.Where(f => f.ParentId == folderId && f.DeletedDate == null && f.IsCurrentVersion == true)
                .Select(f => f.Name).ToList();
            string baseName = Path.GetFileNameWithoutExtension(fileName), extension = Path.GetExtension(fileName), name = fileName;
            for (int counter = 1; existing.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); counter++)
                name = $"{baseName}({counter}){extension}";
            return name;
        }

        /// <summary>
        /// Current time in the Europe/Bucharest zone; TZConvert resolves the IANA id on Windows as
        /// well.
        /// </summary>
        private static DateTime OraRomaniei() =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest"));
    }
}
