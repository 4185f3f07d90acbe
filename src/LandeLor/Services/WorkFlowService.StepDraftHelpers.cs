/*
 * Static helpers and one database-backed method support the workflow service's handling of
 * template steps. PopulateStepFeatureDraftsAsync loads each step's alerts, tasks and API triggers
 * and attaches them as anonymous-object draft lists next to its saved permissions.
 * EnsureClientKeys should run on incoming step trees before FlattenBranchSteps, because flattening
 * reads the ClientKey of the next branch step to build resume links. The remaining helpers parse
 * comma or semicolon lists, resolve user names, test for leader approval and read typed values out
 * of JSON rows, returning empty or null rather than throwing on missing input.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        // Hydrates per-step "draft" lists by joining each step's email alerts, tasks
        // and API triggers from their own tables. All IDs are batched into a
        // single query per concern, so the query count does not depend on step count.
        private async Task PopulateStepFeatureDraftsAsync(List<WorkflowTemplateStepDTO> steps)
        {
            // EF Core translates ids.Contains into an SQL IN list, so each of the three queries
            // below filters by all steps at once.
            var ids = steps.Select(s => s.Id).ToList();

            var alerts = await _dmsDB.DmsFlowStepEmailAlerts.AsNoTracking()
                .Where(a => ids.Contains(a.FlowTemplateStepId))
                .ToListAsync();

            var tasks = await _dmsDB.DmsFlowStepTasks.AsNoTracking()
                .Where(a => ids.Contains(a.FlowTemplateStepId))
                .ToListAsync();

            var triggers = await _dmsDB.DmsFlowStepApiTriggers.AsNoTracking()
                .Where(a => ids.Contains(a.FlowTemplateStepId))
                .ToListAsync();

            foreach (var step in steps)
            {
                // Draft permissions start out equal to the saved values on the same step.
                step.DraftMetadataPermissions = step.MetadataPermissions;
                step.DraftDocumentPermissions = step.DocumentPermissions;

                step.DraftAlerts = alerts.Where(a => a.FlowTemplateStepId == step.Id).Select(a => new
                {
                    a.Id, a.RecipientType, a.SubjectTemplate, a.BodyTemplate,
                    AttachCategoryIds = FromJsonIds(a.AttachCategoryIdsJson)
                }).ToList<object>();

                step.DraftTasks = tasks.Where(a => a.FlowTemplateStepId == step.Id).Select(a => new
                {
                    a.Id, a.Trigger, a.NameTemplate, a.DescriptionTemplate, AssigneeIds = FromJsonIds(a.AssigneeIdsJson),
                    a.PriorityId, a.ProgressId, a.TaskSolutionTypeId, a.SolutionHintTemplate, a.DueInHours
                }).ToList<object>();

                step.DraftApiTriggers = triggers.Where(a => a.FlowTemplateStepId == step.Id).Select(a => new
                {
                    a.Id, a.Trigger, a.IsApiDriven, a.ApiMethod, a.ApiKey, a.ApiUrl, a.ApiBodyTemplate,
                    a.ApiHeadersJson, a.ApiResponsePath
                }).ToList<object>();
            }
        }

        /// <summary>
        /// Null or whitespace input returns a new empty list without calling FromJsonIds.
        /// </summary>
        internal static List<int> ParseIdsOrEmpty(string? json) => string.IsNullOrWhiteSpace(json) ? new() : FromJsonIds(json);

        internal static string? JoinUserNames(IEnumerable<int> ids, Dictionary<int, string> usersDict)
        {
            // Ids missing from the dictionary or mapped to blank names are dropped. For example,
            // ids [3, 7] with only 3 mapped to "X" yields "X", and no match at all yields null
            // rather than an empty string.
            var names = ids.Select(id => usersDict.TryGetValue(id, out var n) ? n : null)
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            return names.Count == 0 ? null : string.Join(", ", names);
        }

        internal static List<string> SplitDistinctList(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
            // "a; b,,A" splits to "a", " b" and "A", trims them, and case-insensitive Distinct
            // keeps the first spelling, giving ["a", "b"].
            return raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // An assignee is "dept leader" if either flag is set (back-compat with
        // clients that only know about the legacy IsDeptLeader checkbox).
        internal static bool IsLeaderAssignee(IndividualAssigneeDTO assignee) => assignee.IsDeptLeader ||
                                                       string.Equals(assignee.ApprovalType, "leader",
                                                           StringComparison.OrdinalIgnoreCase);

        internal static void EnsureClientKeys(IEnumerable<FlowTemplateStepRequest> steps)
        {
            foreach (var s in steps)
            {
                // Existing keys are trimmed, and blank ones get "step-" plus 32 hex digits. The
                // recursion below covers branch steps nested at any depth.
                s.ClientKey = string.IsNullOrWhiteSpace(s.ClientKey) ? $"step-{Guid.NewGuid():N}" : s.ClientKey.Trim();
                foreach (var t in s.Transitions ?? new List<FlowStepTransitionRequest>())
                    EnsureClientKeys(t.BranchSteps ?? new List<FlowTemplateStepRequest>());
            }
        }

        // Flattens a step and the alternative branch steps of its transitions
        // into the flat result list, stamping each with the ClientKey it returns
        // to once its branch finishes — either the next branch step, or the
        // resume key handed down from the step that started this fork.
        private static void FlattenBranchSteps(FlowTemplateStepRequest step, bool isMainPath, string resumeKey, List<FlowTemplateStepRequest> result)
        {
            step.IsMainPath = isMainPath;
            step.ResumeStepClientKey = resumeKey;
            result.Add(step);
            foreach (var transition in step.Transitions ?? new List<FlowStepTransitionRequest>())
            {
                var branchSteps = transition.BranchSteps ?? new List<FlowTemplateStepRequest>();
                for (var i = 0; i < branchSteps.Count; i++)
                {
                    // OrderIndex is 1-based and restarts within each transition's branch.
                    branchSteps[i].OrderIndex = i + 1;
                    // With branch [B1, B2] and resume key R, B1 resumes at B2's ClientKey and B2
                    // resumes at R. Steps nested under B1 receive B2's key as their own resume
                    // key, and the result list comes out depth-first with each step before its
                    // branches.
                    var nextResumeKey = i + 1 < branchSteps.Count ? branchSteps[i + 1].ClientKey : resumeKey;
                    FlattenBranchSteps(branchSteps[i], isMainPath: false, nextResumeKey, result);
                }
            }
        }

        /// <summary>
        /// Unlike IsLeaderAssignee, this looks only at the string, and null returns false.
        /// </summary>
        internal static bool IsLeaderApproval(string? s) => !string.IsNullOrWhiteSpace(s) &&
                                               s.Equals("leader", StringComparison.OrdinalIgnoreCase);

        internal static string? ReadJsonString(JsonElement row, string key)
        {
            // A missing key, or a value of any kind other than a string, gives null. The row must
            // be a JSON object, since TryGetProperty throws on other element kinds.
            return row.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }

        internal static int? ReadJsonInt(JsonElement row, string key)
        {
            // TryGetInt32 fails for fractions like 1.5 and for values outside the int range, so
            // those also give null.
            return row.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number &&
                   el.TryGetInt32(out var v)
                ? v
                : null;
        }

        internal static string? ReadJsonArrayRaw(JsonElement row, string key)
        {
            // Returns the array's JSON text exactly as written, such as "[1,2]", for later
            // parsing.
            return row.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Array
                ? el.GetRawText()
                : null;
        }
    }
}
