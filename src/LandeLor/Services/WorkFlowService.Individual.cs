using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>The steps handed on in one individual-flow call.</summary>
    public class FlowStep
    {
        public List<DmsFilesStep> StepHistory { get; } = new();
    }

    /// <summary>Links between a manual submission, its leads and a published handoff.</summary>
    public static class WorkflowSubmissionLink
    {
        // The fixed key of a folder's publish handoff row ("handoff:{folder}:publish").
        public static Guid HandoffKey(int fileFolderId) => new(MD5.HashData(Encoding.UTF8.GetBytes($"handoff:{fileFolderId}:publish")));

        // The other users holding an open manual step in the starter's department; a public response has no leads.
        public static async Task<List<int>> ManagedLeadsAsync(IApplicationDbContext db, int starterUserId, int? departmentId, bool publicManualResponse, int? personId) =>
            publicManualResponse || departmentId == null ? [] : await db.DmsFilesSteps
                .Where(s => s.DmsDepartmentId == departmentId && s.UserId != null && s.UserId != starterUserId && s.ManualStepKey != null && s.Status == "In Progress")
                .Select(s => s.UserId!.Value).Distinct().ToListAsync();

        public static bool HasPublishedHandoff(List<IndividualAssigneeDTO>? assignees) => assignees?.Any(a => a.ApprovalType == "publish") == true;

        // One entry per user, first wins.
        public static List<IndividualAssigneeDTO> CumulativePublishedAssignees(List<IndividualAssigneeDTO> assignees) => assignees.DistinctBy(a => a.UserId).ToList();

        public static List<IndividualAssigneeDTO> EnsureLinkedLeadAssignees(List<IndividualAssigneeDTO> assignees, List<int> chainIds) => MergeLinkedLeadAssignees(chainIds, assignees);

        // Every lead of the chain that is not assigned yet is added as an assignee.
        public static List<IndividualAssigneeDTO> MergeLinkedLeadAssignees(List<int> chainIds, List<IndividualAssigneeDTO>? assignees) =>
            [.. assignees ?? [], .. chainIds.Where(id => assignees?.Any(a => a.UserId == id) != true).Select(id => new IndividualAssigneeDTO { UserId = id })];

        public static List<int> HandoffUserIds(List<IndividualAssigneeDTO> assignees, List<int> chainIds) =>
            assignees.Where(a => !chainIds.Contains(a.UserId)).Select(a => a.UserId).Distinct().ToList();

        // A published step keeps the folder's handoff key; any other step gets a key of its own.
        public static Guid? EffectiveManualStepKey(bool published, List<DmsFilesStep> previous, IndividualAssigneeDTO assignee, int fileFolderId, DateTime startedAt) =>
            published ? HandoffKey(fileFolderId) : Guid.NewGuid();
    }

    /// <summary>The users a manual request is scoped to; binds a published step to an open assignment of the same user.</summary>
    public class IdentityBuilder
    {
        private readonly IApplicationDbContext _db;
        private readonly List<int> _scopeUserIds;
        public bool UsersLoaded { get; set; }

        public IdentityBuilder(IApplicationDbContext db, List<int> scopeUserIds) { _db = db; _scopeUserIds = scopeUserIds; }

        public static List<int> ResolveScopeFromRequest(FlowStep request, List<IndividualAssigneeDTO> assignees, List<int> extraUserIds, DateTime entryFrom, DateTime entryTo, DateTime dueFrom, DateTime dueTo) =>
            assignees.Select(a => a.UserId).Concat(extraUserIds).Distinct().ToList();

        public async Task DisambiguateAssignmentAsync(DmsFilesStep request)
        {
            var open = await _db.DmsFilesSteps.Where(s => s.FileFolderId == request.FileFolderId && s.UserId == request.UserId && s.Status == "In Progress" && s.ManualStepKey != null)
                .Select(s => s.ManualStepKey).FirstOrDefaultAsync();
            if (open != null) request.ManualStepKey = open;
        }
    }

    public partial class WorkFlowService
    {
        // A choice "parent:child" names the child chosen in an observed group.
        private static bool TryParseBranchChoice(string comments, out (int ParentGroupId, int ChildGroupId) choice)
        {
            var parts = (comments ?? "").Split(':');
            choice = default;
            if (parts.Length != 2 || !int.TryParse(parts[0], out var parent) || !int.TryParse(parts[1], out var child)) return false;
            choice = (parent, child);
            return true;
        }

        // The schedule of new distributed steps follows the latest step of their groups.
        private async Task<(DateTime? EndDate, int? MaxNumberOfJobs, int? IntervalValueHours)> ResolveGeneratedJobScheduleDefaultsAsync(int starterUserId, int personId, List<int> groupIds)
        {
            var last = await _dmsDB.DmsFilesSteps.Where(s => s.DistributedStepGroupId != null && groupIds.Contains(s.DistributedStepGroupId.Value))
                .OrderByDescending(s => s.Id).FirstOrDefaultAsync();
            return (last?.EndDate, last?.MaxNumberOfJobs, last?.IntervalValueHours);
        }

        // The group's open steps are canceled and the user's earlier submissions in it dropped.
        private void CancelGroupForFilesAndSubmittedSteps(int stepGroupId, DmsFilesStep request, List<DmsSubmittedStep> previousSubmissions, DateTime? completionDate)
        {
            foreach (var step in _dmsDB.DmsFilesSteps.Where(s => s.StepGroupId == stepGroupId && s.Status == "In Progress").ToList())
            {
                step.Status = "Canceled";
                step.CompletionDate = completionDate;
            }
            _dmsDB.DmsSubmittedSteps.RemoveRange(previousSubmissions.Where(p => p.UserId == request.UserId));
        }

        // The step is added (when new) and its user is notified.
        private async Task CreateAssignmentTaskAndNotifyAsync(FlowStep steps, DmsFilesStep request, int fileFolderId, int userId, Guid? manualStepKey, List<int>? stepGroupIds = null)
        {
            if (_dmsDB.Instance.Entry(request).State == EntityState.Detached) _dmsDB.DmsFilesSteps.Add(request);
            await NotifyAsync(userId, fileFolderId, "Pas nou în flux", "Vi s-a atribuit un pas în fluxul documentului.");
        }

        // The user's open steps in the folder are closed as declined with the reason.
        private async Task AdvanceTypicalUserAssignmentsAsync(int fileFolderId, int targetId, int? userId, string reason, bool includeCurrentFolder, DateTime? completionDate = null)
        {
            foreach (var step in await _dmsDB.DmsFilesSteps.Where(s => s.UserId == userId && s.Status == "In Progress" && (includeCurrentFolder || s.FileFolderId != fileFolderId) && (s.FileFolderId == fileFolderId || s.FileFolderId == targetId)).ToListAsync())
            {
                step.Status = "Declined";
                step.Comments = reason;
                step.CompletionDate = completionDate ?? OraRomaniei();
            }
        }

        // The user's open distributed steps outside the given groups.
        private Task<List<DmsFilesStep>> GetRequiredAttributionsAsync(List<int> groupIds, int userId) =>
            _dmsDB.DmsFilesSteps.Where(s => s.UserId == userId && s.Status == "In Progress" && s.DistributedStepGroupId != null && !groupIds.Contains(s.DistributedStepGroupId.Value)).ToListAsync();

        private async Task DisableRequiredDistributedStepsAsync(List<int> groupIds)
        {
            foreach (var assignee in await _dmsDB.DmsStepGroupAssignees.Where(a => groupIds.Contains(a.StepGroupId) && a.Required).ToListAsync())
                assignee.Required = false;
        }

        // Undecided assignees of the folder's groups that are no longer required are marked missed.
        private async Task DecideMissedRequiredReplicasAsync(int fileFolderId, string documentName, int? directoryId)
        {
            foreach (var assignee in await _dmsDB.DmsStepGroupAssignees.Where(a => a.StepGroup!.FileFolderId == fileFolderId && !a.Required && a.Decision == null).ToListAsync())
            {
                assignee.Decision = "Missed";
                assignee.DecisionDate = OraRomaniei();
            }
        }
    }
}
