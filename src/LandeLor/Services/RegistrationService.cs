/*
 * Records a file folder in a secondary register by adding a new register row with a freshly
 * numbered registration number. The row copies petitioner, deadline, page-count, dummy and status
 * data from the file's latest primary register entry. The method joins a caller's open transaction
 * if one exists; otherwise it opens, commits and disposes its own. If the same unit, file and
 * secondary register already have an entry, it returns false instead of adding a duplicate. After
 * saving, the file's PDF is updated through the shared PDF helper.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using iText.Kernel.Pdf;
using SyviTecDB.Models.ContextGeneral;
using System.Security.Cryptography;

namespace LandeLor.Services
{
    public partial class RegistrationService : IRegistrationService
    {
        /// <summary>
        /// Registers a file that has already been routed to a unit in a secondary register, assigning a register number
        /// and updating the PDF with the registration number. Can be performed inside an existing transaction.
        /// </summary>
        public async Task<bool> SecondaryRegisterFileResolutionAsync(int fileFolderId, int secondaryRegisterId, string petentObservations)
        {
            int unitId;
            // Set only when this method opened the transaction, so the finally block never
            // disposes a transaction owned by a caller.
            bool createdTransaction = false;
            // Stays null when joining an existing transaction; in that case nothing is committed
            // here and the caller decides the outcome.
            IDbContextTransaction? localTransaction = null;

            try
            {
                // Begin transaction ONLY if none exists
                if (_dmsDB.Instance.Database.CurrentTransaction == null)
                {
                    localTransaction = await _dmsDB.Instance.Database.BeginTransactionAsync();
                    createdTransaction = true;
                }

                // Fetch the file (+ its category)
                var fileFolder = await _dmsDB.DmsFilesFolders
                    .Include(f => f.Category)
                    .FirstOrDefaultAsync(f => f.Id == fileFolderId);

                // Both the file and its category are required, because the category's abbreviation
                // is the fallback when the secondary register's category gives none.
                if (fileFolder == null || fileFolder.Category == null)
                    throw new Exception("Invalid FileFolder or Category.");

                // Requires the file to have a unit: Value throws InvalidOperationException when
                // UnitId is null, and that exception propagates out of the method.
                unitId = fileFolder.UnitId.Value;

                // Lock unit registration sequence
                await LockRegisterUnitAsync(unitId);

                var category = fileFolder.Category;
                var currentDate = OraRomaniei();

                // Check if already registered
                var alreadyRegistered = await _dmsDB.DmsRegisters.AnyAsync(r =>
                    r.UnitId == unitId &&
                    r.FileFolderId == fileFolderId &&
                    r.SecoundaryRegisterId == secondaryRegisterId);

                // Returning false here skips the commit, so a transaction opened by this method is
                // disposed uncommitted in the finally block, which rolls it back.
                if (alreadyRegistered)
                    return false;

                // Get primary register entry
                var primaryRegisterEntry = await _dmsDB.DmsRegisters
                    .Where(r => r.UnitId == unitId &&
                                r.FileFolderId == fileFolderId &&
                                r.SecoundaryRegisterId == null)
                    .OrderByDescending(r => r.Date)
                    .ThenByDescending(r => r.Id)
                    .FirstOrDefaultAsync();

                // The newest primary row is chosen: rows with no secondary register are ordered by
                // Date descending, then by Id descending to break ties between rows with the same
                // date.
                if (primaryRegisterEntry == null)
                    throw new Exception("Primary register entry not found.");

                // Validate secondary register
                var secondary = await _dmsDB.DmsSecondaryRegisters
                    .FirstOrDefaultAsync(r => r.Id == secondaryRegisterId && r.IsActive);

                // Inactive secondary registers are treated the same as missing ones.
                if (secondary == null)
                    throw new Exception("Secondary register not found.");

                // Determine abbreviation
                var secondaryCategory = await _dmsDB.DmsCategories
                    .FirstOrDefaultAsync(c => c.Id == secondary.CategoryId);

                // If the secondary register's category is missing or its abbreviation is null, the
                // file's own category abbreviation is used; an empty abbreviation is kept, since
                // ?? only replaces null.
                var abbreviation = secondaryCategory?.Abbreviation ?? fileFolder.Category.Abbreviation;

                // Generate new register number
                int number = await GetAndIncrementRegisterNumberAsync(unitId, secondary.Id);
                // The number comes from a counter called with the unit and secondary register ids;
                // both the raw number and the formatted string are stored on the new row.
                string registrationNumber = FormatRegisterNumber(
                    secondary.RegistryFormat,
                    abbreviation,
                    number
                );

                // Choose observations
                string finalObservations = !string.IsNullOrWhiteSpace(petentObservations)
                                             ? petentObservations
                                             : primaryRegisterEntry.PetentObservations;

                // Insert new secondary register
                _dmsDB.DmsRegisters.Add(new DmsRegister
                {
                    UnitId = unitId,
                    FileFolderId = fileFolder.Id,
                    SecoundaryRegisterId = secondary.Id,
                    Number = number,
                    RegistrationNumber = registrationNumber,
                    Year = currentDate.Year,
                    Date = currentDate,
                    PetentId = primaryRegisterEntry.PetentId,
                    PetentType = primaryRegisterEntry.PetentType,
                    PetentRepresentativeId = primaryRegisterEntry.PetentRepresentativeId,
                    PetentOutgoingNumber = primaryRegisterEntry.PetentOutgoingNumber,
                    DeadlineDays = primaryRegisterEntry.DeadlineDays,
                    DeadlineDate = primaryRegisterEntry.DeadlineDate,
                    PageCount = primaryRegisterEntry.PageCount,
                    PetentObservations = finalObservations,
                    IsDummy = primaryRegisterEntry.IsDummy,
                    StatusId = primaryRegisterEntry.StatusId
                });

                // Saving before the commit writes the new row inside whichever transaction is
                // active, including a caller's.
                await _dmsDB.Instance.SaveChangesAsync();

                // Commit locally only
                if (localTransaction != null)
                    await localTransaction.CommitAsync();

                // PDF update
                await ApplyRegistrationNumberToPdfAsync(new List<DmsFilesFolder> { fileFolder });


                // Reaching here means a new secondary register row was added; when a caller's
                // transaction was joined, that row is still uncommitted.
                return true;
            }
            catch
            {
                // Rethrows the original exception unchanged; cleanup happens in the finally block.
                throw;
            }
            finally
            {
                // Disposing a transaction that was not committed rolls it back, so an exception or
                // the early false return leaves no changes from a transaction this method opened.
                if (createdTransaction && localTransaction != null)
                    localTransaction.Dispose();
            }
        }
    }
}
