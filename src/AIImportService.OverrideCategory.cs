/*
 * Moves one AI import file to another category and rebuilds the data derived from it.
 * OverrideCategoryAsync first checks that the job belongs to the caller's unit and user and that
 * the file belongs to the job. It then loads the target category and its extra fields into a
 * CategoryMeta and remaps the file's stored AI metadata rows with BuildExtraFieldsFromAI. It
 * validates the result, replaces the job's meta rows with one serialized record, and writes
 * everything in a single SaveChangesAsync call. GetCategoriesMetaAsync builds the same
 * CategoryMeta shape for several categories at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

using LandeLor.Interfaces;

using LandeLor.Models.DocumentManageement;

using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.AcroForms;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Pdf.Security;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DWord = DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;

public partial class AIImportService : IAIImportService
{
    /// <summary>
    /// Runs two queries, for categories and then for their extra fields, and joins them in memory.
    /// Ids outside the unit or not found are dropped without error, and an empty categoryIds list
    /// gives an empty result.
    /// </summary>
    private async Task<List<CategoryMeta>> GetCategoriesMetaAsync(int unitId, List<int> categoryIds)
    {
        var categories = await _dmsDB.DmsCategories.AsNoTracking()
            .Where(c => c.UnitId == unitId && categoryIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToListAsync();

        // Fields with no CategoryId are skipped, and a null TypeCode becomes 1, the same default
        // OverrideCategoryAsync uses.
        var extras = await _dmsDB.DmsExtraFields.AsNoTracking()
            .Where(e => e.UnitId == unitId && e.CategoryId.HasValue && categoryIds.Contains(e.CategoryId.Value))
            .Select(e => new { CategoryId = e.CategoryId.Value, e.Id, e.Name, TypeCode = e.TypeCode ?? 1 })
            .ToListAsync();

        // A category with no matching extras still appears, with an empty ExtraFields list.
        return categories.Select(c => new CategoryMeta
        {
            Id         = c.Id,
            Name       = c.Name,
            ExtraFields = extras.Where(e => e.CategoryId == c.Id)
                                .Select(e => new CategoryExtraField { Id = e.Id, Name = e.Name, TypeCode = e.TypeCode })
                                .ToList()
        }).ToList();
    }

    /// <summary>
    /// Every lookup or ownership failure throws before any entity is changed, so a failed call
    /// writes nothing.
    /// </summary>
    public async Task OverrideCategoryAsync(int jobId, int unitId, int userId, AIImportOverrideCategoryRequest req)
    {
        var job = await _dmsDB.DmsAiimportJobs.FindAsync(jobId)
            ?? throw new KeyNotFoundException("Import job not found.");
        // Both unit and user must match; a job in the right unit but owned by another user is
        // refused.
        if (job.UnitId != unitId || job.UserId != userId)
            throw new UnauthorizedAccessException("Access denied.");

        var file = await _dmsDB.DmsAiimportFiles.FindAsync(req.FileId)
            ?? throw new KeyNotFoundException("Import file not found.");
        // The file is found by id alone, so this check is what ties it to the job.
        if (file.JobId != jobId)
            throw new UnauthorizedAccessException("File does not belong to this job.");

        var category = await _dmsDB.DmsCategories.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == req.CategoryId && c.UnitId == unitId)
            ?? throw new KeyNotFoundException("Category not found.");

        var extraFields = await _dmsDB.DmsExtraFields.AsNoTracking()
            .Where(e => e.UnitId == unitId && e.CategoryId == req.CategoryId)
            .Select(e => new { e.Id, e.Name, TypeCode = e.TypeCode ?? 1 })
            .ToListAsync();

        var meta = new CategoryMeta
        {
            Id          = category.Id,
            Name        = category.Name,
            ExtraFields = extraFields.Select(e => new CategoryExtraField { Id = e.Id, Name = e.Name, TypeCode = e.TypeCode }).ToList()
        };

        // These rows hold the extracted values and are kept, so a later override remaps them again.
        var metadataLines = await _dmsDB.DmsAiimportFileMetadata
            .Where(m => m.FileId == req.FileId)
            .ToListAsync();

        // MetaKey becomes the field name, which the mapping step matches against the category's
        // extra fields.
        var aiFields = metadataLines
            .Select(m => new AIImportAiField { Name = m.MetaKey, Value = m.MetaValue, Confidence = m.Confidence })
            .ToList();

        // The same mapped list goes to validation and into the serialized job meta, so both see
        // identical values.
        var mapped = BuildExtraFieldsFromAI(aiFields, meta);

        // Run validation against the new category so validationOk is accurate
        var issues = await ValidateFieldsAsync(unitId, new FieldValidateRequest
        {
            CategoryId    = req.CategoryId,
            ExtraFields   = mapped,
            ExistingDocId = null
        });

        file.CategoryId   = req.CategoryId;
        // Only issues whose Type is exactly "Error" fail validation; any other type, or no issues
        // at all, leaves ValidationOk true.
        file.ValidationOk = !issues.Any(i => i.Type == "Error");
        // Clears any error left on the file by an earlier run.
        file.Error        = null;

        // Replace jobmeta: clear all then write the finalized extra fields
        var existingMeta = await _dmsDB.DmsAiimportJobMeta.Where(j => j.JobId == jobId).ToListAsync();
        // Removes every meta row of the job, not only rows tied to this file.
        foreach (var m in existingMeta)
            _dmsDB.DmsAiimportJobMeta.Remove(m);

        // The JSON uses the lowercase property names categoryId, categoryName and extraFields,
        // taken from the anonymous type.
        _dmsDB.DmsAiimportJobMeta.Add(new DmsAiimportJobMetum
        {
            UnitId      = unitId,
            JobId       = jobId,
            CategoryId  = req.CategoryId,
            ExtraFields = JsonSerializer.Serialize(new
            {
                categoryId   = req.CategoryId,
                categoryName = category.Name,
                extraFields  = mapped
            }),
            CreatedOn = DateTime.Now,
            CreatedBy = userId
        });

        // The file update, the removals and the new meta row are all sent in this one call.
        await _dmsDB.SaveChangesAsync();
    }

    /// <summary>
    /// Holds a category's id, name and extra field definitions, used as the target for mapping AI
    /// fields.
    /// </summary>
    private sealed class CategoryMeta
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<CategoryExtraField> ExtraFields { get; set; } = new();
    }
}
