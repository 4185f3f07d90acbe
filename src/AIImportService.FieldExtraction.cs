/*
 * Extracts field values from an uploaded file for one document category, finds or creates
 * per-category extra fields by normalized name, and reports an import job's progress.
 * ExtractFieldsFromFileAsync checks the request and the category, sends PowerPoint, DWG and DXF
 * files straight to their own categories, and otherwise pulls text, detects an email and phone,
 * and asks the AI to fill the category's fields. EnsureFieldForCategoryAsync shares a caller-owned
 * cache keyed by category id. GetJobStatusAsync pairs a job's files with their metadata rows.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using IxroNex.Models.Plugin;
using UglyToad.PdfPig;


namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : IAIImportService
{
    /// <summary>
    /// Checks run in order: the file, the request, then whether the category belongs to the unit.
    /// File-name routing comes before text extraction, so those file types never reach the AI.
    /// </summary>
    public async Task<PluginAiExtractFieldsResponseDto> ExtractFieldsFromFileAsync(int unitId, int userId, PluginAiExtractFieldsRequestDto req, IFormFile file)
    {
        if (file == null || file.Length == 0)
            throw new ArgumentException("Nu ai trimis fișier.");

        if (req == null) throw new ArgumentNullException(nameof(req));
        if (req.CategoryId <= 0) throw new ArgumentException("CategoryId invalid.");

        // 0) category must exist in this unit
        var catName = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && c.Id == req.CategoryId)
            .Select(c => new { c.Id, c.Name })
            .FirstOrDefaultAsync();

        if (catName == null)
            throw new ArgumentException("Categoria selectată nu există sau nu aparține unității.");

        // ✅ PowerPoint must NOT go through text-extraction
        if (IsPowerPoint(file.FileName))
        {
            // For these file types the returned category replaces req.CategoryId. The requested
            // category is only checked for existence.
            var pptCatId = await EnsurePowerPointCategoryAsync(unitId);

            return new PluginAiExtractFieldsResponseDto
            {
                CategoryId = pptCatId,
                DetectedCategoryName = PowerPointCategoryName,
                NeedsReview = false
            };
        }

        if (IsDwg(file.FileName))
        {
            var dwgCatId = await EnsureDwgCategoryAsync(unitId);

            return new PluginAiExtractFieldsResponseDto
            {
                CategoryId = dwgCatId,
                DetectedCategoryName = DwgCategoryName,
                NeedsReview = false
            };
        }

        if (IsDxf(file.FileName))
        {
            var dxfCatId = await EnsureDxfCategoryAsync(unitId);

            return new PluginAiExtractFieldsResponseDto
            {
                CategoryId = dxfCatId,
                DetectedCategoryName = DxfCategoryName,
                NeedsReview = false
            };
        }

        // 1) extract text doar pentru PDF/DOCX
        var text = await ExtractTextMvpAsync(unitId, userId, file);
        // Example: text that trims to 29 characters fails the check, so the AI is skipped and the
        // response is flagged for review.
        var textOk = !string.IsNullOrWhiteSpace(text) && text.Trim().Length >= 30;

        // Detection runs before the text check, so a rejected document can still return an email
        // and phone.
        var (email, phone) = ExtractEmailAndPhone(text);

        // dacă e scanat/imagine sau nu am text, nu mai întrebăm AI
        if (!textOk)
        {
            return new PluginAiExtractFieldsResponseDto
            {
                CategoryId = req.CategoryId,
                DetectedCategoryName = catName.Name ?? "",
                MappedFields = new List<PluginAiMappedFieldDto>(),
                NeedsReview = true,
                Warning = "Nu am putut extrage text din document. Documentul poate fi scanat sau necesită OCR.",
                DetectedEmail = email,
                DetectedPhone = phone
            };
        }

        // 2) prompt: PDF/DOCX
        var catsMeta = await LoadCategoriesMetaAsync(unitId, new List<int> { req.CategoryId });
        // Only one id is requested, so the first entry is that category. A null here means its
        // metadata did not load, even though the category row exists.
        var cat = catsMeta.FirstOrDefault();
        if (cat == null)
            throw new Exception("Nu pot încărca metadatele categoriei.");

        var fields = await AskAiToFillFieldsForCategoryAsync(unitId, userId, req.Prompt, text, cat);

        // A null AI result counts as an empty list, and fields with blank names are dropped. Every
        // field type is reported as "text", whatever the category defines.
        var mapped = (fields ?? new List<AIImportAiField>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Name))
            .Select(f => new PluginAiMappedFieldDto
            {
                FieldId = f.FieldId,
                FieldName = f.Name.Trim(),
                FieldType = "text",
                Value = f.Value,
                Confidence = f.Confidence is null ? null : (decimal?)f.Confidence.Value
            })
            .ToList();

        return new PluginAiExtractFieldsResponseDto
        {
            CategoryId = req.CategoryId,
            DetectedCategoryName = catName.Name ?? "",
            MappedFields = mapped,
            NeedsReview = false,
            DetectedEmail = email,
            DetectedPhone = phone
        };
    }




    /// <summary>
    /// Returns 0 for a blank name without touching the cache or the database. The cache maps a
    /// category id to its normalized field names and their ids. The caller keeps it across calls,
    /// so each category's fields are queried at most once. When two stored names normalize to the
    /// same key, the later one wins. typeCode is used only when a field is created; a matching
    /// existing field is returned whatever its type.
    /// </summary>
    private async Task<int> EnsureFieldForCategoryAsync(int unitId, int categoryId, string fieldName, int typeCode, Dictionary<int, Dictionary<string, int>> cache)
    {
        fieldName = (fieldName ?? "").Trim();
        if (fieldName.Length == 0) return 0;

        if (!cache.TryGetValue(categoryId, out var catFields))
        {
            var list = await _dmsDB.DmsExtraFields
                .AsNoTracking()
                .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
                .Select(x => new { x.Id, x.Name })
                .ToListAsync();

            catFields = new Dictionary<string, int>();
            foreach (var f in list)
                if (!string.IsNullOrWhiteSpace(f.Name))
                    catFields[NormalizeKey(f.Name)] = f.Id;

            cache[categoryId] = catFields;
        }

        var key = NormalizeKey(fieldName);
        if (catFields.TryGetValue(key, out var existingId))
            return existingId;

        // create
        var newField = new DmsExtraField
        {
            UnitId = unitId,
            CategoryId = categoryId,
            Name = fieldName,
            TypeCode = typeCode
        };

        _dmsDB.DmsExtraFields.Add(newField);
        // The save happens per new field, so the generated Id exists before it is cached and
        // returned.
        await _dmsDB.Instance.SaveChangesAsync();

        // update cache
        catFields[key] = newField.Id;

        return newField.Id;
    }

    /// <summary>
    /// The job is filtered by unit and user as well, so another user's job gives NOT_FOUND, the
    /// same as a missing one.
    /// </summary>
    public async Task<AIImportJobStatusResponse> GetJobStatusAsync(int jobId, int unitId, int userId)
    {
        var job = await _dmsDB.DmsAiimportJobs
            .FirstOrDefaultAsync(j => j.Id == jobId && j.UnitId == unitId && j.UserId == userId);

        if (job == null)
            return new AIImportJobStatusResponse { JobId = jobId, Ready = false, Status = "NOT_FOUND" };

        var files = await _dmsDB.DmsAiimportFiles
            .Where(f => f.JobId == jobId)
            .OrderBy(f => f.Id)
            .ToListAsync();

        // Metadata rows are matched to the job through their file's JobId.
        var metas = await _dmsDB.DmsAiimportFileMetadata
            .Where(m => m.ImportFile.JobId == jobId)
            .ToListAsync();

        // map file -> meta (latest)
        var metaByFile = new Dictionary<int, int>();
        // When several rows share a file, the one enumerated last wins, and the query sets no
        // order, so "latest" is not guaranteed.
        foreach (var m in metas)
        {
            metaByFile[m.ImportFileId] = m.Id;
        }

        var itemsReady = new List<AIImportJobFileItemDto>();
        foreach (var f in files)
        {
            // Only done files that also have a metadata row are listed.
            if (f.Status != "Done") continue;
            if (!metaByFile.TryGetValue(f.Id, out var metaId)) continue;

            itemsReady.Add(new AIImportJobFileItemDto
            {
                FileId = f.Id,
                MetadataId = metaId,
                FileName = f.OriginalFileName,
                ContentType = f.ContentType,
                DetectedLanguage = null,
                DocumentType = null,
                Summary = null,
                SuggestedTags = new List<string>()
            });
        }

        // Ready needs a "Finished" job and at least one listed file. A null TotalFiles falls back
        // to the number of file rows, and the other counts fall back to 0.
        return new AIImportJobStatusResponse
        {
            JobId = job.Id,
            Status = job.Status,
            Ready = job.Status == "Finished" && itemsReady.Count > 0,

            TotalFiles = job.TotalFiles ?? files.Count,
            ProcessedFiles = job.ProcessedFiles ?? 0,
            SucceededFiles = job.SucceededFiles ?? 0,
            FailedFiles = job.FailedFiles ?? 0,

            Items = itemsReady
        };
    }

}
