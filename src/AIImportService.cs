/*
 * Finalizes AI import jobs and extracts text from uploaded files. FinalizeAsync moves imported
 * documents that are already stored in the DMS into the categories the user picked, asks the AI to
 * refill the extra fields for each new category, and then clears the job's working data.
 * ExtractDossierTextAsync and ExtractTextMvpAsync choose a text source by file extension: native
 * PDF text through PdfPig when it looks complete enough, otherwise the OCR helper configured for
 * the unit. Each file's status and error are saved after every step, so one failing file does not
 * undo the progress of the others.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using LandeLor;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOPelrelin.Authenticator.Client;
using PELVAVIOPelrelin.Authenticator.TokenValidation;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : LandeLor.Interfaces.IAIImportService
{
    /// <summary>
    /// The job lookup is scoped to unit and user, so another user's job looks the same as a missing
    /// one. Only the three Finished statuses may be finalized.
    /// </summary>
    public async Task FinalizeAsync(int jobId, int unitId, int userId, AIImportFinalizeRequest req)
    {
        // A null request means no overrides, so only the cleanup at the end runs.
        if (req == null)
            req = new AIImportFinalizeRequest();

        var job = await _dmsDB.DmsAiimportJobs
            .FirstOrDefaultAsync(x => x.Id == jobId && x.UnitId == unitId && x.UserId == userId);

        if (job == null)
            throw new Exception("Job not found.");

        bool finished =
            job.Status == "Finished" ||
            job.Status == "FinishedNeedsReview" ||
            job.Status == "FinishedWithErrors";

        if (!finished)
            throw new Exception("Job-ul nu este finalizat încă.");

        // Overrides with a non-positive file or category id are dropped, and for duplicate files
        // the last one wins. For example, (5,2) then (5,7) gives {5: 7}.
        Dictionary<int, int> overrides = (req.Overrides ?? new List<AIImportFinalizeOverride>())
            .Where(o => o.ImportFileId > 0 && o.CategoryId > 0)
            .GroupBy(o => o.ImportFileId)
            .ToDictionary(g => g.Key, g => g.Last().CategoryId);

        // Only files of this job are loaded, so override ids that belong to other jobs are ignored
        // without an error.
        var filesToOverride = overrides.Count == 0
            ? new List<DmsAiimportFile>()
            : await _dmsDB.DmsAiimportFiles
                .Where(x => x.JobId == jobId && overrides.Keys.Contains(x.Id))
                .ToListAsync();

        if (overrides.Count > 0 && filesToOverride.Count > 0)
        {
            var requestedCategoryIds = overrides.Values.Distinct().ToList();

            var allowed = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && requestedCategoryIds.Contains(c.Id))
                .Select(c => c.Id)
                .ToListAsync();

            // Distinct requested ids are compared with those found in the unit. If any is missing
            // or belongs to another unit, the whole finalize stops before any file is touched.
            if (allowed.Count != requestedCategoryIds.Count)
                throw new Exception("Unele categorii selectate la finalizare nu există sau nu aparțin unității.");

            var categoriesMeta = await LoadCategoriesMetaAsync(unitId, requestedCategoryIds);
            var metaByCat = categoriesMeta.ToDictionary(x => x.CategoryId, x => x);

            foreach (var f in filesToOverride)
            {
                int newCatId = overrides[f.Id];

                try
                {
                    // A file without a positive FileFolderId has no DMS document to recategorize,
                    // so it is flagged for review and skipped.
                    if (!f.FileFolderId.HasValue || f.FileFolderId.Value <= 0)
                    {
                        f.Status = "NeedsReview";
                        f.ErrorMessage = "Finalize: documentul nu este urcat în DMS (FileFolderId lipsă).";
                        await _dmsDB.Instance.SaveChangesAsync();
                        continue;
                    }

                    if (!metaByCat.TryGetValue(newCatId, out var catMeta))
                    {
                        f.Status = "Error";
                        f.ErrorMessage = $"Finalize: nu găsesc metadate pentru categoria {newCatId}.";
                        await _dmsDB.Instance.SaveChangesAsync();
                        continue;
                    }

                    var extractedText = (f.ExtractedText ?? "").Trim();

                    // Text shorter than 30 characters after trimming is treated as missing, the
                    // same threshold used when extracting PDF text.
                    if (extractedText.Length < 30)
                    {
                        f.Status = "NeedsReview";
                        f.ErrorMessage = $"Finalize: nu am text extras pentru refacerea metadatelor (ImportFileId={f.Id}).";
                        await _dmsDB.Instance.SaveChangesAsync();
                        continue;
                    }

                    // The status is saved before the AI call, so a slow call shows up as
                    // MappingMetadata rather than a stale state.
                    f.Status = "MappingMetadata";
                    f.ErrorMessage = null;
                    await _dmsDB.Instance.SaveChangesAsync();

                    var aiFields = await AskAiToFillFieldsForCategoryAsync(
                        unitId,
                        userId,
                        job.Prompt,
                        extractedText,
                        catMeta);

                    // The audit is written before any DMS change, so it exists even if the later
                    // calls throw.
                    await SaveMetadataAuditAsync(f.Id, aiFields);

                    var extraFieldsDto = await BuildExtraFieldsDtoForSaveAsync(unitId, newCatId, aiFields);

                    // The category is changed before the field values are written, because the DTO
                    // was built for the fields of the new category.
                    await _documentManagementServices.ChangeDocumentCategoryAsync(
                        fileFolderId: f.FileFolderId.Value,
                        newCategoryId: newCatId,
                        unitId: unitId,
                        userId: userId,
                        logCategoryChanged: true);

                    await _extraFieldsService.ModifyExtraFieldsValues(
                        fileFolderId: f.FileFolderId.Value,
                        fileFolderExtraFieldDTOs: extraFieldsDto,
                        unitId: unitId);

                    // The import record takes the new category only after both DMS calls succeed.
                    // Otherwise the catch below marks the file as Error.
                    f.CategoryId = newCatId;
                    f.DetectedCategoryName = catMeta.CategoryName;
                    f.ErrorMessage = null;
                    f.Status = "Done";

                    await _dmsDB.Instance.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the saves above, is recorded on the file
                    // and the loop moves on to the next file.
                    f.Status = "Error";
                    f.ErrorMessage = "Finalize error: " + ex.Message;
                    await _dmsDB.Instance.SaveChangesAsync();
                }
            }
        }

        // Cleanup covers every file of the job, whether or not it was overridden.
        var allFiles = await _dmsDB.DmsAiimportFiles
            .Where(x => x.JobId == jobId)
            .ToListAsync();

        var allFileIds = allFiles.Select(x => x.Id).ToList();

        if (allFileIds.Count > 0)
        {
            var metas = await _dmsDB.DmsAiimportFileMetadata
                .Where(x => allFileIds.Contains(x.ImportFileId))
                .ToListAsync();

            // The removal is only staged here and is committed together with the changes below by
            // the final save.
            if (metas.Count > 0)
                _dmsDB.DmsAiimportFileMetadata.RemoveRange(metas);
        }

        // Files stored in the DMS are kept but lose their extracted text and error message.
        foreach (var file in allFiles.Where(x => x.FileFolderId != null))
        {
            file.ExtractedText = null;
            file.ErrorMessage = null;
        }

        // Files that never reached the DMS are deleted from the job.
        _dmsDB.DmsAiimportFiles.RemoveRange(
            allFiles.Where(x => x.FileFolderId == null));

        job.Prompt = null;
        job.ErrorMessage = null;

        // One save commits the metadata removal, the file updates and the job reset together.
        await _dmsDB.Instance.SaveChangesAsync();
    }

    public async Task<string> ExtractDossierTextAsync(
        int unitId,
        int userId,
        IFormFile file,
        CancellationToken cancellationToken = default)
    {
        // The token is checked here and passed to the copy and OCR calls, but not to
        // ExtractTextMvpAsync.
        cancellationToken.ThrowIfCancellationRequested();

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();

        bool isPdfOrImage =
            ext == ".pdf" ||
            new[] { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp" }.Contains(ext);

        // Other extensions go to the simpler extractor, which handles txt, docx and xlsx/xlsm and
        // returns an empty string for anything else.
        if (!isPdfOrImage)
            return await ExtractTextMvpAsync(unitId, userId, file);

        using var ms = new MemoryStream();
        await file.CopyToAsync(ms, cancellationToken);

        if (ext == ".pdf")
        {
            try
            {
                using var pdf = PdfDocument.Open(ms.ToArray());
                var pages = pdf.GetPages().ToList();

                // A PDF counts as native only if every page has at least 30 trimmed characters and
                // no image covering 40% or more of the page area. On a 600x800 page the limit is
                // 192000, so a 400x500 image (200000) sends the whole file to OCR.
                bool fullyNativePdf = pages.Count > 0 &&
                    pages.All(page =>
                        page.Text.Trim().Length >= 30 &&
                        !page.GetImages().Any(image =>
                            image.Bounds.Width * image.Bounds.Height >=
                            page.Width * page.Height * 0.40));

                if (fullyNativePdf)
                    return string.Join(
                        "\n\n",
                        pages.Select((page, i) => $"[Pagina {i + 1}]\n{page.Text}"));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, while any other PdfPig failure is swallowed so the
                // file falls through to OCR.
                throw;
            }
            catch
            {
            }
        }

        var config = await GetAiRuntimeConfigAsync(unitId);

        // After the extension filter above, only .tif and .tiff reach the default branch.
        var contentType =
            ext == ".pdf"
                ? "application/pdf"
                : ext switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".bmp" => "image/bmp",
                    _ => "image/tiff"
                };

        var ocrText = await OcrPdfFirstPagesWithAzureDocIntelAsync(
            unitId,
            userId,
            ms,
            config,
            cancellationToken: cancellationToken,
            contentType: contentType,
            operation: "ai-dossier-check-ocr");

        // Empty OCR output is an error here, unlike ExtractTextMvpAsync, which returns an empty
        // string.
        if (string.IsNullOrWhiteSpace(ocrText))
            throw new InvalidOperationException(
                "Documentul scanat nu a putut fi citit. " +
                "Verifică setările OCR ale unității.");

        return ocrText;
    }

    private async Task<string> ExtractTextMvpAsync(int unitId, int? userId, IFormFile file)
    {
        // A null or empty upload gives an empty string, as does an unsupported extension at the
        // end.
        if (file == null || file.Length == 0) return "";

        var fileName = (file.FileName ?? "").ToLowerInvariant();

        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        ms.Position = 0;

        if (fileName.EndsWith(".txt"))
        {
            ms.Position = 0;
            // The reader detects a byte-order mark and leaves the memory stream open for its own
            // using to dispose.
            using var sr = new StreamReader(ms, System.Text.Encoding.UTF8, true, -1, true);
            return await sr.ReadToEndAsync();
        }

        if (fileName.EndsWith(".pdf"))
        {
            ms.Position = 0;

            // PDF cu text nativ
            string extracted = TryExtractPdfTextWithPdfPig(ms);
            // Native text shorter than 30 trimmed characters is treated as a scanned PDF and sent
            // to OCR.
            if (!string.IsNullOrWhiteSpace(extracted) && extracted.Trim().Length >= 30)
                return extracted;

            // PDF scanat → OCR
            ms.Position = 0;
            var cfg = await GetAiRuntimeConfigAsync(unitId);
            var ocrText = await OcrPdfFirstPagesWithAzureDocIntelAsync(
                unitId,
                userId,
                ms,
                cfg,
                cancellationToken: default,
                contentType: "application/pdf",
                operation: "ai-import-text-extraction");

            // A null OCR result is turned into an empty string.
            return ocrText ?? "";
        }

        if (fileName.EndsWith(".docx"))
        {
            ms.Position = 0;

            try
            {
                using var doc = WordprocessingDocument.Open(ms, false);
                var body = doc.MainDocumentPart?.Document?.Body;
                // InnerText joins all text in the body without paragraph separators.
                return body?.InnerText ?? "";
            }
            catch
            {
                // Unreadable Word or Excel files give an empty string instead of an exception.
                return "";
            }
        }

        if (fileName.EndsWith(".xlsx") || fileName.EndsWith(".xlsm"))
        {
            ms.Position = 0;

            try
            {
                return ExtractTextFromXlsx(ms);
            }
            catch
            {
                return "";
            }
        }

        return "";
    }

    /// <summary>
    /// Each page's text is trimmed, blank pages are skipped and each page goes on its own line. Any
    /// exception returns an empty string.
    /// </summary>
    private static string TryExtractPdfTextWithPdfPig(Stream pdfStream)
    {
        try
        {
            pdfStream.Position = 0;

            using var doc = PdfDocument.Open(pdfStream);
            var sb = new System.Text.StringBuilder();

            foreach (var page in doc.GetPages())
            {
                var t = (page.Text ?? "").Trim();

                if (!string.IsNullOrWhiteSpace(t))
                    sb.AppendLine(t);
            }

            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The whole upload is buffered in memory, with fallback values for a missing file name or
    /// content type.
    /// </summary>
    private async Task<FormFileLikeDTO> ToFormFileLikeAsync(IFormFile f)
    {
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);

        var bytes = ms.ToArray();

        return new FormFileLikeDTO
        {
            Exists = true,
            FileName = f.FileName ?? "file",
            ContentType = f.ContentType ?? "application/octet-stream",
            Length = bytes.Length,
            FileBytes = bytes,
            Name = "file"
        };
    }

    private async Task<int> CreateImportFolderAsync(
        int unitId,
        int userId,
        string suggestedName,
        int? parentId = null)
    {
        var created = await _documentManagementServices.GetOrCreateFolderAsync(
            unitId,
            userId,
            suggestedName,
            parentId);

        // The folder service may return an existing folder with the same name; only a null or
        // non-positive id is treated as failure.
        if (created == null || created.Id <= 0)
            throw new Exception("Nu am putut crea folderul de import.");

        return created.Id;
    }
}
