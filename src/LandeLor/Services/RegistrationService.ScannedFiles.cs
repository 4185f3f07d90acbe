/*
 * Provides two operations over the document-management context. The first lists a unit's active
 * secondary registers. The second finalizes a scanned-file folder inside one database transaction:
 * it reads all of the folder's rows including soft-deleted ones, and finds or creates the
 * petitioner record from the tax number. For soft-deleted rows it clears metadata, removes the
 * remote blob and logs the deletion; for live rows it clears metadata and logs access. Pending
 * changes are then saved, the soft-deleted rows are bulk-deleted and the transaction commits, with
 * false returned after a rollback if that stage throws.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Constants;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;


namespace LandeLor.Services
{
    public partial class RegistrationService : IRegistrationService
    {
        /// <summary>
        /// Returns an empty list when the unit has no active registers; registers whose CategoryId
        /// matches no category are dropped by the inner join.
        /// </summary>
        public async Task<List<SecondaryRegisterDTO>> GetRegisters(int unitId)
        {
            // The join, unit filter and ordering are built as one query, so filtering and sorting
            // run in the database rather than in memory.
            var registers = await _dmsDB.DmsSecondaryRegisters
            .Join(
                _dmsDB.DmsCategories,
                r => r.CategoryId,
                c => c.Id,
                (r, c) => new { r, c }
            )
            .Where(x => x.c.UnitId == unitId && x.r.IsActive)
            .OrderBy(x => x.r.RegisterName)
            .Select(x => new SecondaryRegisterDTO
            {
                Id = x.r.Id,
                CategoryId = x.r.CategoryId,
                RegisterName = x.r.RegisterName,
                RegistryFormat = x.r.RegistryFormat,
                RegistryStartNumber = x.r.RegistryStartNumber,
                RegistryResetPolicy = x.r.RegistryResetPolicy,
                StampX = x.r.StampX,
                StampY = x.r.StampY,
                SkipSecondaryStamp = x.r.SkipSecondaryStamp
            })
            .ToListAsync();
            return registers;
        }

        /// <summary>
        /// Returns true only when the save, the bulk delete and the commit all succeed inside the
        /// transaction opened below.
        /// </summary>
        public async Task<bool> SaveScannedFilesAsync(int fileFolderId, PetentDataDTO PetentData, bool isDummy, bool applyPdfStamp)
        {
            // 1. Start transaction ثم اقرأ القيم داخل الـ transaction
            using var tx = await _dmsDB.Instance.Database.BeginTransactionAsync();

            // 2. اقرأ كل الـ files اللي متعلقين بالـ folder ده
            var newFolderFiles = _dmsDB.DmsFilesFolders
                .FromSqlRaw(@"SELECT * FROM dms_files_folder WHERE file_folder_id = {0}", fileFolderId)
                .IgnoreQueryFilters()
                .ToList();
            // 3. Get the owner ID
            var myFileFolderId = newFolderFiles.Where(x => x.DeletedDate == null).FirstOrDefault()?.ParentId;
            // The parent is taken from the first live row's ParentId; if the folder has no live
            // rows, parentFolder stays null and no access logs are written later.
            // IgnoreQueryFilters lets a soft-deleted parent still be found.
            var parentFolder = myFileFolderId == null ? null: await _dmsDB.DmsFilesFolders
                .Where(x => x.Id == myFileFolderId)
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync();

            DmsPetentDirectory? _petent = null;
            // int.Parse throws on a non-numeric or overflowing tax number; this runs before the
            // try block, so such input ends the method with an exception instead of a false
            // result.
            if (!string.IsNullOrEmpty(PetentData.TAX_NUMBER))
            {
                _petent = await GetPersonInfo(int.Parse(PetentData.TAX_NUMBER));
            }
            // A new directory entry is built only when a tax number was given but no existing
            // person matched it.
            if (!string.IsNullOrEmpty(PetentData.TAX_NUMBER) && _petent == null)
            {
                _petent = new DmsPetentDirectory()
                {
                    BIRTHPLACE = PetentData.BIRTHPLACE,
                    BIRTHDATE = PetentData.BIRTHDATE,
                    FAM_NAME = PetentData.FAM_NAME,
                    FIRST_NAME = PetentData.FIRST_NAME,
                    FATHER_NAME = PetentData.FATHER_NAME,
                    GENDER = PetentData.GENDER,
                    GENDER_NAME = PetentData.GENDER_NAME,
                    GOVERNORATE = PetentData.GOVERNORATE,
                    GOVERNORATE_NAME = PetentData.GOVERNORATE_NAME,
                    PERS_ID = PetentData.TAX_NUMBER != "" ? int.Parse(PetentData.TAX_NUMBER) : null,
                    MOTHER_NAME = PetentData.MOTHER_NAME,
                    NAT = PetentData.NATIONALITY_CODE,
                    NAT_CODE = PetentData.NATIONALITY_CODE,
                    NAT_NAME = PetentData.NATIONALITY_NAME,
                    NUM_S = PetentData.ID_SAMPLE,
                    PHONE = PetentData.PHONE,
                    PLACE = PetentData.WORK_PLACE,
                    POSITION = PetentData.JOB,
                    REL_MANAGE_GOV = PetentData.GOVERNORATE,
                    REL_MANAGE_GOV_NAME = PetentData.GOVERNORATE_NAME,
                    RELIGION = PetentData.RELIGION,
                    ADDRESS = PetentData.Address,
                    ADDRESS_INFO_DESCRIPTION = PetentData?.ADDRESS_INFO_DESCRIPTION,
                    EMAIL = PetentData.EMAIL,
                    MOBILE_NUM = PetentData.MOBILE,
                    HOME_TEL = PetentData.HOME_TEL,
                    BUILDING_NUMBER = int.TryParse(PetentData.BUILDING_NUMBER, out var BN) ? BN : 0,
                };
                // Only queued in the change tracker; it is inserted by the SaveChangesAsync call
                // near the end, within the same transaction.
                _dmsDB.DmsPetentDirectories.Add(_petent);

            }
            // 4. Begin processing files
            var config = await _dmsDB.DmsConfigs
                .FirstOrDefaultAsync();
            int countDeleted = 0;
            // Soft-deleted rows are processed first, and each gets its metadata cleanup, optional
            // blob removal and a deletion log entry.
            foreach (var file in newFolderFiles.Where(x => x.DeletedDate != null))
            {
                var ensureIndex = await CleanupMetadataRowsForFileAsync(tx, file.Id);
                // Blank paths, the "error_retrying" marker and paths starting with a C: or D:
                // drive letter are not treated as blob URLs. For example, "D:\scan.pdf" is
                // skipped, while a blob URL is deleted.
                if (!string.IsNullOrWhiteSpace(file.FilePath)
                    && file.FilePath != "error_retrying"
                    && !file.FilePath.StartsWith("C:", StringComparison.OrdinalIgnoreCase)
                    && !file.FilePath.StartsWith("D:", StringComparison.OrdinalIgnoreCase))
                {
                    // The blob deletion happens outside the database transaction, so a later
                    // rollback does not bring the blob back.
                    await _azureBlobService.TryEnsureConnectionAsync();
                    await _azureBlobService.DeleteBlobByUrlAsync(file.FilePath);
                }
                _dmsDB.DmsActivityLogs.Add(new DmsActivityLog
                {
                    UserId = (int)file.UserId,
                    UnitId = file.UnitId,
                    Action = "حذف ملف",
                    Description = $"تم حذف ملف بالعنوان {file.Name}",
                    ActionTime = DateTime.Now,
                    IsDeleted = false,
                    CreatedDate = DateTime.Now,
                    CreatedByUserId = file.UserId,
                    DocumentId= file.ParentId,
                    ActionType = ConstantsActionType.DocumentDeleted.Type,
                });
                countDeleted++;
            }
            // Live rows also get metadata cleanup before the path check, so a row without a
            // FilePath is still cleaned.
            foreach (var file in newFolderFiles.Where(x => x.DeletedDate == null))
            {
                var ensureIndex = await CleanupMetadataRowsForFileAsync(tx, file.Id);

                if (file == null || string.IsNullOrEmpty(file.FilePath))
                    continue; // تخطي الملفات اللي مافيهاش مسار

                // Uses the parent folder's unit and category; both arguments are null when no
                // parent folder was resolved.
                var defaultSecondary = await GetDefaultSecondaryRegisterAsync(
                    unitId: parentFolder?.UnitId,
                    categoryId: parentFolder?.CategoryId
                    );

                // An access log is written only when the parent folder was found; otherwise the
                // live file is processed without a log.
                if (parentFolder != null)
                {
                    _dmsDB.DmsActivityLogs.Add(new DmsActivityLog
                    {
                        UserId = (int)file.UserId,
                        UnitId = file.UnitId,
                        Action = ConstantsActionType.DocumentAccessed.Type,
                        Description = $"تم فتح ملف بالعنوان {file.Name}",
                        ActionTime = DateTime.Now,
                        IsDeleted = false,
                        CreatedDate = DateTime.Now,
                        ActionType = ConstantsActionType.FileDownload.Type,
                        CreatedByUserId = file.UserId,
                        DocumentId = file.ParentId
                    });
                }
            }
            // If saving, the delete or the commit fails, the transaction is rolled back and false
            // is returned.
            try
            {
                // Writes the queued petitioner and activity logs first. The following
                // ExecuteDeleteAsync runs as direct SQL outside the change tracker but on the same
                // open transaction, so both steps commit or roll back together.
                await _dmsDB.Instance.SaveChangesAsync();
                // 10. Delete the rows of the files deleted from the folder
                await _dmsDB.DmsFilesFolders
                    .Where(ff => ff.ParentId == fileFolderId && ff.DeletedDate != null)
                    .ExecuteDeleteAsync();
                await tx.CommitAsync();
            }catch(Exception ex)
            {
                // The exception is discarded and the caller only sees false, while the changes
                // made before the transaction started stay in place.
                tx.Rollback();
                return false;
            }

            return true;
        }
    }
}
