/*
 * Reads AI import data for a unit from the _dmsDB context, with every query run as a no-tracking
 * read. GetAIJobStatusAsync loads one job, then its files, then their metadata rows, and joins
 * them in memory into a status response. BuildCategoriesMetaAsync runs separate queries for a
 * unit's categories, shortcuts, fields, folders, unit, departments and default values. It then
 * composes one CategoryMeta per category from in-memory lookups.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using static LandeLor.Service.Service;

namespace LandeLor.Service
{
    /// <summary>
    /// Service principal d'analyse et génération de données via IA.
    /// </summary>
    public partial class AIImportService : IAIImportService
    {
        /// <summary>
        /// One entry per DmsDocuments row of the unit. It bundles the category's first shortcut,
        /// the folder, unit and department names resolved through that shortcut's ids, its
        /// normalized fields, and the default values at field and document level.
        /// </summary>
        private sealed record CategoryMeta(
           int Id,
           string Name,
           DmsShortcut? Shortcut,
           string? FolderName,
           string? UnitName,
           string? DepartementName,
           List<DmsDocumentsField> Fields,
           List<DmsDefaultValue> DefaultByField,
           List<DmsDefaultValue> DefaultDoc
       );

        /// <summary>
        /// Statut d'import IA pour un job donné.
        /// </summary>
        public async Task<AIImportJobStatusResponse?> GetAIJobStatusAsync(int jobId, int unitId, int userId)
        {
            // The job is matched on unitId and userId as well as jobId, so a job belonging to
            // another unit or user returns null exactly like a missing one.
            var job = await _dmsDB.DmsAiimportJobs.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == jobId && x.UnitId == unitId && x.UserId == userId);

            if (job == null) return null;

            // Files are ordered by Id, so the Files list in the response comes back in a stable
            // order.
            var files = await _dmsDB.DmsAiimportFiles.AsNoTracking()
                .Where(x => x.JobId == job.Id)
                .OrderBy(x => x.Id)
                .ToListAsync();

            // These ids become the IN filter of the metadata query; a job with no files yields no
            // metadata rows.
            var fileIds = files.Select(x => x.Id).ToList();

            // Métadonnées
            var metaRows = await _dmsDB.DmsAiimportFileMetadata.AsNoTracking()
                .Where(m => fileIds.Contains(m.ImportFileId))
                .ToListAsync();

            // Files that have no metadata rows get no key in this dictionary, which the lookup
            // inside the projection handles.
            var metaByFile = metaRows
                .GroupBy(m => m.ImportFileId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var fileFolderIds = files
                .Where(x => x.FileFolderId.HasValue && x.FileFolderId.Value > 0)
                .Select(x => x.FileFolderId!.Value)
                .Distinct()
                .ToList();

            var fileIdByFileFolderId = new Dictionary<int, int>();
            if (fileFolderIds.Count > 0)
            {
                fileIdByFileFolderId = await _dmsDB.DmsFilesFolders.AsNoTracking()
                    .Where(ff => fileFolderIds.Contains(ff.Id) && ff.FileId != null)
                    .Select(ff => new { FileFolderId = ff.Id, FileId = ff.FileId!.Value })
                    .ToDictionaryAsync(x => x.FileFolderId, x => x.FileId);
            }

            return new AIImportJobStatusResponse
            {
                JobId = job.Id,
                UnitId = job.UnitId,
                UserId = job.UserId,
                Status = job.Status,
                CreatedAt = job.CreatedAt,
                FinishedAt = job.FinishedAt,
                Prompt = job.Prompt,
                ErrorMessage = job.ErrorMessage,
                Files = files.Select(f =>
                {
                    // TryGetValue leaves metaList null for a file without metadata; the next line
                    // swaps it for an empty list, so Metadata is empty rather than null.
                    metaByFile.TryGetValue(f.Id, out var metaList);
                    metaList ??= new();

                    return new AIImportFileStatusDto
                    {
                        FileId = f.Id,
                        FileName = f.FileName,
                        FileType = f.FileType,
                        Status = f.Status,
                        CreatedAt = f.CreatedAt,
                        Error = f.ErrorMessage,
                        FileFolderId = f.FileFolderId,
                        Metadata = metaList.Select(m => new AIImportFileMetadataDto
                        {
                            Name = m.FileName,
                            Type = m.FileType,
                            Value = m.FileValue,
                            Obligatoire = m.Obligatoire,
                        }).ToList()
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// Returns the categories in the order the first query yields them. Every lookup below is
        /// built from query results already in memory, and the final Select runs no further
        /// queries.
        /// </summary>
        private async Task<List<CategoryMeta>> BuildCategoriesMetaAsync(int unitId)
        {
            // Categories are the unit's DmsDocuments rows; their ids limit both the fields query
            // and the document-level defaults query.
            var catsRaw = await _dmsDB.DmsDocuments.AsNoTracking()
                .Where(d => d.UnitId == unitId)
                .Select(d => new { d.Id, d.DocumentName })
                .ToListAsync();

            var categoryIds = catsRaw.Select(c => c.Id).ToList();

            // 1) Shortcuts
            var shortcutRaw = await (
                from sdoc in _dmsDB.DmsShortcutsDocuments.AsNoTracking()
                join cat in _dmsDB.DmsDocuments.AsNoTracking() on sdoc.DocumentId equals cat.Id
                join sc in _dmsDB.DmsShortcuts.AsNoTracking() on sdoc.ShortcutId equals sc.Id
                where cat.UnitId == unitId
                select new { DocumentId = cat.Id, Shortcut = sc }
            ).ToListAsync();

            // 2) Fields
            var fieldsRaw = await (
                from f in _dmsDB.DmsDocumentsFields.AsNoTracking()
                join st in _dmsDB.DmsShortcutsTypes.AsNoTracking() on f.FileTypeId equals st.Id into stGroup
                from st in stGroup.DefaultIfEmpty()
                where f.DocumentId != null && categoryIds.Contains((int)f.DocumentId)
                select new
                {
                    // The where clause already excludes a null DocumentId, so this cast never sees
                    // null; the left join keeps fields that have no matching shortcut type.
                    DocumentId = (int)f.DocumentId!,
                    Field = f,
                    FieldFileTypeName = st != null ? st.FileTypeName : null
                }
            ).ToListAsync();

            // 3) FolderName
            var folderRaw = await _dmsDB.DmsFolders.AsNoTracking()
                .Where(f => f.UnitId == unitId)
                .Select(f => new { f.Id, f.FolderName })
                .ToListAsync();

            // Grouping by Id and taking the first name means duplicate rows cannot make
            // ToDictionary throw on a repeated key.
            var folderById = folderRaw
                .GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().FolderName);

            // 4) UnitName
            var unitRaw = await _dmsDB.Units.AsNoTracking()
                .Where(u => u.Id == unitId)
                .Select(u => new { u.Id, u.UnitName })
                .ToListAsync();

            // Only the requested unit is loaded, so a shortcut whose UnitId points elsewhere ends
            // up with a null UnitName.
            var unitById = unitRaw
                .GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().UnitName);

            // 5) DepartementName
            var depRaw = await _dmsDB.DmsDepartements.AsNoTracking()
                .Where(d => d.UnitId == unitId)
                .Select(d => new { d.Id, d.DepartementName })
                .ToListAsync();

            // Departments are limited to the unit, as folders are, so shortcut ids outside the
            // unit resolve to null names.
            var depById = depRaw
                .GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().DepartementName);

            // 6) Default values par Field
            var fieldIds = fieldsRaw.Select(x => x.Field.Id).ToList();

            // A FieldId of 0 marks a document-level default; those rows are excluded here and
            // picked up by the next query through DocumentIds.
            var defValuesByField = await _dmsDB.DmsDefaultValues.AsNoTracking()
                .Where(dv => dv.FieldId != 0 && fieldIds.Contains(dv.FieldId))
                .ToListAsync();

            // 7) Default values document-level
            var defValuesDoc = await _dmsDB.DmsDefaultValues.AsNoTracking()
                .Where(dv => dv.FieldId == 0 && dv.DocumentIds != null && categoryIds.Contains((int)dv.DocumentIds))
                .ToListAsync();

            // ------------------------
            // Composition finale en mémoire
            // ------------------------
            var shortByDoc = shortcutRaw.ToLookup(x => x.DocumentId, x => x.Shortcut);
            // Indexing an ILookup with a missing key returns an empty sequence. Categories without
            // shortcuts, fields or defaults therefore get null or empty values and no exception.
            var fieldsByDoc = fieldsRaw.ToLookup(x => x.DocumentId, x => x);
            var defByFieldMap = defValuesByField.ToLookup(dv => dv.FieldId, dv => dv);
            var defByDocMap = defValuesDoc.ToLookup(dv => dv.DocumentIds, dv => dv);

            return catsRaw.Select(c =>
            {
                // When several shortcuts link to a category, only the first in query order is
                // kept; with none, shortcut is null and all three names stay null.
                var shortcut = shortByDoc[c.Id].FirstOrDefault();

                string? folderName = null;
                // An id with no match leaves folderName null, because TryGetValue writes the
                // default value to its out argument.
                if (shortcut?.FolderId != null) folderById.TryGetValue(shortcut.FolderId.Value, out folderName);

                string? unitName = null;
                if (shortcut?.UnitId != null) unitById.TryGetValue(shortcut.UnitId.Value, out unitName);

                string? depName = null;
                if (shortcut?.DepartementId != null) depById.TryGetValue(shortcut.DepartementId.Value, out depName);

                var fields = fieldsByDoc[c.Id]
	                .OrderBy(x => x.Field.Id)
	                .Select(x =>
	                {
	                    var f = x.Field;
	                    // A null FieldType becomes an empty string, and trimming plus upper-casing
	                    // makes " r " count as "R".
	                    var raw = (f.FieldType ?? "").Trim().ToUpperInvariant();

	                    // FieldTypeId : nouvelle colonne si dispo, sinon rétro-compat Q/R
	                    var typeId = f.FieldTypeId ?? (raw == "R" ? 2 : 1);

	                    // FieldQuestion : descriptif, sinon fallback colonne Question
	                    var question = !string.IsNullOrWhiteSpace(f.FieldQuestion)
		                    ? f.FieldQuestion
		                    : f.Question;

	                    // The with expression returns a modified copy, so the queried field object
	                    // is not changed.
	                    return f with
	                    {
		                    FieldTypeId = typeId,
		                    FieldQuestion = question
	                    };
	                })
           .ToList();

                // DefaultByField collects the defaults of each field in field-id order. DefaultDoc
                // holds the document-level defaults whose DocumentIds equals this category's id.
                return new CategoryMeta(
                    Id: c.Id,
                    Name: c.DocumentName,
                    Shortcut: shortcut,
                    FolderName: folderName,
                    UnitName: unitName,
                    DepartementName: depName,
                    Fields: fields,
                    DefaultByField: fields.SelectMany(f => defByFieldMap[f.Id]).ToList(),
                    DefaultDoc: defByDocMap[c.Id].ToList()
                );
            }).ToList();
        }
    }
}
