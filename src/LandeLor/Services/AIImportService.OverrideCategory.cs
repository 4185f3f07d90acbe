/*
 * Moves an imported file's DMS document into a category the user picks and rebuilds its metadata
 * for that category. It checks that the job belongs to the given unit and user, loads the import
 * file tracked for updates, and checks that the category belongs to the unit. It then moves the
 * document and discards previously extracted metadata. With enough text, it asks the AI to fill
 * the new category's fields, audits them and writes them as DMS extra fields. The import file's
 * Status goes from MappingMetadata to NeedsReview, Done or Error, and is saved at each stage.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using UglyToad.PdfPig;
using SyviTecDB.Models.ContextGeneral;
using System.IO.Compression;

namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : IAIImportService
{
    public async Task OverrideCategoryAsync(
    int jobId, int unitId, int userId,
    AIImportOverrideCategoryRequest req)
    {
        // Input checks run before any database access, so an invalid request writes nothing.
        if (req == null) throw new ArgumentNullException(nameof(req));
        if (req.ImportFileId <= 0) throw new ArgumentException("ImportFileId invalid.");
        if (req.CategoryId <= 0) throw new ArgumentException("CategoryId invalid.");

        // validăm job-ul app-scope
        var job = await _dmsDB.DmsAiimportJobs.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == jobId && x.UnitId == unitId && x.UserId == userId);
        if (job == null) throw new Exception("Job not found.");

        // Loaded tracked, unlike the job and category, because its Status and fields are saved
        // later; filtering by jobId keeps a file from another job from being touched.
        var f = await _dmsDB.DmsAiimportFiles.FirstOrDefaultAsync(x => x.Id == req.ImportFileId && x.JobId == jobId);
        if (f == null) throw new Exception("Fișierul nu există în job.");

        var cat = await _dmsDB.DmsCategories.AsNoTracking()
            .Where(c => c.UnitId == unitId && c.Id == req.CategoryId)
            .Select(c => new { c.Id, c.Name })
            .FirstOrDefaultAsync();

        if (cat == null) throw new Exception("Categoria selectată nu există sau nu aparține unității.");
        // The move and the extra-field write both target the DMS document, so a missing or
        // non-positive FileFolderId stops here before any status change.
        if (!f.FileFolderId.HasValue || f.FileFolderId.Value <= 0) throw new Exception("Documentul nu este urcat în DMS (FileFolderId lipsă).");

        var text = (f.ExtractedText ?? "").Trim();
        // The threshold applies after trimming, so 29 non-blank characters count as no text and
        // lead to the NeedsReview branch.
        var hasText = text.Length >= 30;

        try
        {
            // 1) mutăm documentul (controlled)
            f.Status = "MappingMetadata";
            f.ErrorMessage = null;
            // Persisting MappingMetadata before the move makes the in-progress state visible even
            // if a later step throws.
            await _dmsDB.Instance.SaveChangesAsync();

            await _documentManagementServices.ChangeDocumentCategoryAsync(
                fileFolderId: f.FileFolderId.Value,
                newCategoryId: req.CategoryId,
                unitId: unitId,
                userId: userId,
                bypassAIRuleForThisSave: true);

            // 2) ștergem metadatele extrase anterior și mergem pe metadatele din categoria nouă
            var oldMeta = await _dmsDB.DmsAiimportFileMetadata
                .Where(x => x.ImportFileId == f.Id)
                .ToListAsync();

            if (oldMeta.Count > 0)
            {
                // Old rows are removed and saved only when some exist, so the new category starts
                // with no leftover metadata.
                _dmsDB.DmsAiimportFileMetadata.RemoveRange(oldMeta);
                await _dmsDB.Instance.SaveChangesAsync();
            }

            // dacă nu avem text -> nu putem extrage metadate -> scoatem ca Review
            if (!hasText)
            {
                // categoria e pusă, dar metadate nu se extrag
                f.CategoryId = req.CategoryId;
                // Without text the category still changes, but no fields are extracted and the
                // file is left for manual review.
                f.DetectedCategoryName = cat.Name ?? UncategorizedName;
                f.Status = "NeedsReview";
                f.ErrorMessage = "Categoria a fost schimbată, dar nu am text extras pentru metadate";
                await _dmsDB.Instance.SaveChangesAsync();
                return;
            }

            // 3) încărcăm metadatele reale pentru categoria CORECTĂ
            var cats = await LoadCategoriesMetaAsync(unitId, new List<int> { req.CategoryId });
            var meta = cats.FirstOrDefault();
            // LoadCategoriesMetaAsync is asked for one category id, so only its first result is
            // used.
            if (meta == null) throw new Exception("Nu pot încărca metadatele categoriei noi.");

            // 4) AI -> populează câmpurile categoriei
            var aiFields = await AskAiToFillFieldsForCategoryAsync(unitId, userId, job.Prompt, text, meta);

            // audit: metadatele extrase
            await SaveMetadataAuditAsync(f.Id, aiFields);

            // 5) scriem DMS extra fields
            var dto = await BuildExtraFieldsDtoForSaveAsync(unitId, req.CategoryId, aiFields);

            await _extraFieldsService.ModifyExtraFieldsValues(f.FileFolderId.Value, dto, unitId);

            // 6) update import_file DONE + denumire categorie DMS
            f.CategoryId = req.CategoryId;
            f.DetectedCategoryName = cat.Name ?? meta.CategoryName;
            f.Status = "Done";
            f.ErrorMessage = null;
            await _dmsDB.Instance.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Steps saved before the failure are not rolled back here; the file is marked Error
            // with the message, and the exception is rethrown to the caller.
            f.Status = "Error";
            f.ErrorMessage = "OverrideCategory error: " + ex.Message;
            await _dmsDB.Instance.SaveChangesAsync();
            throw;
        }
    }


}
