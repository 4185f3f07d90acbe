/*
 * Registers one file folder in its unit's registry, giving it the next sequential number and a
 * formatted registration number, and adds a second entry when the folder's category has an active
 * secondary registry. It opens its own transaction only when none is already open, so a caller's
 * surrounding transaction keeps control of commit. The steps run in order: load the folder,
 * validate petitioner data against the unit's directory, lock the unit's register, check for an
 * existing entry, allocate numbers, save, commit, then optionally stamp the PDFs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using LandeLor.Authenticator;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class RegistrationService : IRegistrationService
{
    public async Task<bool> TryRegisterFileFolderAsync(
    int fileFolderId,
    PetentDataDTO? PetentData,
    bool isDummy,
    bool applyPdfStamp)
    {
        // Stays null when the context is already in a transaction; only a transaction created here
        // is committed and disposed by this method.
        IDbContextTransaction? transaction = null;

        if (_dmsDB.Instance.Database.CurrentTransaction == null)
        {
            transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();
        }

        try
        {
            DmsFilesFolder? fileFolder = await _dmsDB.DmsFilesFolders
                .Include(f => f.Category)
                .Include(f => f.File)
                .FirstOrDefaultAsync(f => f.Id == fileFolderId);

            if (fileFolder == null)
                throw new Exception("Invalid FileFolder.");

            // Nullable Value throws InvalidOperationException when the folder has no unit, which
            // aborts before any register is touched.
            int unitId = fileFolder.UnitId!.Value;

            PetentDirectory registerDirectory = await PetentDirectory.LoadAsync(_authDirectory, unitId);
            registerDirectory.Validate(PetentData);

            // The lock is requested before the duplicate check and the number allocation that
            // follow.
            await LockRegisterUnitAsync(unitId);

            // Verify Duplicate Registration
            bool exists = await _dmsDB.DmsRegisters.AnyAsync(r => r.UnitId == unitId && r.FileFolderId == fileFolderId && r.SecoundaryRegisterId == null);

            // Repeated calls for an already registered folder succeed without a new number; the
            // early return still passes through finally, disposing an owned transaction without a
            // commit.
            if (exists)
                return true;

            DmsCategory? documentCategory = fileFolder.Category;
            // With no category, "N/A" is the type passed to both registry formats.
            string typeValue = documentCategory?.Abbreviation ?? "N/A";

            DateTime now = OraRomaniei();

            // Holds a single folder, so each loop below adds exactly one register row.
            List<DmsFilesFolder> registeredFolders = new() { fileFolder };

            DmsConfig dmsConfig = await _dmsDB.DmsConfigs.FirstOrDefaultAsync(c => c.UnitId == unitId) ?? throw new Exception("Register configuration not found.");

            // The number is taken before SaveChanges, inside the same transaction as the register
            // rows.
            int number = await GetAndIncrementRegisterNumberAsync(unitId);
            string regNo =
                FormatRegisterNumber(dmsConfig.RegistryFormat, typeValue, number);

            int registrationStatusId = await GetRequiredRegisterStatusIdAsync("IN_PROGRESS");

            foreach (DmsFilesFolder folder in registeredFolders)
            {
                _dmsDB.DmsRegisters.Add(new DmsRegister
                {
                    UnitId = unitId,
                    FileFolderId = folder.Id,
                    Number = number,
                    RegistrationNumber = regNo,
                    Year = now.Year,
                    Date = now,
                    PetentId = PetentData?.PetentId,
                    PetentType = PetentData?.PetentType,
                    PetentRepresentativeId = PetentData?.PetentRepresentativeId,
                    PetentOutgoingNumber = PetentData?.PetentOutgoingNumber,
                    DeadlineDays = PetentData?.DeadlineDays,
                    DeadlineDate = PetentData?.DeadlineDate,
                    PageCount = PetentData?.PageCount,
                    PetentObservations = PetentData?.PetentObservations,
                    IsDummy = isDummy,
                    StatusId = registrationStatusId
                });
            }

            // Optional category-based secondary registry
            if (documentCategory != null)
            {
                // Takes the first active secondary registry for the category; its counter is kept
                // separately, keyed by its Id.
                DmsSecondaryRegister? secondaryRegister = await _dmsDB.DmsSecondaryRegisters.FirstOrDefaultAsync(r => r.CategoryId == documentCategory.Id && r.IsActive);

                if (secondaryRegister != null)
                {
                    int secondaryNumber = await GetAndIncrementRegisterNumberAsync(unitId, secondaryRegister.Id);
                    string? secondaryRegNo = FormatRegisterNumber(secondaryRegister.RegistryFormat, typeValue, secondaryNumber);

                    foreach (DmsFilesFolder folder in registeredFolders)
                    {
                        _dmsDB.DmsRegisters.Add(new DmsRegister
                        {
                            UnitId = unitId,
                            FileFolderId = folder.Id,
                            SecoundaryRegisterId = secondaryRegister.Id,
                            Number = secondaryNumber,
                            RegistrationNumber = secondaryRegNo,
                            Year = now.Year,
                            Date = now,
                            PetentId = PetentData?.PetentId,
                            PetentType = PetentData?.PetentType,
                            PetentRepresentativeId = PetentData?.PetentRepresentativeId,
                            PetentOutgoingNumber = PetentData?.PetentOutgoingNumber,
                            DeadlineDays = PetentData?.DeadlineDays,
                            DeadlineDate = PetentData?.DeadlineDate,
                            PageCount = PetentData?.PageCount,
                            PetentObservations = PetentData?.PetentObservations,
                            IsDummy = isDummy,
                            StatusId = registrationStatusId
                        });
                    }
                }
            }

            // One save writes the primary row and any secondary row together.
            await _dmsDB.Instance.SaveChangesAsync();

            if (transaction != null)
                await transaction.CommitAsync();

            // Stamping runs after this method's own commit, so a stamping failure does not undo
            // the registration; inside a caller's transaction, nothing is committed yet at this
            // point.
            if (applyPdfStamp)
                await ApplyRegistrationNumberToPdfAsync(registeredFolders);


            return true;
        }
        finally
        {
            // Disposal without a commit happens when an exception escapes or on the duplicate
            // return.
            if (transaction != null)
                transaction.Dispose();
        }
    }
}
