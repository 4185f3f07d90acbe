/*
 * Builds the workflow view of one file or folder: it picks the step to show, works out who is
 * assigned and who still has to act, and gathers tags, extra-field values with their view rights,
 * document-category permissions, the newest root registration with petent names and the flow
 * template name into one WorkflowFileDTO. Returned-assignment normalization is awaited first, so
 * every later query reads the state it leaves. The chosen step's template step id then selects
 * assignees, metadata rights and document permissions. ExtraFieldHelper turns each joined
 * extra-field row into its DTO.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns null only when the folder has no step rows at all. userId feeds the
        /// normalization call and picks the tag translation language; it does not filter which step
        /// is shown.
        /// </summary>
        public async Task<WorkflowFileDTO> GetAssignedUserForFileFolderAsync(int fileFolderId, int userId)
        {
            // Awaited before any read, so the step and assignment queries below see its result.
            await NormalizeReturnedAssignmentsAsync(fileFolderId, userId);

            var languageId = await _authUserService.GetUserLanguageIdAsync(userId);

            // Prefers the newest In Progress step; with two such rows, the one with the later
            // EntryDate wins.
            var step = await _dmsDB.DmsFilesSteps
                .Include(fs => fs.FileFolder)
                .Include(fs => fs.FlowTamplateStep)
                .Where(fs => fs.FileFolderId == fileFolderId && fs.Status == "In Progress")
                .OrderByDescending(fs => fs.EntryDate)
                .FirstOrDefaultAsync();

            if (step == null)
            {
                // Falls back to the newest step in any status, so a finished flow still shows its
                // last step.
                step = await _dmsDB.DmsFilesSteps
                    .Include(fs => fs.FileFolder)
                    .Include(fs => fs.FlowTamplateStep)
                    .Where(fs => fs.FileFolderId == fileFolderId)
                    .OrderByDescending(fs => fs.EntryDate)
                    .FirstOrDefaultAsync();
            }

            if (step == null)
                return null;

            // When this item's step is Completed, the flow may have moved on to a direct child
            // (ParentId equals this id), and the earliest in-progress child step replaces it. Only
            // one level down is searched.
            if (string.Equals(step.Status, "Completed", System.StringComparison.OrdinalIgnoreCase))
            {
                var activeStep = await _dmsDB.DmsFilesSteps
                    .Include(fs => fs.FileFolder)
                    .Include(fs => fs.FlowTamplateStep)
                    .Where(fs => fs.FileFolder.ParentId == fileFolderId && fs.Status == "In Progress")
                    .OrderBy(fs => fs.EntryDate)
                    .FirstOrDefaultAsync();

                if (activeStep != null)
                    step = activeStep;
            }

            // The initiator is the user on the earliest-entered step across the chain ids, sorted
            // ascending by EntryDate. It is null when the chain has no steps or that step has no
            // user.
            var chainIds = await GetChainFolderIdsAsync(fileFolderId);
            var latestUserId = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId))
                .OrderBy(fs => fs.EntryDate)
                .Select(fs => fs.UserId)
                .FirstOrDefaultAsync();

            // ApprovalType is kept so IsInitiatorStep can be computed at the end.
            var assignees = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => a.FlowTamplateStepId == step.FlowTamplateStepId)
                .Select(a => new { a.PersonId, a.ApprovalType })
                .ToListAsync();

            var assignedUserIds = assignees
                .Where(a => a.PersonId.HasValue)
                .Select(a => a.PersonId.Value)
                .Distinct()
                .ToList();

            // The template step's own PersonId is used only when no assignee row carries a person.
            if (assignedUserIds.Count == 0 && step.FlowTamplateStep.PersonId.HasValue)
                assignedUserIds.Add(step.FlowTamplateStep.PersonId.Value);

            // Both lists stay empty for steps outside a step group.
            var openGroupMemberIds = new List<int>();
            var pendingGroupMemberIds = new List<int>();

            if (step.StepGroupId.HasValue)
            {
                var gid = step.StepGroupId.Value;

                openGroupMemberIds = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => a.StepGroupId == gid)
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToListAsync();

                // Pending members are those with no Decision yet. For example, a group of 3 with
                // one decision gives 3 displayed users and 2 in work.
                pendingGroupMemberIds = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => a.StepGroupId == gid && a.Decision == null)
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToListAsync();
            }

            HashSet<int> assignedUserIdsForDisplay;
            List<int> inWorkUserIds;

            // Precedence: a step group beats a step-level user, which beats template assignees.
            // For a group, the in-work list ignores the step Status.
            if (step.StepGroupId.HasValue)
            {
                assignedUserIdsForDisplay = new HashSet<int>(openGroupMemberIds);
                inWorkUserIds = pendingGroupMemberIds;
            }
            else if (step.UserId.HasValue)
            {
                assignedUserIdsForDisplay = new HashSet<int> { step.UserId.Value };
                // A single assigned user counts as in work only while the step is In Progress
                // (case-insensitive).
                inWorkUserIds = string.Equals(step.Status, "In Progress", System.StringComparison.OrdinalIgnoreCase)
                    ? assignedUserIdsForDisplay.ToList()
                    : new List<int>();
            }
            else
            {
                if (assignedUserIds.Count > 0)
                {
                    assignedUserIdsForDisplay = new HashSet<int>(assignedUserIds);
                }
                else
                {
                    assignedUserIdsForDisplay = new HashSet<int>();
                }

                inWorkUserIds = string.Equals(step.Status, "In Progress", System.StringComparison.OrdinalIgnoreCase)
                    ? assignedUserIdsForDisplay.ToList()
                    : new List<int>();
            }

            // Displayed, in-work and initiator ids are merged so all names come from one query.
            var allUserIdsForNames = new HashSet<int>(assignedUserIdsForDisplay);

            foreach (var uid in inWorkUserIds)
                allUserIdsForNames.Add(uid);

            if (latestUserId.HasValue)
                allUserIdsForNames.Add(latestUserId.Value);

            // Keys are int? so both int ids and latestUserId.Value look up directly. Ids with no
            // UsersViews row are skipped below, so a name list can be shorter than its id list.
            var users = await _dmsDB.UsersViews
                .Where(u => allUserIdsForNames.Contains((int)u.Id))
                .ToDictionaryAsync(u => (int?)u.Id, u => u.UserName);

            // Null when there are no ids, but an empty string when ids exist and none has a name.
            string assignedUserNames = assignedUserIdsForDisplay.Count == 0
                ? null
                : string.Join(", ",
                    assignedUserIdsForDisplay
                        .Where(_ => users.ContainsKey(_))
                        .Select(id => users[id]));

            string inWorkByName = inWorkUserIds.Count == 0
                ? null
                : string.Join(", ",
                    inWorkUserIds
                        .Where(_ => users.ContainsKey(_))
                        .Select(id => users[id]));

            var fileTags = await _dmsDB.DmsFilesFolders
                .Where(ff => ff.Id == fileFolderId)
                .SelectMany(ff => ff.Tags)
                .Include(tag => tag.DmsFileTagsTranslations)
                .ToListAsync();

            // Tags are grouped by translated name, so two tags with the same translation appear
            // once, keeping the first one's color.
            var tags = fileTags
                .GroupBy(tag => _authUserService.GetTagTranslation(tag, languageId))
                .Select(g => new TagDTO
                {
                    Name = g.Key,
                    Color = g.First().Color
                })
                .ToList();

            var metadataPermissions = await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                .Where(p => p.FlowTemplateStepId == step.FlowTamplateStepId)
                .ToListAsync();

            var extraFieldValues = await _dmsDB.DmsExtraFieldValues
                .Join(_dmsDB.DmsExtraFields,
                    ef => ef.ExtraFieldId,
                    def => def.Id,
                    (ef, def) => new { ef, def })
                .Where(x => x.ef.FileFolderId == fileFolderId)
                .Select(x => new
                {
                    x.ef.ExtraFieldId,
                    x.def.Name,
                    x.ef.StringValue,
                    x.ef.NumberValue,
                    x.ef.DateTimeValue,
                    x.ef.BooleanValue,
                    x.ef.IntValue,
                    x.def.TypeCode,
                    x.def.DataSourceProperties,
                    x.def.Required,
                    x.def.ValueList
                })
                .ToListAsync();

            var extraFields = extraFieldValues.Select(ExtraFieldHelper.BuildExtraFieldValueDTO).ToList();
            // A field is visible only if a permission row for this template step and field has
            // CanView; no row means hidden.
            foreach (var field in extraFields)
                field.CanView = metadataPermissions.Any(p => p.ExtraFieldId == field.ExtraFieldId && p.CanView);

            var documentPermissions = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                .Join(_dmsDB.DmsCategories,
                    p => p.CategoryId,
                    c => c.Id,
                    (p, c) => new { p, c })
                .Where(temp => temp.p.FlowTemplateStepId == step.FlowTamplateStepId)
                .Select(temp => new DocumentPermissionsDTO
                {
                    Id = temp.p.Id,
                    FlowTemplateStepId = temp.p.FlowTemplateStepId,
                    CategoryId = temp.p.CategoryId,
                    CategoryName = temp.c.Name,
                    CanView = temp.p.CanView,
                    CanAdd = temp.p.CanAddEdit,
                    CanSign = temp.p.CanSign,
                    IsRequired = temp.p.IsAddMandatory,
                })
                .ToListAsync();

            // If finding the eldest parent throws, the registration is looked up on this item
            // itself.
            int rootId;
            try { rootId = await GetEldestParentDirectoryIdForAnyFileFolderAsync(fileFolderId); }
            catch (Exception) { rootId = fileFolderId; }

            // Takes the newest primary registration (no secondary register) on the root, breaking
            // Date ties by the highest Id.
            var reg = await _dmsDB.DmsRegisters
                .Where(r => r.FileFolderId == rootId && r.SecoundaryRegisterId == null)
                .OrderByDescending(r => r.Date)
                .ThenByDescending(r => r.Id)
                .FirstOrDefaultAsync();

            // reg may be null, so every reg value is read with ?. and those DTO fields become
            // null. The representative is always resolved as a person, while the petent's type
            // comes from the register.
            var authDir = await PetentDirectory.LoadAsync(_authDirectory, reg?.UnitId);
            var petentName = authDir.Resolve(reg?.PetentType, reg?.PetentId)?.Name;
            var petentRepName = authDir.Resolve("person", reg?.PetentRepresentativeId)?.Name;

            var registratura = new RegistrationDTO
            {
                RegistrationNumber = reg?.RegistrationNumber,
                PetentId = reg?.PetentId,
                PetentType = reg?.PetentType,
                PetentName = petentName,
                PetentRepresentativeId = reg?.PetentRepresentativeId,
                PetentRepresentativeName = petentRepName,
                PetentOutgoingNumber = reg?.PetentOutgoingNumber,
                PageCount = reg?.PageCount,
                DeadlineDays = reg?.DeadlineDays,
                DeadlineDate = reg?.DeadlineDate,
                PetentObservations = reg?.PetentObservations,
            };

            string flowTemplateName = null;
            // flowTemplateName stays null when the template step has no template id.
            var flowTemplateId = step.FlowTamplateStep.FlowTamplateId;
            if (flowTemplateId.HasValue)
            {
                flowTemplateName = await _dmsDB.DmsFlowTamplates
                    .Where(template => template.Id == flowTemplateId.Value)
                    .Select(template => template.Name)
                    .FirstOrDefaultAsync();
            }

            // FileFolderId and the other step values may belong to a child when a Completed step
            // was swapped for a child's in-progress step. The signing email is the first request
            // tied to this exact step row. External signing steps show a fixed label instead of
            // user names and are always read-only. Any other step is read-only unless it is In
            // Progress.
            return new WorkflowFileDTO
            {
                FileFolderId = step.FileFolderId,
                FileName = step.FileFolder.Name,
                FileId = step.FileFolder.FileId ?? 0,
                ParentId = step.FileFolder.ParentId,
                StepName = step.FlowTamplateStep.Name,
                StepType = step.FlowTamplateStep.StepType,
                ExternalSigningEmail = await ((IDbContext)_dmsDB).Instance.Set<DmsExternalSigningRequest>()
                    .Where(r => r.FilesStepId == step.Id)
                    .Select(r => r.RecipientEmail)
                    .FirstOrDefaultAsync(),
                InitiatorUserId = latestUserId,
                InitiatorUserName = latestUserId.HasValue && users.ContainsKey(latestUserId.Value) ? users[latestUserId.Value] : null,
                CategoryId = step.FileFolder?.CategoryId ?? 0,
                AssignedUsers = assignedUserIdsForDisplay.ToList(),
                AssignedByName = step.FlowTamplateStep.StepType == ExternalSigningType ? "Utilizator extern" : assignedUserNames,
                InWorkUsers = inWorkUserIds,
                InWorkByName = step.FlowTamplateStep.StepType == ExternalSigningType ? "Utilizator extern" : inWorkByName,
                IsInitiatorStep = assignees.Any(a => a.ApprovalType == "initiator"),
                EntryDate = step.EntryDate,
                FlowTamplateStepId = step.FlowTamplateStepId,
                FlowTemplateId = flowTemplateId,
                FlowTemplateName = flowTemplateName,
                Comments = step.Comments,
                Tags = tags.Select(t => t.Name).ToList(),
                Operations = step.FlowTamplateStep.Observations,
                ExtraFields = extraFields,
                Registratura = registratura,
                DocumentPermissions = documentPermissions,
                IsReadOnly = step.FlowTamplateStep.StepType == ExternalSigningType
                    || !string.Equals(step.Status, "In Progress", System.StringComparison.OrdinalIgnoreCase),
                StepStatus = step.Status,
            };
        }
    }

    /// <summary>
    /// The parameter is dynamic because the anonymous row type has no name. Property names must
    /// match that projection, or binding fails at runtime.
    /// </summary>
    static class ExtraFieldHelper
    {
        public static ExtraFieldValueDTO BuildExtraFieldValueDTO(dynamic x) => new ExtraFieldValueDTO
        {
            ExtraFieldId = x.ExtraFieldId, ExtraFieldName = x.Name, StringValue = x.StringValue, NumberValue = x.NumberValue,
            IntValue = x.IntValue, DateTimeValue = x.DateTimeValue, BooleanValue = x.BooleanValue,
        };
    }
}
