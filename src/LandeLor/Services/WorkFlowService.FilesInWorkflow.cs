/*
 * Builds the list of in-progress workflow steps a user should see, one DTO per visible step,
 * enriched with template, register, tag, initiator and assignee-name data. It first loads all
 * in-progress steps and normalizes duplicated returned assignments, reloading if anything changed.
 * It then decides which steps belong to the user through direct, plan or pending step-group
 * assignment, and for the "initiated" scope widens the folder set through participation, version
 * chains and template planning. Every lookup is then fetched in bulk into dictionaries keyed by
 * folder, template step, group or user, which the local ToWorkflowFile function reads to shape
 * each DTO.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
namespace LandeLor.Services
{
    public partial class WorkFlowService:IWorkFlowService
    {
        /// <summary>
        /// scope is only compared against the literal "initiated"; any other value, including the
        /// default "current", yields just the steps the user is currently assigned to.
        /// </summary>
        public async Task<List<WorkflowFileDTO>> GetFilesInWorkflowAsync(int currentUserId, string scope = "current")
        {
            // The language id is used only later, to pick tag translations.
            var languageId = await _authUserService.GetUserLanguageIdAsync(currentUserId);
            // Every in-progress step of every file is loaded with its folder and template step,
            // and the filters below run in memory on this list; the includes are needed because
            // FileFolder.FileId and template-step fields are read during projection.
            var steps = await _dmsDB.DmsFilesSteps
                .Include(fs => fs.FileFolder)
                .Include(fs => fs.FlowTamplateStep)
                .Where(fs => fs.Status == "In Progress")
                .ToListAsync();

            // Files holding duplicated returned assignments are normalized first, so visibility sees the member's own open step.
            var replicaFileFolderIds = steps
                .Where(s => !s.StepGroupId.HasValue && s.UserId.HasValue)
                .GroupBy(s => new { s.FileFolderId, s.FlowTamplateStepId, s.EntryDate, s.ManualStepKey })
                .Where(g => g.Count() > 1 && g.Any(s => s.UserId == currentUserId))
                .Select(g => g.Key.FileFolderId)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            var normalized = false;
            // The bool `|=` does not short-circuit, so each listed folder is normalized even after
            // an earlier call returned true; folders are handled in ascending id order.
            foreach (var replicaFileFolderId in replicaFileFolderIds)
                normalized |= await NormalizeReturnedAssignmentsAsync(replicaFileFolderId, currentUserId);
            // The list is reloaded only when some normalization reported a change, so the
            // assignment checks below run on the rows as they stand afterwards.
            if (normalized)
                steps = await _dmsDB.DmsFilesSteps
                    .Include(fs => fs.FileFolder)
                    .Include(fs => fs.FlowTamplateStep)
                    .Where(fs => fs.Status == "In Progress")
                    .ToListAsync();

            // This set feeds only the participation check of the "initiated" scope; it holds steps
            // with status "Started" together with every step whose template step type differs from
            // ExternalSigningType, whatever its status.
            var startedSteps = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.Status == "Started" || fs.FlowTamplateStep.StepType != ExternalSigningType)
                .ToListAsync();

            var openStepIds = steps.Select(s => s.FlowTamplateStepId).Distinct().ToList();

            // Open steps that carry an initiator placeholder assignment.
            var initiatorStepIds = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => openStepIds.Contains(a.FlowTamplateStepId) && a.ApprovalType == "initiator")
                .Select(a => a.FlowTamplateStepId)
                .Distinct()
                .ToListAsync();

            // Open steps directly assigned to the user.
            var stepIdsAssignedToUser = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => openStepIds.Contains(a.FlowTamplateStepId) && a.PersonId == currentUserId)
                .Select(a => a.FlowTamplateStepId)
                .Distinct()
                .ToListAsync();

            // A plain, ungrouped step counts as the user's when its UserId is the user, or when it
            // has no UserId and its template step lists the user as assignee without also carrying
            // an initiator placeholder; a missing template step id is looked up as 0. Example:
            // step 40 with no UserId on template step 9, which names the user, is included; if
            // step 9 also had an initiator row it would be left out.
            var assignedByPlan = steps.Where(fs => !fs.StepGroupId.HasValue
                    && (fs.UserId == currentUserId
                        || (!fs.UserId.HasValue
                            && stepIdsAssignedToUser.Contains(fs.FlowTamplateStepId ?? 0)
                            && !initiatorStepIds.Contains(fs.FlowTamplateStepId ?? 0))))
                .Select(fs => fs.Id).ToHashSet();
            // These group ids are reused later for the query of all group members.
            var stepGroupIds = steps.Where(fs => fs.StepGroupId.HasValue)
            .Select(fs => fs.StepGroupId!.Value)
            .Distinct()
            .ToList();

            // Group members that have not decided yet, per step group.
            var pendingGroupMembers = stepGroupIds.Count == 0
                ? new List<(int StepGroupId, int UserId)>()
                : await _dmsDB.DmsStepGroupAssignees
                    .Where(a => stepGroupIds.Contains(a.StepGroupId) && a.Decision == null)
                    .Select(a => new { a.StepGroupId, a.UserId })
                    .ToListAsync()
                    .ContinueWith(static t => t.Result.Select(x => (x.StepGroupId, x.UserId)).ToList());

            // Each group maps to its distinct undecided user ids; a group where everyone has
            // decided is absent here, so its steps count as assigned to nobody.
            var pendingByGroup = pendingGroupMembers
                .GroupBy(a => a.StepGroupId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.UserId).Distinct().ToList());

            // Steps assigned to me: a pending group membership, or a plain step assigned by the plan.
            var myAssignedPendingGroups = steps.Where(fs => fs.StepGroupId.HasValue
                    ? pendingByGroup.TryGetValue(fs.StepGroupId.Value, out var usersInGroup) && usersInGroup.Contains(currentUserId)
                    : assignedByPlan.Contains(fs.Id))
                .ToList();
            // Folders holding at least one step assigned to the user.
            var assignedToMeFolderIds = myAssignedPendingGroups.Select(fs => fs.FileFolderId).Distinct().ToList();

            // This is the same list instance, not a copy; in the default scope it stays the final
            // folder filter.
            var visibleFileFolderIds = assignedToMeFolderIds;

            // The "initiated" scope widens visibility to every active folder the user is tied to
            // in one of four ways: planned by template, participated in, sharing a version chain
            // with such a folder, or currently assigned.
            if (scope == "initiated")
            {
                // Step groups in which I already recorded a decision.
                var decidedGroupIds = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => a.UserId == currentUserId && a.Decision != null)
                    .Select(a => a.StepGroupId)
                    .Distinct()
                    .ToListAsync();
                var historicalGroupIds = decidedGroupIds.ToHashSet();

                // A folder counts as participated when a step from the started set lies in a group
                // where the user already decided, or has the user as its UserId.
                var participatedFolderIds = startedSteps
                    .Where(s => (s.StepGroupId.HasValue && historicalGroupIds.Contains(s.StepGroupId.Value)) || s.UserId == currentUserId)
                    .Select(s => s.FileFolderId)
                    .ToHashSet();
                var participatedIds = participatedFolderIds.ToList();
                // Version chain ids of the participated folders; file-version rows lacking a
                // folder id or version id are skipped.
                var participatedVersionIds = await _dmsDB.DmsFileVersions
                    .Where(v => v.FileFolderId.HasValue && participatedIds.Contains(v.FileFolderId!.Value) && v.VersionId.HasValue)
                    .Select(v => v.VersionId!.Value)
                    .Distinct()
                    .ToListAsync();

                // Active folders that share a version chain with a folder I took part in.
                var activeFolderIds = steps.Select(s => s.FileFolderId).Distinct().ToList();
                // Example: if participated folder 12 and active folder 30 both have file-version
                // rows with VersionId 5, folder 30 is added here even though the user has no step
                // in it.
                var activeChainFolderIds = await _dmsDB.DmsFileVersions
                    .Where(v => v.FileFolderId.HasValue && activeFolderIds.Contains(v.FileFolderId!.Value)
                        && v.VersionId.HasValue && participatedVersionIds.Contains(v.VersionId!.Value))
                    .Select(v => v.FileFolderId!.Value)
                    .ToListAsync();
                // FlowTamplateId is preferred, falling back to SystemForTemplateId; the same rule
                // is applied again when mapping steps back to folders and when picking each
                // folder's template.
                var activeTemplateIds = steps
                    .Select(s => s.FlowTamplateStep?.FlowTamplateId ?? s.FlowTamplateStep?.SystemForTemplateId)
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .Distinct()
                    .ToList();

                // The user's department memberships from the directory, dropping entries without a
                // department id.
                var departmentMemberships = (await _authDirectory.GetUserDepartmentsAsync(await DirectoryUnitForUserAsync(currentUserId)))
                    .Where(m => m.DepartmentId.HasValue)
                    .Select(m => new { DepartmentId = m.DepartmentId!.Value, m.IsLeader })
                    .ToList();
                var departmentIds = departmentMemberships.Select(m => m.DepartmentId).Distinct().ToList();

                // A second directory call with the same argument, narrowed to the user's own
                // departments whose entry is marked as leader.
                var departmentsWithLeaders = (await _authDirectory.GetUserDepartmentsAsync(await DirectoryUnitForUserAsync(currentUserId)))
                    .Where(m => m.DepartmentId.HasValue && m.IsLeader == true && departmentIds.Contains(m.DepartmentId.Value))
                    .Select(m => m.DepartmentId!.Value)
                    .Distinct()
                    .ToList();
                // The result is the set of departments in which the user holds a leader
                // membership, matched against the "leader" approval type below.
                var leaderDepartmentIds = departmentMemberships
                    .Where(m => m.IsLeader == true && departmentsWithLeaders.Contains(m.DepartmentId))
                    .Select(m => m.DepartmentId)
                    .Distinct()
                    .ToList();

                // Templates of the active files in which a step is assigned to me, directly or through my departments.
                var plannedTemplateIds = await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => s.FlowTamplateId.HasValue && activeTemplateIds.Contains(s.FlowTamplateId.Value)
                        && (s.PersonId == currentUserId
                            || s.DmsFlowTamplateStepAssignees.Any(a => a.PersonId == currentUserId
                                || (a.PersonId == null && a.DepartmentId.HasValue && a.ApprovalType != "initiator"
                                    && (a.ApprovalType == "leader"
                                        ? leaderDepartmentIds.Contains(a.DepartmentId.Value)
                                        : departmentIds.Contains(a.DepartmentId.Value))))))
                    .Select(s => s.FlowTamplateId!.Value)
                    .Distinct()
                    .ToListAsync();

                // A folder is planned when any of its in-progress steps belongs to a template
                // picked above, so one matching step brings in the whole folder.
                var plannedFolderIds = steps
                    .Where(s =>
                    {
                        var templateId = s.FlowTamplateStep?.FlowTamplateId ?? s.FlowTamplateStep?.SystemForTemplateId;
                        return templateId.HasValue && plannedTemplateIds.Contains(templateId.Value);
                    })
                    .Select(s => s.FileFolderId)
                    .ToHashSet();

                // Only active folders can appear, so a participated or planned folder with no
                // in-progress step stays hidden.
                visibleFileFolderIds = activeFolderIds
                    .Where(f => plannedFolderIds.Contains(f)
                        || participatedFolderIds.Contains(f)
                        || activeChainFolderIds.Contains(f)
                        || assignedToMeFolderIds.Contains(f))
                    .Distinct()
                    .ToList();
            }

            // In the "initiated" scope every in-progress step of a visible folder is returned,
            // including steps assigned to others; otherwise only the user's own assigned steps,
            // whose folders make up the visible list, so the filter keeps them all.
            var visibleSteps = (scope == "initiated" ? steps : myAssignedPendingGroups)
                .Where(fs => visibleFileFolderIds.Contains(fs.FileFolderId))
                .ToList();
            // These folder ids drive all remaining bulk lookups.
            var fileFolderIds = visibleSteps.Select(fs => fs.FileFolderId).Distinct().ToList();

            // Register data of the visible files.
            var registers = await _dmsDB.DmsRegisters
                .Where(r => fileFolderIds.Contains(r.FileFolderId))
                .Select(r => new { r.FileFolderId, r.PetentId, r.PetentType, r.PetentOutgoingNumber, r.DeadlineDays, r.DeadlineDate })
                .ToListAsync();
            // If a folder has several register rows, only the first one returned is used.
            var regByFolder = registers
                .GroupBy(r => r.FileFolderId)
                .ToDictionary(g => g.Key, g => g.First());
            // Loaded once here so each DTO can resolve its petent name without further calls.
            var petentDirectory = await PetentDirectory.LoadAsync(_authDirectory, await DirectoryUnitForUserAsync(currentUserId));

            // Template per file, taken from its latest open step.
            var templateIdByFolder = visibleSteps.GroupBy(fs => fs.FileFolderId)
                .ToDictionary(g => g.Key, g =>
                {
                    // When a folder has several visible steps, the one with the latest EntryDate
                    // decides the template reported for all of them.
                    var latest = g.OrderByDescending(fs => fs.EntryDate).First();
                    return latest.FlowTamplateStep?.FlowTamplateId ?? latest.FlowTamplateStep?.SystemForTemplateId;
                });
            var templateIds = templateIdByFolder.Values.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
            // The database query is skipped when no visible step has a template.
            var templateNames = templateIds.Count == 0
                ? new Dictionary<int, string>()
                : await _dmsDB.DmsFlowTamplates
                    .Where(t => templateIds.Contains(t.Id))
                    .Select(t => new { t.Id, t.Name })
                    .ToDictionaryAsync(x => x.Id, x => x.Name);

            // Version of each template and the current version of its lineage.
            var templateVersions = await _dmsDB.DmsFlowTamplates.AsNoTracking()
                .Where(t => templateIds.Contains(t.Id))
                .Select(t => new { t.Id, t.VersionNumber, RootId = t.VersionRootId ?? t.Id })
                .ToDictionaryAsync(t => t.Id);
            // RootId falls back to the template's own id, so a template without VersionRootId is
            // its own lineage root.
            var templateRootIds = templateVersions.Values.Select(t => t.RootId).Distinct().ToList();
            // The current version is the VersionNumber stored on the lineage root itself, and only
            // while that root is not archived. Example: template 7 with VersionRootId 3 and
            // version 2, whose root 3 is unarchived with version 4, reports 2 and current 4; if
            // root 3 is archived, current stays null.
            var currentTemplateVersions = await _dmsDB.DmsFlowTamplates.AsNoTracking()
                .Where(t => templateRootIds.Contains(t.Id) && !t.IsArchived)
                .ToDictionaryAsync(t => t.Id, t => t.VersionNumber);

            // Tags per visible file, translated to the user's language.
            var fileTags = await _dmsDB.DmsFilesFolders.Where(ff => fileFolderIds.Contains(ff.Id))
            .SelectMany(ff => ff.Tags.Select(t => new { FileFolderId = ff.Id,
                Name = t.DmsFileTagsTranslations.Where(translation => translation.LanguageId == languageId)
                    .Select(translation => translation.Name).FirstOrDefault() ?? t.Name,
                Color = t.Color })).ToListAsync();

            // Initiator per file: the user of its earliest step.
            var initiatorRows = await _dmsDB.DmsFilesSteps
                .Where(fs => fileFolderIds.Contains(fs.FileFolderId))
                .GroupBy(fs => fs.FileFolderId)
                .Select(g => new
                {
                    FileFolderId = g.Key,
                    InitiatorUserId = g.OrderBy(fs => fs.EntryDate).Select(fs => fs.UserId).FirstOrDefault(),
                })
                .ToListAsync();
            // InitiatorUserId is null when a folder's earliest step has no user; the projection
            // then falls back to the step's own UserId.
            var initiatorByFolder = initiatorRows.ToDictionary(x => x.FileFolderId, x => x.InitiatorUserId);

            // Template-level assignees with a person id, used as the assignee list of ungrouped
            // steps.
            var stepIds = visibleSteps.Select(v => v.FlowTamplateStepId).Distinct().ToList();
            var stepAssignees = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => stepIds.Contains(a.FlowTamplateStepId) && a.PersonId != null)
                .Select(a => new { a.FlowTamplateStepId, PersonId = a.PersonId!.Value })
                .ToListAsync();
            var assigneesByStep = stepAssignees
                .GroupBy(a => a.FlowTamplateStepId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.PersonId).Distinct().ToList());

            // All members per step group, decided or not.
            var allGroupMembers = stepGroupIds.Count == 0
                ? new List<(int StepGroupId, int UserId)>()
                : await _dmsDB.DmsStepGroupAssignees
                    .Where(a => stepGroupIds.Contains(a.StepGroupId))
                    .Select(a => new { a.StepGroupId, a.UserId })
                    .ToListAsync()
                    .ContinueWith(static t => t.Result.Select(x => (x.StepGroupId, x.UserId)).ToList());
            var allByGroup = allGroupMembers
                .GroupBy(a => a.StepGroupId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.UserId).Distinct().ToList());

            // Every user id any DTO can name is gathered so names come from one query: plan
            // assignees, users of ungrouped steps, all and pending group members, and initiators.
            var allUserIdsForNames = assigneesByStep.Values.SelectMany(v => v)
                .Concat(visibleSteps.Where(s => !s.StepGroupId.HasValue)
                    .SelectMany(s => s.UserId.HasValue ? new List<int> { s.UserId.Value } : new List<int>()))
                .Concat(allByGroup.Values.SelectMany(v => v))
                .Concat(pendingByGroup.Values.SelectMany(v => v))
                .Concat(initiatorByFolder.Values.Where(v => v.HasValue).Select(v => v!.Value))
                .Distinct()
                .ToList();
            // Keys are nullable ids, which is why the lookups below cast to int?; an id with no
            // user row gives a null name.
            var users = await _dmsDB.UsersViews.Where(u => allUserIdsForNames.Contains(u.Id!.Value))
                .ToDictionaryAsync(u => u.Id, u => u.UserName);

            // The local function runs only after all dictionaries above are filled; one DTO is
            // made per visible step, so a folder with several visible steps appears more than
            // once.
            var b = visibleSteps.Select(ToWorkflowFile).ToList();
            return b;

            WorkflowFileDTO ToWorkflowFile(DmsFilesStep s)
            {
                // StepGroup holds every member of the step's group, decided or not, while
                // Assignees holds only the undecided ones.
                var d = s.StepGroupId == null ? null : allByGroup.GetValueOrDefault(s.StepGroupId.Value);
                // For a grouped step whose members have all decided, Assignees is null; for a
                // plain step it is the template-level person assignees.
                var assignees = s.StepGroupId == null ? assigneesByStep.GetValueOrDefault(s.FlowTamplateStepId ?? 0) : pendingByGroup.GetValueOrDefault(s.StepGroupId.Value);
                var templateId = templateIdByFolder.GetValueOrDefault(s.FileFolderId);
                // version stays null when the folder has no template or the template row was not
                // found.
                var version = templateId.HasValue && templateVersions.TryGetValue(templateId.Value, out var found) ? found : null;
                // Falls back to the step's own UserId when the folder has no initiator entry or
                // its earliest step has no user.
                var initiatorUserId = initiatorByFolder.GetValueOrDefault(s.FileFolderId) ?? s.UserId;
                // AllRequiredToApprove defaults to true when the step has no template step; the
                // other template fields stay null then.
                var step = new StepTemplateDetails
                {
                    StepGroupId = s.StepGroupId,
                    Id = s.FlowTamplateStepId,
                    Position = s.FlowTamplateStep?.ActiveStepId,
                    Type = s.FlowTamplateStep?.StepType,
                    IssuedTo = s.FlowTamplateStep?.IssuedTo,
                    Name = s.FlowTamplateStep?.Name,
                    Prerequisites = s.FlowTamplateStep?.Prerequisites,
                    IsCertified = s.FlowTamplateStep?.IsCertified,
                    AllRequiredToApprove = s.FlowTamplateStep?.AllRequiredToApprove ?? true,
                };
                // Each register field repeats the folder lookup and is null when the folder has no
                // register row; the petent name is resolved only when a petent id exists and is
                // null when the directory finds no match.
                return new WorkflowFileDTO
                {
                    StepGroup = d,
                    Assignees = assignees,
                    AssigneeNames = assignees?.Select(id => users.GetValueOrDefault((int?)id)).ToList(),
                    Step = step,
                    FlowTemplateId = templateId,
                    TemplateName = templateNames.GetValueOrDefault(templateId ?? 0),
                    TemplateVersionNumber = version?.VersionNumber,
                    CurrentTemplateVersionNumber = version != null && currentTemplateVersions.TryGetValue(version.RootId, out var currentVersion)
                        ? currentVersion : (int?)null,
                    Tags = fileTags.Where(t => t.FileFolderId == s.FileFolderId).Select(t => t.Name).ToList(),
                    FileFolderId = s.FileFolderId,
                    FileId = s.FileFolder.FileId,
                    Info = s.Comments,
                    Status = s.Status,
                    Date = s.EntryDate,
                    InitiatorUserId = initiatorUserId,
                    InitiatorUserName = initiatorUserId.HasValue ? users.GetValueOrDefault(initiatorUserId) : null,
                    FlowTamplateStep_Name = s.FlowTamplateStep?.Name,
                    DueDate = s.CurrentDeadline,
                    DeadlineDays = regByFolder.TryGetValue(s.FileFolderId, out var reg)
                        ? reg.DeadlineDays : null,
                    DeadlineDate = regByFolder.TryGetValue(s.FileFolderId, out reg)
                        ? reg.DeadlineDate : null,
                    OutgoingNumber = regByFolder.TryGetValue(s.FileFolderId, out reg)
                        ? reg.PetentOutgoingNumber : null,
                    RegisterPetentId = regByFolder.TryGetValue(s.FileFolderId, out reg)
                        ? reg.PetentId : null,
                    RegisterPetentType = regByFolder.TryGetValue(s.FileFolderId, out reg)
                        ? reg.PetentType : null,
                    RegisterPetentName = regByFolder.TryGetValue(s.FileFolderId, out reg) && reg.PetentId.HasValue
                        ? petentDirectory.Resolve(reg.PetentType, reg.PetentId.Value)?.Name : null,
                };
            }
        }
}
}
