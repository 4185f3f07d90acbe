/*
 * Works out which user IDs a workflow template step is assigned to. An external signing step
 * always goes to the single public actor user. Otherwise the step's assignee rows are expanded
 * into people: the flow initiator, named persons, department leaders (or all members when a
 * department has no leader), leaders of the starter's own departments, and whole departments.
 * Department data is read from the directory unit resolved for the starting user. IDs are
 * collected into one set, and the step's own person or the starter is used when nothing resolves.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        private async Task<List<int>> ResolveAssigneeUserIdsAsync(DmsFlowTamplateStep step, int starterUserId, int? flowFileFolderId = null)
        {
            // External signing steps skip the assignee table entirely and return a one-element
            // list with the public actor.
            if (step.StepType == ExternalSigningType)
                return new List<int> { _publicActorUserId };

            // Only the three columns the rules below need are loaded, for every assignee row of
            // this step.
            var assigneeRows = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => a.FlowTamplateStepId == step.Id)
                .Select(a => new { a.PersonId, a.DepartmentId, a.ApprovalType })
                .ToListAsync();

            // The set merges overlaps, so a user reached by several rules (for example, named
            // directly and also a department leader) appears once.
            var userIds = new HashSet<int>();

            // The "initiator" match is case-insensitive here, so "Initiator" and "INITIATOR" also
            // require the initiator lookup.
            var hasInitiatorAssignee = assigneeRows.Any(r => string.Equals(r.ApprovalType, "initiator", StringComparison.OrdinalIgnoreCase));
            if (hasInitiatorAssignee)
            {
                var initiatorUserId = flowFileFolderId.HasValue
                    ? await GetInitiatorUserIdAsync(flowFileFolderId.Value)
                    : null;

                // This throws both when no folder ID was passed and when the lookup finds nobody,
                // so an initiator step cannot be assigned without a resolvable folder.
                if (!initiatorUserId.HasValue)
                    throw new InvalidOperationException("Inițiatorul fluxului nu a putut fi identificat pentru atribuirea pasului.");

                userIds.Add(initiatorUserId.Value);
            }

            // With no assignee rows, the step's own PersonId wins, and the starter is used only
            // when it is null.
            if (assigneeRows.Count == 0)
            {
                if (step.PersonId.HasValue)
                    userIds.Add(step.PersonId.Value);
                else
                    userIds.Add(starterUserId);

                return userIds.ToList();
            }

            foreach (var r in assigneeRows.Where(r => r.PersonId.HasValue))
                userIds.Add(r.PersonId!.Value);

            // Only department rows without a person whose ApprovalType counts as leader approval
            // are handled here; rows that name a person were already added above.
            var deptIdsForLeader = assigneeRows
                .Where(r => r.DepartmentId.HasValue && !r.PersonId.HasValue && IsLeaderApproval(r.ApprovalType))
                .Select(r => r.DepartmentId!.Value)
                .Distinct()
                .ToList();

            if (deptIdsForLeader.Count > 0)
            {
                // The directory is queried for the starter's unit, so leaders outside that unit
                // are never found.
                var leaderRows = await _authDirectory.GetUserDepartmentsAsync(
                    await DirectoryUnitForUserAsync(starterUserId));
                var leaderIds = leaderRows
                    .Where(ud => ud.IsLeader == true && ud.DepartmentId.HasValue && deptIdsForLeader.Contains(ud.DepartmentId!.Value))
                    .Select(ud => ud.UserId)
                    .Distinct()
                    .ToList();

                foreach (var id in leaderIds)
                    if (id.HasValue)
                        userIds.Add(id.Value);

                // All() is true on an empty list, so a department set with no leader rows falls
                // back to every member of those departments. Example: a leader row for department
                // 3 finds no leader, so all users in department 3 are added.
                if (leaderIds.All(x => !x.HasValue))
                {
                    var memberRows = await _authDirectory.GetUserDepartmentsAsync(
                        await DirectoryUnitForUserAsync(starterUserId));
                    var memberIds = memberRows
                        .Where(ud => ud.DepartmentId.HasValue && deptIdsForLeader.Contains(ud.DepartmentId!.Value))
                        .Select(ud => ud.UserId)
                        .Distinct()
                        .ToList();

                    foreach (var id in memberIds)
                        if (id.HasValue)
                            userIds.Add(id.Value);
                }
            }

            // A leader row with no department means the leaders of whichever departments the
            // starter belongs to.
            if (assigneeRows.Any(r => IsLeaderApproval(r.ApprovalType) && r.DepartmentId == null))
            {
                var starterDirectoryUnitId = await DirectoryUnitForUserAsync(starterUserId);
                var starterDeptRows = await _authDirectory.GetUserDepartmentsAsync(starterDirectoryUnitId);
                // Only the starter's own rows with a department count, and a starter with none
                // adds nobody.
                var starterDeptIds = starterDeptRows
                    .Where(ud => ud.UserId == starterUserId && ud.DepartmentId.HasValue)
                    .Select(ud => ud.DepartmentId!.Value)
                    .Distinct()
                    .ToList();

                if (starterDeptIds.Count > 0)
                {
                    var starterLeaderRows = await _authDirectory.GetUserDepartmentsAsync(
                        await DirectoryUnitForUserAsync(starterUserId));
                    var starterLeaderIds = starterLeaderRows
                        .Where(ud => ud.IsLeader == true && ud.DepartmentId.HasValue && starterDeptIds.Contains(ud.DepartmentId!.Value))
                        .Select(ud => ud.UserId)
                        .Distinct()
                        .ToList();

                    foreach (var id in starterLeaderIds)
                        if (id.HasValue)
                            userIds.Add(id.Value);
                }
            }

            // The remaining department rows, which are neither leader nor initiator rows, expand
            // to every member of the department.
            var deptIdsAllMembers = assigneeRows
                .Where(r => r.DepartmentId.HasValue && r.PersonId == null && !IsLeaderApproval(r.ApprovalType)
                            && r.ApprovalType != "initiator")
                .Select(r => r.DepartmentId!.Value)
                .Distinct()
                .ToList();

            if (deptIdsAllMembers.Count > 0)
            {
                var allMembersDirectoryUnitId = await DirectoryUnitForUserAsync(starterUserId);
                var members = await _authDirectory.GetUserDepartmentsAsync(allMembersDirectoryUnitId);
                var allMemberIds = members
                    .Where(ud => ud.DepartmentId.HasValue && deptIdsAllMembers.Contains(ud.DepartmentId!.Value))
                    .Select(ud => ud.UserId)
                    .Distinct()
                    .ToList();

                foreach (var id in allMemberIds)
                    if (id.HasValue)
                        userIds.Add(id.Value);
            }

            // Same fallback as for an empty assignee table, used when every rule resolved to no
            // users.
            if (userIds.Count == 0)
            {
                if (step.PersonId.HasValue)
                    userIds.Add(step.PersonId.Value);
                else
                    userIds.Add(starterUserId);
            }

            // The list comes from a HashSet, so callers should not rely on its order.
            return userIds.ToList();
        }
    }
}
