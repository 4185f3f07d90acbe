/*
 * Builds the rows of one administrative unit's secondary register. It loads the matching register
 * entries, then fetches, in batches keyed by their file folder ids, everything those entries point
 * to: the folder's primary-register number, workflow steps, acting users, petitioner contacts and
 * the folder's category with its document type and classification. These lookups are held in
 * memory as dictionaries and lists. A single loop then joins each entry against them, derives
 * status flags from its folder's steps, and adds one DTO per entry in the query's order.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>
    /// Read-only service listing the registry entries of an administrative unit,
    /// with the resolved petitioner and the latest workflow steps of their file folder.
    /// </summary>
    public partial class RegistrationService : IRegistrationService
    {
        /// <summary>
        /// Returns an empty list when the unit has no entries for the given secondary register. The
        /// result keeps the newest-first order of the first query, because the loop only appends to
        /// the list.
        /// </summary>
        public async Task<IEnumerable<GeneralRegisterItemDTO>> GetGeneralRegRegisterItemsAsync
            (int unitId, string? languageId, int secondaryRegisterId)
        {
            // Register statuses keyed by status id.
            var statusMeta = (await GetRegisterStatusesAsync(languageId))
                .ToDictionary(s => s.Id);

            // The same statuses keyed by their code.
            var byCode = statusMeta.Values
                .GroupBy(s => s.Code, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Entries are sorted by date, newest first, and entries with the same date by id,
            // highest first. That order carries straight through to the returned list.
            var registers = await _dmsDB.DmsRegisters
                .Where(r => r.UnitId == unitId
                         && r.SecoundaryRegisterId == secondaryRegisterId)
                .OrderByDescending(r => r.Date)
                .ThenByDescending(r => r.Id)
                .Select(r => new
                {
                    r.Id,
                    r.FileFolderId,
                    r.Number,
                    r.RegistrationNumber,
                    r.Date,
                    r.DeadlineDays,
                    r.DeadlineDate,
                    r.PetentObservations,
                    r.PetentId,
                    r.PetentType,
                    r.PetentRepresentativeId,
                    r.PetentOutgoingNumber,
                    r.StatusId
                })
                .ToListAsync();

            // Several entries can share a file folder, so duplicate folder ids are removed before
            // the batched queries below.
            var rootIds = registers.Select(x => x.FileFolderId).Distinct().ToList();

            // Primary-register entries are the ones with no secondary register id. For each
            // folder, the newest one by date and then id gives the primary number. A folder that
            // has no such entry gets no key, and its PrimaryRegistrationNumber stays null.
            var primaryNumberByFolder = await _dmsDB.DmsRegisters
                .Where(r => r.UnitId == unitId
                         && r.SecoundaryRegisterId == null
                         && rootIds.Contains(r.FileFolderId))
                .GroupBy(r => r.FileFolderId)
                .Select(g => new
                {
                    FileFolderId = g.Key,
                    RegistrationNumber = g
                        .OrderByDescending(x => x.Date)
                        .ThenByDescending(x => x.Id)
                        .Select(x => x.RegistrationNumber)
                        .FirstOrDefault()
                })
                .ToDictionaryAsync(x => x.FileFolderId, x => x.RegistrationNumber);

            // All steps of every folder are loaded in one query. The loop later filters them per
            // folder in memory, so the work grows with the number of entries times the number of
            // steps.
            var steps = await _dmsDB.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                .Where(s => rootIds.Contains(s.FileFolderId))
                .ToListAsync();

            // The folder's own category feeds the document type / classification columns.
            var folderMap = await _dmsDB.DmsFilesFolders
                .Where(f => rootIds.Contains(f.Id))
                .Select(f => new { f.Id, f.CategoryId })
                .ToDictionaryAsync(f => f.Id, f => f.CategoryId);

            // Workflow steps are attributed to acting users; resolve their display
            // names in a single lookup.
            var userIds = steps.Where(s => s.UserId != null).Select(s => s.UserId!.Value).Distinct().ToList();
            // The dictionary is keyed by nullable id, so the loop's plain int lookup converts
            // implicitly.
            var users = await _dmsDB.UsersViews
                .Where(u => userIds.Contains(u.Id!.Value))
                .ToDictionaryAsync(u => (int?)u.Id, u => u.UserName);

            // The petitioner directory is loaded once for the unit, and every entry in the loop is
            // resolved against it.
            var directory = await PetentDirectory.LoadAsync(_authDirectory, unitId);

            // Folders without a category are skipped, so only existing category ids reach the
            // category query.
            var categoryIds = folderMap.Values.Where(cid => cid.HasValue).Select(cid => cid!.Value).Distinct().ToList();
            var categories = await _dmsDB.DmsCategories.Where(x=> categoryIds.Contains(x.Id)).Select(x => new { x.Id, x.Name, x.DocumentTypesId, x.ClassificationId }).ToDictionaryAsync(x => x.Id, x => new { x.Name, x.DocumentTypesId, x.ClassificationId });
            var docTypeIds = categories.Values.Where(v => v.DocumentTypesId.HasValue).Select(v => v.DocumentTypesId!.Value).Distinct().ToList();
            var classifIds = categories.Values.Where(v => v.ClassificationId.HasValue).Select(v => v.ClassificationId!.Value).Distinct().ToList();

            var docTypes = await _dmsDB.DmsDocumentTypes.Where(dt => docTypeIds.Contains(dt.Id)).ToDictionaryAsync(dt => dt.Id, dt => dt.Name);
            var classifs = await _dmsDB.DmsCategoryClassifications.Where(cc => classifIds.Contains(cc.Id)).ToDictionaryAsync(cc => cc.Id, cc => cc.Name);

            // Only the date part of OraRomaniei() is kept, so deadline arithmetic compares whole
            // days.
            var today = OraRomaniei().Date;
            var items = new List<GeneralRegisterItemDTO>();
            foreach (var r in registers)
            {
                // Steps are sorted by entry date ascending. The earliest step's user, if that user
                // was found, becomes the flow initiator.
                var stepsLinear = steps.Where(s => s.FileFolderId == r.FileFolderId).ToList();
                var latest = stepsLinear.OrderBy(s => s.EntryDate).FirstOrDefault();
                string? flowInitiatorName = null;
                if (latest?.UserId != null && users.TryGetValue(latest.UserId.Value, out var fname))
                    flowInitiatorName = fname;

                // Newest first, so that Take(3) below yields the three most recent actions.
                var allSteps = stepsLinear.OrderByDescending(s => s.EntryDate).ToList();

                // Status matching is exact and case-sensitive. Cancellation is recognised under
                // three spellings, and a single matching step anywhere in the folder sets its
                // flag.
                var hasCancel = allSteps.Any(s => s.Status == "Canceled" || s.Status == "Cancelled" || s.Status == "Anulat");
                var hasClars = allSteps.Any(s => s.Status == "In Clarifications");
                var hasInProgress = allSteps.Any(s => s.Status == "In Progress");

                var statusInfo = ResolveRegisterStatus(r.StatusId, hasCancel, hasClars, hasInProgress,
                                                       r.DeadlineDate, today, statusMeta, byCode);
                // Folders with fewer than three steps yield shorter lists, and a folder with no
                // steps yields an empty list.
                var topActions = allSteps.Take(3).Select(ConvertStepToWorkflowActionDTO).ToList();

                // Petitioner details via the directory.
                // Prefer the explicit type/id pair; fall back to a person petitioner.
                var petentId = r.PetentId ?? r.PetentRepresentativeId;
                // The fallback to a person petitioner applies only when PetentId is null. If
                // PetentId is set but the directory cannot resolve it, the name stays null.
                var petentContact = directory.Resolve(r.PetentType, r.PetentId) ?? (r.PetentId==null ? directory.Resolve("person", r.PetentRepresentativeId) : null);
                var recipient = directory.Recipient(r.PetentType, r.PetentId, r.PetentRepresentativeId);
                var petentName = petentContact?.Name;
                var petentEmail = recipient?.Email;
                var petentPhone = recipient?.Phone;

                // cid stays null when the folder row was not found or has no category. In both
                // cases all five category columns stay null.
                var cid = folderMap.TryGetValue(r.FileFolderId, out var folderCategoryId) ? folderCategoryId : null;
                string? entryCategoryName = null;
                int? documentTypeId = null;
                string? documentTypeName = null;
                int? classificationId = null;
                string? classificationName = null;
                if (cid!=null && categories.TryGetValue(cid.Value, out var category))
                {
                    entryCategoryName = category.Name;
                    if (category.DocumentTypesId.HasValue)
                    {
                        documentTypeId = category.DocumentTypesId.Value;
                        // On a miss, TryGetValue sets the name to null while the id stays set. The
                        // same holds for the classification below.
                        docTypes.TryGetValue(documentTypeId.Value, out documentTypeName);
                    }
                    if (category.ClassificationId.HasValue)
                    {
                        classificationId = category.ClassificationId.Value;
                        classifs.TryGetValue(classificationId.Value, out classificationName);
                    }
                }

                // Both dates are at midnight, so the difference is a whole number of days. For
                // example, a deadline on the 10th seen on the 7th gives 3, and a deadline on the
                // 5th gives -2, so AbsDaysLeft is 2. Without a deadline, both values stay null.
                var daysLeft = r.DeadlineDate?.Date is DateTime d ? (int)(d - today).TotalDays : (int?)null;

                // Both registration number fields receive the entry's own number, or an empty
                // string when it is null.
                items.Add(new GeneralRegisterItemDTO
                {
                    RegisterId = r.Id,
                    RootFileFolderId = r.FileFolderId,
                    RegistrationNumber = r.RegistrationNumber ?? "",
                    SecondaryRegistrationNumber = r.RegistrationNumber ?? "",
                    PrimaryRegistrationNumber = primaryNumberByFolder.TryGetValue(r.FileFolderId, out var primaryNumber)? primaryNumber: null,
                    RegistrationSortNumber = r.Number,
                    Date = r.Date,
                    DeadlineDays = r.DeadlineDays,
                    DeadlineDate = r.DeadlineDate,
                    PetentObservations = r.PetentObservations,

                    PetentId = petentId,
                    PetentType = r.PetentId != null
                        ? r.PetentType
                        : (r.PetentRepresentativeId != null ? "person" : null),
                    PetentName = petentName,
                    PetentEmail = petentEmail,
                    PetentPhone = petentPhone,

                    StatusId = statusInfo.StatusId,
                    StatusCode = statusInfo.StatusCode,
                    Status = statusInfo.Status,
                    StatusColor = statusInfo.Color,
                    StatusSortOrder = statusInfo.SortOrder,

                    LastActions = topActions,
                    FlowInitiatorName = flowInitiatorName,

                    // Folder category: Document Type / Classification columns.
                    EntryCategoryName = entryCategoryName,
                    PetentOutgoingNumber = r.PetentOutgoingNumber,

                    DaysLeft = daysLeft,
                    AbsDaysLeft = daysLeft.HasValue ? Math.Abs(daysLeft.Value) : (int?)null,

                    DocumentTypeId = documentTypeId,
                    DocumentTypeName = documentTypeName,
                    ClassificationId = classificationId,
                    ClassificationName = classificationName
                });
            }
            // One DTO per register entry, none filtered out.
            return items;
        }
    }
}
