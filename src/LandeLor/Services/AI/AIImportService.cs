/*
 * Classifies an uploaded file against a chosen document category and fills that category's fields
 * from the file's text through an AI mapping step. One overload is scoped to a unit and user and
 * requires the category to belong to that unit; the other takes no user and uses the category's
 * own unit. Both first route PowerPoint, DWG and DXF files, judged by filename, to dedicated
 * categories without reading the content. Other files have their text extracted and scanned for an
 * email and phone, and fall back to a review-flagged response when the text is too short.
 * Otherwise the category metadata, prompt and text go to the AI mapping, whose results become
 * text-typed field DTOs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using UglyToad.PdfPig;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using Path = System.IO.Path;


namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : IAIImportService
{

    /// <summary>
    /// Unit- and user-scoped overload; the unit filter in the category query is what keeps a caller
    /// from mapping against another unit's category.
    /// </summary>
    public async Task<AIImportClassifyResponse> ClassifyAndMapForCategoryAsync(
        int unitId,
        int userId,
        AIImportClassifyForCategoryRequest req,
        IFormFile file)
    {
        // The file is validated before the request, so a call with both missing reports the
        // missing file rather than the null request.
        if (file == null || file.Length == 0)
            throw new ArgumentException("Nu ai trimis fișier.");

        if (req == null) throw new ArgumentNullException(nameof(req));
        if (req.CategoryId <= 0) throw new ArgumentException("CategoryId invalid.");

        // 0) Validate category belongs to unit + load name
        var category = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && c.Id == req.CategoryId)
            .Select(c => new { c.Id, c.Name })
            .FirstOrDefaultAsync();

        // An absent id and an id owned by another unit give the same error, so the caller cannot
        // tell them apart.
        if (category == null)
            throw new ArgumentException("Categoria selectată nu există sau nu aparține unității.");
            

        // ========================
        // 0.5) TEMP: PowerPoint detection by filename/extension
        // ========================
        if (IsPowerPoint(file.FileName))
        {
            // The returned id comes from the PowerPoint helper, not from req.CategoryId, so the
            // user's selection is overridden and no fields, email or phone are returned.
            var powerPointCategoryId = await EnsurePowerPointCategoryAsync(unitId);
            return new AIImportClassifyResponse
            {
                CategoryId = powerPointCategoryId,
                DetectedCategoryName = PowerPointCategoryName,
                NeedsReview = false,
            };
        }

        // ========================
        // 0.6) DWG / DXF -> zero AI
        // ========================
        if (IsDwg(file.FileName))
        {
            // PowerPoint is tested first, then DWG, then DXF; the first filename match decides the
            // category.
            var dwgCategoryId = await EnsureDwgCategoryAsync(unitId);
            return new AIImportClassifyResponse
            {
                CategoryId = dwgCategoryId,
                DetectedCategoryName = DwgCategoryName,
                NeedsReview = false
            };
        }

        if (IsDxf(file.FileName))
        {
            var dxfCategoryId = await EnsureDxfCategoryAsync(unitId);
            return new AIImportClassifyResponse
            {
                CategoryId = dxfCategoryId,
                DetectedCategoryName = DxfCategoryName,
                NeedsReview = false
            };
        }


        // 1) Extract text (pentru MVP: folosim ExtractTextMvpAsync)
        var extractedText = await ExtractTextMvpAsync(unitId, userId, file);

        // Text counts only when at least 30 characters remain after trimming; for example, "
        // Invoice 12  " trims to 10 characters and takes the fallback below.
        var hasText = !string.IsNullOrWhiteSpace(extractedText) && extractedText.Trim().Length >= 30;

        // extra детекции
        var (detectedEmail, detectedPhone) = ExtractEmailAndPhone(extractedText);


        // dacă nu avem text: prod-friendly fallback (manual)
        if (!hasText)
        {
            // The fallback keeps the requested category and sets NeedsReview, still passing on any
            // email or phone found in the short text.
            return new AIImportClassifyResponse
            {
                CategoryId = req.CategoryId,
                DetectedCategoryName = category.Name,
                NeedsReview = true,
                Warning = "Nu am putut extrage text (posibil scan/OCR necesar).",
                DetectedEmail = detectedEmail,
                DetectedPhone = detectedPhone
            };
        }

        // 2) Load category meta (fields list)
        var metas = await LoadCategoriesMetaAsync(unitId, new List<int> { req.CategoryId });

        // Metadata is requested for this one id, so at most one entry is expected and the first is
        // used.
        var selectedMeta = metas.FirstOrDefault();
        if (selectedMeta == null)
            throw new Exception("Nu pot încărca metadatele categoriei.");

        // 3) AI: mapping fields from prompt + text
        var mappedAi = await AskAiToFillFieldsForCategoryAsync(unitId, userId, req.Prompt, extractedText, selectedMeta);

        // ✅ Convert AI fields -> DTO ONLY for fields contract (NOT for upload arrays)
        var mappedFields = (mappedAi ?? new List<AIImportAiField>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Name))
            .Select(f => new AIImportMappedFieldDto
            {
                FieldName = f.Name!.Trim(),
                FieldType = "text",
                Value = f.Value,
                Confidence = f.Confidence.HasValue ? (decimal?)f.Confidence.Value : (decimal?)null
            })
            .ToList();

        // Only AI entries with a non-blank name become fields: " Total " becomes "Total", every
        // field is typed "text", and Confidence stays null when the AI gave none.
        return new AIImportClassifyResponse
        {
            CategoryId = req.CategoryId,
            DetectedCategoryName = category.Name,
            MappedFields = mappedFields,
            NeedsReview = false,
            DetectedEmail = detectedEmail,
            DetectedPhone = detectedPhone
        };
    }

    /// <summary>
    /// Overload without a user: the unit is read from the category row, so any category with a
    /// valid unit is accepted.
    /// </summary>
    public async Task<AIImportClassifyResponse> ClassifyAndMapForCategoryAsync(
        AIImportClassifyForCategoryRequest req,
        IFormFile file)
    {
        if (file == null || file.Length == 0)
            throw new ArgumentException("Nu ai trimis fișier.");

        if (req == null) throw new ArgumentNullException(nameof(req));
        if (req.CategoryId <= 0) throw new ArgumentException("CategoryId invalid.");

        // 0) Load category + its unit (no user context)
        var category = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.Id == req.CategoryId)
            .Select(c => new { c.Id, c.Name, c.UnitId })
            .FirstOrDefaultAsync();

        if (category == null)
            throw new ArgumentException("Categoria selectată nu există.");

        // UnitId is nullable here, and a null or non-positive unit is rejected because every later
        // step is keyed by unit.
        if (!category.UnitId.HasValue || category.UnitId.Value <= 0)
            throw new ArgumentException("Categoria selectată nu are UnitId valid.");

        var categoryUnitId = category.UnitId.Value;

        // PowerPoint detection by filename/extension
        if (IsPowerPoint(file.FileName))
        {
            // The dedicated category is resolved in the category's unit, not in a caller-supplied
            // one.
            var powerPointCategoryId = await EnsurePowerPointCategoryAsync(categoryUnitId);
            return new AIImportClassifyResponse
            {
                CategoryId = powerPointCategoryId,
                DetectedCategoryName = PowerPointCategoryName,
                NeedsReview = false
            };
        }

        // DWG / DXF -> zero AI
        if (IsDwg(file.FileName))
        {
            var dwgCategoryId = await EnsureDwgCategoryAsync(categoryUnitId);
            return new AIImportClassifyResponse
            {
                CategoryId = dwgCategoryId,
                DetectedCategoryName = DwgCategoryName,
                NeedsReview = false
            };
        }

        if (IsDxf(file.FileName))
        {
            var dxfCategoryId = await EnsureDxfCategoryAsync(categoryUnitId);
            return new AIImportClassifyResponse
            {
                CategoryId = dxfCategoryId,
                DetectedCategoryName = DxfCategoryName,
                NeedsReview = false
            };
        }

        // 1) Extract text, without a user
        var text = await ExtractTextMvpAsync(categoryUnitId, null, file);

        // Same 30-character threshold after trimming as in the user-scoped overload.
        var textFound = !string.IsNullOrWhiteSpace(text) && text.Trim().Length >= 30;

        var (email, phone) = ExtractEmailAndPhone(text);

        // Too little text returns the requested category flagged for review instead of calling the
        // AI.
        if (!textFound)
        {
            return new AIImportClassifyResponse
            {
                CategoryId = req.CategoryId,
                DetectedCategoryName = category.Name,
                NeedsReview = true,
                Warning = "Nu am putut extrage text (posibil scan/OCR necesar).",
                DetectedEmail = email,
                DetectedPhone = phone
            };
        }

        // 2) Category fields
        var categoryMetas = await LoadCategoriesMetaAsync(categoryUnitId, new List<int> { req.CategoryId });

        var meta = categoryMetas.FirstOrDefault();
        // Missing metadata is a hard failure rather than a review fallback, because the AI needs
        // the field list.
        if (meta == null)
            throw new Exception("Nu pot încărca metadatele categoriei.");

        // 3) AI mapping
        var aiFields = await AskAiToFillFieldsForCategoryAsync(categoryUnitId, null, req.Prompt, text, meta);

        // A null AI result becomes an empty list, so the response then carries an empty field list
        // rather than null.
        var fields = (aiFields ?? new List<AIImportAiField>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Name))
            .Select(f => new AIImportMappedFieldDto
            {
                FieldName = f.Name!.Trim(),
                FieldType = "text",
                Value = f.Value,
                Confidence = f.Confidence.HasValue ? (decimal?)f.Confidence.Value : (decimal?)null
            })
            .ToList();

        return new AIImportClassifyResponse
        {
            CategoryId = req.CategoryId,
            DetectedCategoryName = category.Name,
            MappedFields = fields,
            NeedsReview = false,
            DetectedEmail = email,
            DetectedPhone = phone
        };
    }

}
