/*
 * Reads and writes the information record and the ordered list of standard forms attached to a
 * document category, using the database context for rows and the document-management service for
 * folders, uploads, deletion and download links. Reads load the info row and the forms separately,
 * then merge them into one DTO, resolving a download URL for each form. Adding a form first builds
 * a three-level folder chain, uploads the file into the last folder, and only then inserts the
 * form row pointing at the uploaded item. Deleting removes the row first and then tries to remove
 * the stored item, ignoring failures there. Any URL lookup that fails yields a null link rather
 * than an error.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.InteropServices;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using IxroNex.Models;
using IxroNex.Models.DocumentManageement;


namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
    }
    public class CategoryInfoService:ICategoryInfoService
    {
        /// <summary>
        /// Entity sets are queried directly, but saves go through its Instance property.
        /// </summary>
        private readonly IApplicationDbContext _db;
        private readonly IDocumentManagementServices _docs;

        public CategoryInfoService(IApplicationDbContext db, IDocumentManagementServices docs)
        {
            _db = db;
            _docs = docs;
        }

        /// <summary>
        /// Returns null only when the category has neither an info row nor any forms; a category
        /// with forms but no info row still gets a DTO.
        /// </summary>
        public async Task<CategoryInfoDto?> GetCategoryInfoAsync(int categoryId)
        {
            var info = await _db.DmsCategoryInfos.AsNoTracking().FirstOrDefaultAsync(x => x.CategoryId == categoryId);
            var forms = await _db.DmsCategoryStandardForms.AsNoTracking()
                .Where(f => f.CategoryId == categoryId)
                .OrderBy(f => f.SortOrder)
                .ToListAsync();

            if (info == null && !forms.Any())
                return null; // hide category or not visible

            // With no info row, only CategoryId is set, so Id and the text and flag fields keep
            // their defaults.
            var dto = info == null ? new CategoryInfoDto { CategoryId = categoryId } : MapToDto(info);
            dto.StandardForms = await MapFormsAsync(forms);
            return dto;
        }

        public async Task<CategoryInfoDto> SaveCategoryInfoAsync(int categoryId, CategoryInfoDto dto)
        {
            // Queried without AsNoTracking so the field assignments below are tracked and written
            // by SaveChangesAsync.
            var existing = await _db.DmsCategoryInfos.FirstOrDefaultAsync(x => x.CategoryId == categoryId);

            if (existing == null)
            {
                existing = new DmsCategoryInfo { CategoryId = categoryId };
                _db.DmsCategoryInfos.Add(existing);
            }

            // Update fields
            existing.InfoText = dto.InfoText;
            existing.Schedule = dto.Schedule;
            existing.Address = dto.Address;
            existing.EmailAddress = dto.EmailAddress;
            existing.EmailSubject = dto.EmailSubject;
            existing.EmailTemplate = dto.EmailTemplate;
            existing.RequiredDocuments = dto.RequiredDocuments;
            existing.HasOnlineSubmission = dto.HasOnlineSubmission;
            existing.HasPhysicalSubmission = dto.HasPhysicalSubmission;
            existing.HasEmailSubmission = dto.HasEmailSubmission;
            existing.HasDocuboxSubmission = dto.HasDocuboxSubmission;

            // For a newly added row this save assigns its Id, which MapToDto then copies into the
            // returned DTO.
            await _db.Instance.SaveChangesAsync();

            // Return updated dto (with standard forms)
            var forms = await _db.DmsCategoryStandardForms.AsNoTracking()
                .Where(f => f.CategoryId == categoryId)
                .OrderBy(f => f.SortOrder)
                .ToListAsync();

            var result = MapToDto(existing);
            result.StandardForms = await MapFormsAsync(forms);

            return result;
        }

        /// <summary>
        /// Add standard form: upload file and persist DmsCategoryStandardForm with assigned FileFolderId.
        /// This method will upload the physical file using DocumentManagementServices and then create an associated row
        /// in DmsFilesFolder (the FileFolderId) via IDocumentManagementServices.UploadFilesToAzure, then insert the form row.
        /// </summary>
        public async Task<CategoryStandardFormDto> AddStandardFormAsync(int categoryId, string name, IFormFile file, int unitId, int userId)
        {
            // 1) Build folder structure: System -> Cereri tip -> {CATEGORY_NAME}
            string safeCategoryName;
            { var category = await _db.DmsCategories.FirstOrDefaultAsync(c => c.Id == categoryId);
                // Falls back to a generated name when the category row does not exist or its name
                // is null.
                var categoryName = category?.Name ?? $"Categoria_{categoryId}";
                // Sanitize for Windows (remove forbidden characters and trim)
                var forbidden = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
                // Each forbidden character becomes an underscore and the result is trimmed, so
                // "A/B: C " becomes "A_B_ C".
                safeCategoryName = new string(categoryName.Select(ch => forbidden.Contains(ch) ? '_' : ch).ToArray()).Trim();
                // Covers names that are empty or only whitespace, which trim to an empty string.
                if (string.IsNullOrEmpty(safeCategoryName))
                    safeCategoryName = $"Categoria_{categoryId}";
            }

            // Each call passes the previous folder's Id as parent, so these three must run in this
            // order to get System, then Cereri tip, then the category folder.
            var systemFolder = await _docs.GetOrCreateFolderAsync(unitId, userId, "System");
            var cereriTipFolder = await _docs.GetOrCreateFolderAsync(unitId, userId, "Cereri tip", systemFolder.Id);
            var categoryFolder = await _docs.GetOrCreateFolderAsync(unitId, userId, safeCategoryName, cereriTipFolder.Id);

            var folderId = categoryFolder.Id;

            // 2) Upload the file to DMS using DocumentManagementServices.UploadFilesToAzure
            //    The service constructs a DmsFilesFolder record for the uploaded file (with FileId).
            //    UploadFilesToAzure expects List<FormFileLikeDTO>, convert IFormFile -> FormFileLikeDTO
            // Convert posted IFormFile to in-memory FormFileLikeDTO to avoid stream lifetime issues.
            await using var ms = new MemoryStream();
            // The whole upload is buffered in memory, and its bytes are copied into the DTO before
            // the stream is disposed at method end.
            await file.CopyToAsync(ms);
            var fileDto = new FormFileLikeDTO
            {
                FileBytes = ms.ToArray(),
                Name = file.FileName,
                FileName = file.FileName,
                ContentType = file.ContentType,
                Length = file.Length
            };

            // Only the second tuple value, the id of the stored item, is kept; it links the form
            // row to the uploaded file.
            var (_, fileFolderId) = await _docs.UploadFilesToAzure(folderId, userId, new List<FormFileLikeDTO> { fileDto }, categoryId);

            // 3) Persist the standard form record
            var maxOrder = await _db.DmsCategoryStandardForms
                .Where(f => f.CategoryId == categoryId)
                .Select(f => (int?)f.SortOrder)
                .MaxAsync() ?? -10;

            // Sort orders step by 10: with no forms the max query yields null, so -10 + 10 = 0; if
            // the current max is 20 the new form gets 30.
            var entity = new DmsCategoryStandardForm
            {
                CategoryId = categoryId,
                Name = name,
                FileFolderId = fileFolderId,
                SortOrder = maxOrder + 10
            };

            _db.DmsCategoryStandardForms.Add(entity);
            // Saving assigns entity.Id, which is needed for the returned DTO.
            await _db.Instance.SaveChangesAsync();

            // 4) Build DTO and attempt to resolve a download URL via DocumentManagementServices (best-effort)
            string? fileUrl = await GetFileUrlAsync(fileFolderId);

            return new CategoryStandardFormDto
            {
                Id = entity.Id,
                CategoryId = categoryId,
                Name = entity.Name,
                FileFolderId = entity.FileFolderId,
                SortOrder = entity.SortOrder,
                FileUrl = fileUrl
            };
        }

        /// <summary>
        /// Matching on both ids means a form id belonging to another category throws
        /// KeyNotFoundException instead of deleting.
        /// </summary>
        public async Task DeleteStandardFormAsync(int categoryId, int formId)
        {
            var entity = await _db.DmsCategoryStandardForms
                .FirstOrDefaultAsync(f => f.Id == formId && f.CategoryId == categoryId) ?? throw new KeyNotFoundException($"Standard form {formId} not found for category {categoryId}.");

            var fileFolderId = entity.FileFolderId;

            // The row is removed and saved before touching storage, so a storage failure cannot
            // leave a form row pointing at a deleted item.
            _db.DmsCategoryStandardForms.Remove(entity);
            await _db.Instance.SaveChangesAsync();

            // Best-effort: delete the associated file/folder in DMS
            if (fileFolderId.HasValue)
            {
                try
                {
                    // Any exception here is swallowed, so the stored item may remain while the
                    // method still completes normally.
                    await _docs.DeleteFilesOrFolders(fileFolderId.Value);
                }
                catch
                {
                    // ignore deletion errors here
                }
            }
        }

        /// <summary>
        /// Unlike GetCategoryInfoAsync, this returns null whenever the info row is missing, even if
        /// forms exist.
        /// </summary>
        public async Task<CategoryInfoDto?> GetPublicCategoryInfoAsync(int categoryId)
        {
            var info = await _db.DmsCategoryInfos.AsNoTracking().FirstOrDefaultAsync(x => x.CategoryId == categoryId);
            if (info == null) return null;
            var forms = await _db.DmsCategoryStandardForms.AsNoTracking()
                .Where(f => f.CategoryId == categoryId)
                .OrderBy(f => f.SortOrder)
                .ToListAsync();
            var dto = MapToDto(info);
            dto.StandardForms = await MapFormsAsync(forms);
            return dto;
        }

        /// <summary>
        /// StandardForms is left unset here; every caller assigns it afterwards from MapFormsAsync.
        /// </summary>
        private static CategoryInfoDto MapToDto(DmsCategoryInfo info) => new()
        {
            Id = info.Id,
            CategoryId = info.CategoryId,
            InfoText = info.InfoText,
            Schedule = info.Schedule,
            Address = info.Address,
            EmailAddress = info.EmailAddress,
            EmailSubject = info.EmailSubject,
            EmailTemplate = info.EmailTemplate,
            RequiredDocuments = info.RequiredDocuments,
            HasOnlineSubmission = info.HasOnlineSubmission,
            HasPhysicalSubmission = info.HasPhysicalSubmission,
            HasEmailSubmission = info.HasEmailSubmission,
            HasDocuboxSubmission = info.HasDocuboxSubmission
        };

        /// <summary>
        /// Keeps the input order, so the caller's SortOrder ordering carries into the result; each
        /// form costs one query plus one service call, run one after another.
        /// </summary>
        private async Task<List<CategoryStandardFormDto>> MapFormsAsync(List<DmsCategoryStandardForm> forms)
        {
            var result = new List<CategoryStandardFormDto>();
            foreach (var f in forms)
            {
                // Try to resolve a temporary download URL from DocumentManagementServices (best-effort)
                string? fileUrl = await GetFileUrlAsync(f.FileFolderId);

                result.Add(new CategoryStandardFormDto
                {
                    Id = f.Id,
                    CategoryId = f.CategoryId,
                    Name = f.Name,
                    FileFolderId = f.FileFolderId,
                    SortOrder = f.SortOrder,
                    FileUrl = fileUrl
                });
            }

            return result;
        }

        /// <summary>
        /// Returns null when no id is given, the row is missing, the row has no FileId, or the URL
        /// call throws.
        /// </summary>
        private async Task<string?> GetFileUrlAsync(int? fileFolderId)
        {
            if (!fileFolderId.HasValue) return null;

            // Projects only FileId so the lookup reads a single column.
            var ff = await _db.DmsFilesFolders.AsNoTracking()
                .Where(f => f.Id == fileFolderId.Value)
                .Select(f => new { f.FileId })
                .FirstOrDefaultAsync();
            if (ff == null || !ff.FileId.HasValue) return null;

            try
            {
                return await _docs.GetFileDownloadUrl(ff.FileId.Value);
            }
            catch
            {
                return null;
            }
        }
    }
}
