/*
 * Starts a workflow on a file folder. It takes the template's first main-path step, logs a
 * completed "Started" entry, and works out who must handle that step. It then opens a step group
 * for those users with an "In Progress" entry, and creates the step's tasks either right away or
 * through the caller's post-commit list. Every change goes through _dmsDB, and two saves are
 * needed because later rows need ids that only a save assigns. It returns false, with nothing
 * changed, when the template has no main-path step.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;
using SyviTecDB.Models;
using LandeLor.Interfaces;
using LandeLor.Authenticator;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<bool> InitiateFlowAsync(int fileFolderId, int flowTemplateId, int userId, List<Func<Task>>? postCommitActions = null)
        {
            // The step with the lowest OrderIndex among the template's main-path steps is the
            // flow's entry point.
            var firstStep = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == flowTemplateId && s.IsMainPath == true)
                .OrderBy(s => s.OrderIndex)
                .FirstOrDefaultAsync();

            if (firstStep == null)
            {
                // Returning here leaves nothing added or saved.
                return false;
            }

            var now = OraRomaniei();
            // The folder is the main folder of its flow: the folder's FlowTemplateId holds it (the
            // code compares it with folder ids; return and the "all_in_flow" alerts read it).
            var fileFolder = await _dmsDB.DmsFilesFolders.FirstAsync(f => f.Id == fileFolderId);
            fileFolder.FlowTemplateId = fileFolderId;
            // Entry and completion are both set one second before now, so this entry is dated
            // before the In Progress entry. For example, if now is 10:00:00, this entry gets
            // 09:59:59.
            _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = firstStep.Id,
                UserId = userId,
                EntryDate = now.AddSeconds(-1),
                CompletionDate = now.AddSeconds(-1),
                Status = "Started",
                Comments = "Inițiere flux"
            });

            List<DmsFlowTamplateStepAssignee> assignees = await _dmsDB.DmsFlowTamplateStepAssignees
                    .Where(a => a.FlowTamplateStepId == firstStep.Id)
                    .ToListAsync();

            HashSet<int> userIds = new HashSet<int>();

            // An external signing step always includes the public actor user, on top of any
            // assignees resolved below.
            if (firstStep.StepType == ExternalSigningType) userIds.Add(_publicActorUserId);

            if (assignees.Count > 0)
            {
                foreach (var a in assignees)
                {
                    // The checks run in order: "initiator" maps to the user who starts the flow,
                    // then a fixed PersonId, then a department.
                    if (string.Equals(a.ApprovalType, "initiator", StringComparison.OrdinalIgnoreCase))
                    {
                        userIds.Add(userId);
                    }
                    else if (a.PersonId.HasValue)
                    {
                        userIds.Add(a.PersonId.Value);
                    }
                    else if (a.DepartmentId.HasValue)
                    {
                        // For a "leader" assignee, the first user listed for that department in
                        // the folder's unit is taken. A null user id adds no one.
                        if (string.Equals(a.ApprovalType, "leader", StringComparison.OrdinalIgnoreCase))
                        {
                            var unitId = await _dmsDB.DmsFilesFolders.Where(f => f.Id == fileFolderId).Select(f => f.UnitId).SingleAsync();
                            var userDepartments = await _authDirectory.GetUserDepartmentsAsync(unitId);
                            var leaderUserId = userDepartments
                                .Where(ud => ud.DepartmentId == a.DepartmentId)
                                .Select(ud => ud.UserId)
                                .FirstOrDefault();
                            if (leaderUserId != null) userIds.Add(leaderUserId.Value);
                        }
                        else
                        {
                            var unitId = await _dmsDB.DmsFilesFolders.Where(f => f.Id == fileFolderId).Select(f => f.UnitId).SingleAsync();
                            var userDepartments = await _authDirectory.GetUserDepartmentsAsync(unitId);
                            // Any other department assignee adds every user of that department in
                            // the folder's unit who has a user id.
                            var userIdsFromDepartments = userDepartments
                                .Where(ud => ud.DepartmentId == a.DepartmentId)
                                .Select(ud => ud.UserId)
                                .Where(uid => uid.HasValue)
                                .Select(uid => uid!.Value)
                                .ToList();
                            foreach (var uid in userIdsFromDepartments)
                                userIds.Add(uid);
                        }
                    }
                }
            }

            // If no one was resolved, the step's own PersonId is used, or failing that the
            // initiator. The HashSet keeps a user who matched several assignees only once.
            if (userIds.Count == 0)
            {
                if (firstStep.PersonId.HasValue)
                {
                    userIds.Add(firstStep.PersonId.Value);
                }
                else
                {
                    userIds.Add(userId);
                }
            }

            DmsStepGroup group = new DmsStepGroup
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = firstStep.Id,
                Name = firstStep.Name,
                EntryDate = now,
                Status = "In Progress"
            };
            _dmsDB.DmsStepGroups.Add(group);
            // This save assigns group.Id, which the assignee rows and the in-progress step below
            // need.
            await _dmsDB.Instance.SaveChangesAsync();

            var stepGroupAssignees = userIds.Select(uid => new DmsStepGroupAssignee
            {
                StepGroupId = group.Id,
                UserId = uid
            }).ToList();
            _dmsDB.DmsStepGroupAssignees.AddRange(stepGroupAssignees);

            // UserId is left null because this entry belongs to the step group, not to one user.
            DmsFilesStep inProgressStep = new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = firstStep.Id,
                StepGroupId = group.Id,
                UserId = null,
                EntryDate = now,
                Status = "In Progress",
                Tags = firstStep.Tags
            };
            _dmsDB.DmsFilesSteps.Add(inProgressStep);
            await AddTagsForStepAsync(fileFolderId, firstStep.Tags);

            // This save assigns inProgressStep.Id before task creation reads it.
            await _dmsDB.Instance.SaveChangesAsync();

            // With a list, task creation is queued for the caller to run after its own commit.
            // Without one, it runs here.
            if (postCommitActions != null)
            {
                postCommitActions.Add(async () => await CreateTasksForStepAsync(
                    inProgressStep.Id,
                    firstStep.Id,
                    fileFolderId,
                    userId,
                    null
                ));
            }
            else
            {
                await CreateTasksForStepAsync(
                   inProgressStep.Id,
                   firstStep.Id,
                   fileFolderId,
                   userId,
                   null
               );
            }

            return true;
        }
    }
}
