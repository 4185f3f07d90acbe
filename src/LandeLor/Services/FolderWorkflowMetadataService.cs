/*
 * Lets a user give a folder the category and metadata values of one of its files before the folder
 * is sent on a workflow. GetSelection loads the folder through GetFolder, which also checks the
 * user's rights, then lists the folder's current files. Apply repeats that selection and refuses
 * if the folder already has a category and values, or if it is in an active flow. It then replaces
 * the folder's values with copies of the chosen file's values, sets the folder's category and
 * write time, and saves once.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class FolderWorkflowMetadataService
    {
        private readonly IApplicationDbContext _db;
        private readonly IPermissionsService _permissions;
        private readonly IWorkFlowService _workflow;

        public FolderWorkflowMetadataService(IApplicationDbContext db, IPermissionsService permissions, IWorkFlowService workflow)
        {
            _db = db;
            _permissions = permissions;
            _workflow = workflow;
        }

        /// <summary>
        /// Throws ArgumentException when no current, undeleted folder with this id exists in the
        /// unit. Throws SecurityException when the user is neither owner nor allowed to send
        /// workflows; a null CanSendWorkflow counts as not allowed.
        /// </summary>
        private async Task<DmsFilesFolder> GetFolder(int folderId, int unitId, int userId)
        {
            DmsFilesFolder folder = await _db.DmsFilesFolders.FirstOrDefaultAsync(f => f.Id == folderId && f.UnitId == unitId && f.IsFolder == true && f.DeletedDate == null && f.IsCurrentVersion == true) ?? throw new ArgumentException("Folderul nu există.");

            FilePermissionEffectiveDTO rights = await _permissions.GetEffectivePermissions(folderId, userId);

            if (!rights.IsOwner && !rights.CanSendWorkflow.GetValueOrDefault())
            {
                throw new System.Security.SecurityException("Nu ai dreptul să trimiți acest folder pe flux.");
            }

            return folder;
        }

        /// <summary>
        /// The folder's files a user may take the category and metadata from: a file can be
        /// chosen when it has a category. The folder needs a choice until it has both a category
        /// and metadata values.
        /// </summary>
        public async Task<FolderWorkflowMetadataSelection> GetSelection(int folderId, int unitId, int userId)
        {
            DmsFilesFolder folder = await GetFolder(folderId, unitId, userId);
            // Counts any value row of the folder in the unit, whatever field or category it
            // belongs to.
            bool hasValues = await _db.DmsExtraFieldValues.AnyAsync(v => v.FileFolderId == folderId && v.UnitId == unitId);
            // Each file gets its category name and its value count through subqueries, and a path
            // of folder name plus file name. Only files with a category are selectable, even when
            // their value count is zero.
            List<FolderWorkflowMetadataFile> files = await _db.DmsFilesFolders
                .Where(f => f.ParentId == folderId && f.UnitId == unitId && f.IsFolder != true && f.DeletedDate == null && f.IsCurrentVersion == true)
                .OrderBy(f => f.Name)
                .Select(f => new FolderWorkflowMetadataFile(f.Id, f.Name ?? "", folder.Name + "/" + f.Name, f.CategoryId,
                    _db.DmsCategories.Where(c => c.Id == f.CategoryId).Select(c => c.Name).FirstOrDefault(),
                    _db.DmsExtraFieldValues.Count(v => v.FileFolderId == f.Id && v.UnitId == unitId), f.CategoryId != null))
                .ToListAsync();
            // NeedsSelection is true when either part is missing. A folder with a category but no
            // values still needs a choice.
            return new FolderWorkflowMetadataSelection(folderId, folder.Name ?? "", folder.CategoryId == null || !hasValues, files);
        }

        public async Task<FolderWorkflowMetadataFile> Apply(int folderId, int sourceFileFolderId, int unitId, int userId)
        {
            FolderWorkflowMetadataSelection selection = await GetSelection(folderId, unitId, userId);

            if (!selection.NeedsSelection)
            {
                throw new InvalidOperationException("Folderul are deja categorie și metadate. Redeschide trimiterea pe flux.");
            }

            // The chosen id must be one of this folder's listed files and must have a category;
            // any other id gives ArgumentException.
            FolderWorkflowMetadataFile source = selection.Files.SingleOrDefault(f => f.Id == sourceFileFolderId && f.CanSelect)
                ?? throw new ArgumentException("Alege un fișier cu categorie din acest folder.");

            bool isInFlow = await _workflow.IsFileInActiveFlow(folderId);
            if (isInFlow)
            {
                throw new InvalidOperationException("Folderul este deja pe un flux activ.");
            }

            // The folder is loaded again, which repeats the rights check, so that the category and
            // time set below go to this loaded entity.
            DmsFilesFolder folder = await GetFolder(folderId, unitId, userId);

            // Read without tracking so the rows are only used as sources for new copies. The join
            // keeps just values whose field belongs to the source's category in this unit, so
            // values of other fields are not copied.
            List<DmsExtraFieldValue> targetValues = await _db.DmsExtraFieldValues
                .AsNoTracking()
                .Join(_db.DmsExtraFields, value => value.ExtraFieldId, field => field.Id, (value, field) => new { value, field })
                .Where(x => x.value.FileFolderId == sourceFileFolderId && x.value.UnitId == unitId && x.field.UnitId == unitId && x.field.CategoryId == source.CategoryId)
                .Select(x => x.value)
                .ToListAsync();

            List<DmsExtraFieldValue> existingValues = await _db.DmsExtraFieldValues.Where(v => v.FileFolderId == folderId && v.UnitId == unitId)
                .ToListAsync();

            // All old values are removed, not merged, so the folder ends up with exactly the
            // copied set; removal and inserts reach the database in the single save below.
            _db.DmsExtraFieldValues.RemoveRange(existingValues);

            foreach (DmsExtraFieldValue value in targetValues)
            {
                _db.DmsExtraFieldValues.Add(new DmsExtraFieldValue
                {
                    UnitId = unitId,
                    FileFolderId = folderId,
                    ExtraFieldId = value.ExtraFieldId,
                    StringValue = value.StringValue,
                    NumberValue = value.NumberValue,
                    IntValue = value.IntValue,
                    BooleanValue = value.BooleanValue,
                    DateTimeValue = value.DateTimeValue
                });
            }

            folder.CategoryId = source.CategoryId;
            // Stored as Bucharest local time, not UTC.
            folder.LastWriteTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Bucharest"));

            await _db.Instance.SaveChangesAsync();

            // Returns the file entry as listed before the copy.
            return source;
        }
    }
}
