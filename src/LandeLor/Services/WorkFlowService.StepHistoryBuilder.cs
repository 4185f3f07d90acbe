/*
 * Helper types that turn stored workflow steps into history and detail DTOs. StepHistoryBuilder
 * holds lookups keyed by step group, template step and user id, and maps each DmsFilesStep to a
 * WorkflowStepHistoryDTO. For each step it creates a StepHistoryItem, so the comment and assignee
 * projections can read that step's flags. The other context classes bundle the state for the
 * current step, the start of a workflow and step details, and BranchSourceLookup finds which side
 * branch holds a template step. Every member reads its context's fields directly, so those fields
 * must be set before any call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Xml.Serialization;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using Newtonsoft.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using PELVAVIOKronosys.Authenticator.Client;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf;

namespace LandeLor.Services
{
    public partial class WorkFlowService: IWorkFlowService
    {
        /// <summary>
        /// One assignee's decision in a step group. The history builder groups these by StepGroupId
        /// to build comment entries, and treats a Decision equal to "Approved" as approval.
        /// </summary>
        private sealed record StepGroupDecisionRow(int Id, int StepGroupId, int UserId, DateTime? DecisionDate, string Decision, string Comments);

        /// <summary>
        /// A group/user pair. AssignedStepContext counts the mere presence of a pair as approval
        /// and never checks a decision value.
        /// </summary>
        private sealed record ApprovedAssigneeRow(int StepGroupId, int UserId);

        /// <summary>
        /// Flat extra-field value row. ValueList arrives as one semicolon-separated string and is
        /// split by ToExtraFieldValue.
        /// </summary>
        private sealed record ExtraFieldRow(
            int? ExtraFieldId,
            string Name,
            string StringValue,
            decimal? NumberValue,
            DateTime? DateTimeValue,
            bool? BooleanValue,
            long? IntValue,
            int? TypeCode,
            string DataSourceProperties,
            bool? Required,
            string ValueList);

        private sealed partial class BranchSourceLookup
        {
            /// <summary>Follows each side branch from its start; returns the source step of the branch that holds <paramref name="memberStepId"/>.</summary>
            internal int? FindBranchSourceStepId(int memberStepId)
            {
                // Starts are tried in order, and the first branch that reaches memberStepId
                // decides the result.
                foreach (var start in transitionStarts)
                {
                    var current = start.TargetFlowTemplateStepId;
                    // The visited set is rebuilt for each start, so a resume chain that loops,
                    // such as 7 to 8 to 7, stops at the repeated 7 instead of running forever.
                    var visited = new HashSet<int>();
                    // The source step's resume target is where this branch rejoins, so reaching it
                    // ends the walk without a match.
                    int? resumeStepId = steps.TryGetValue(start.SourceFlowTemplateStepId, out var source)
                        ? source.ResumeFlowTemplateStepId
                        : null;

                    // The walk stops on an id of zero or below, on a repeated id, or on an id
                    // missing from steps.
                    while (current > 0 && visited.Add(current) && steps.TryGetValue(current, out var step))
                    {
                        if (resumeStepId.HasValue && current == resumeStepId.Value)
                            break;
                        // A main-path step is never part of a side branch, so the walk ends there
                        // even if memberStepId lies further along the chain.
                        if (step.IsMainPath)
                            break;
                        if (current == memberStepId)
                            return start.SourceFlowTemplateStepId;
                        // Each branch step links to the next one through its own
                        // ResumeFlowTemplateStepId; a step without one ends the branch.
                        if (!step.ResumeFlowTemplateStepId.HasValue)
                            break;
                        current = step.ResumeFlowTemplateStepId.Value;
                    }
                }
                // Null when no branch from any start reaches memberStepId.
                return null;
            }
        }

        /// <summary>
        /// Per-request lookup state for building history rows. BuildStepHistory is called once per
        /// DmsFilesStep and reads all of these maps without checking for null.
        /// </summary>
        private sealed class StepHistoryBuilder
        {
            public int fileFolderId;
            public List<int> fileFolderIds;
            public List<int> stepIds;
            public List<int> groupIds;
            public HashSet<int> userIdsForNames;
            public Dictionary<int, string> users;
            public List<string> allTagNames;
            public DmsFilesStep initStep;
            /// <summary>
            /// Assignee ids per step group still waiting to act; preferred over allByGroup only
            /// while a step is "In Progress".
            /// </summary>
            public Dictionary<int, List<int>> pendingByGroup;
            public Dictionary<int, List<int>> allByGroup;
            /// <summary>
            /// Planned assignee ids keyed by template step id, used when a step has no group and is
            /// not an in-progress single-user step.
            /// </summary>
            public Dictionary<int, List<int>> planByStep;
            public int? initiatorId;
            /// <summary>
            /// Ids that completed each step group. The last id in a list is treated as the author
            /// of a step-level comment.
            /// </summary>
            public Dictionary<int, List<int>> completedByGroup;
            public Dictionary<int, List<StepGroupDecisionRow>> commentsByGroup;
            public Dictionary<string, string> tagColorByName;
            public string initiatorName;
            /// <summary>
            /// Used only for approval checks in StepHistoryItem.ToAssignedPerson.
            /// </summary>
            public List<StepGroupDecisionRow> decisions;

            /// <summary>
            /// Ids without a known or non-blank name are dropped silently. If ids 3 and 9 are given
            /// and only 3 is known, the result is 3's name alone, and if none are known the result
            /// is an empty string rather than "-".
            /// </summary>
            internal string JoinUserNames(IEnumerable<int> ids) =>
                string.Join(", ", ids
                    .Select(id => users.TryGetValue(id, out var name) ? name : null)
                    .Where(n => !string.IsNullOrWhiteSpace(n)));

            /// <summary>
            /// Each step is resolved in the same order: assignees, completers, then comments. The
            /// DTO's name fields are derived from those lists.
            /// </summary>
            internal WorkflowStepHistoryDTO BuildStepHistory(DmsFilesStep fs)
            {
                var item = new StepHistoryItem { builder = this, fs = fs };
                item.isInit = initStep != null && fs.Id == initStep.Id;

                List<int> assignedIds;
                // Assignee priority: pending group members while in progress, then all group
                // members, then the step's own user while in progress, then the plan for the
                // template step, then the template's PersonId. Example: a grouped step in progress
                // with an empty pending list falls back to allByGroup.
                if (fs.StepGroupId.HasValue)
                {
                    if (fs.Status == "In Progress"
                        && pendingByGroup.TryGetValue(fs.StepGroupId.Value, out var pending)
                        && pending.Count > 0)
                        assignedIds = pending;
                    else if (allByGroup.TryGetValue(fs.StepGroupId.Value, out var all) && all.Count > 0)
                        assignedIds = all;
                    else
                        assignedIds = new List<int>();
                }
                else if (fs.Status == "In Progress" && fs.UserId.HasValue)
                    assignedIds = new List<int> { fs.UserId.Value };
                else if (planByStep.TryGetValue(fs.FlowTamplateStepId, out var planned) && planned.Count > 0)
                    assignedIds = planned;
                else if (fs.FlowTamplateStep?.PersonId != null)
                    assignedIds = new List<int> { fs.FlowTamplateStep.PersonId.Value };
                else
                    assignedIds = new List<int>();

                // "-" is used only for an empty id list; ids whose names are all unknown give an
                // empty string.
                var assignedNames = assignedIds.Count > 0 ? JoinUserNames(assignedIds) : "-";
                // Three spellings count as cancelled.
                var isCanceled = fs.Status is "Canceled" or "Cancelled" or "Anulat";

                List<int> completedIds;
                // A normal step takes its group's completers or else its own UserId. The
                // initiation step is credited to initiatorId. A cancelled step always uses
                // fs.UserId.
                if (!isCanceled && !item.isInit)
                {
                    if (fs.StepGroupId.HasValue && completedByGroup.TryGetValue(fs.StepGroupId.Value, out var completed))
                        completedIds = completed;
                    else
                        completedIds = fs.UserId.HasValue ? new List<int> { fs.UserId.Value } : new List<int>();
                }
                else if (!isCanceled)
                    completedIds = initiatorId.HasValue ? new List<int> { initiatorId.Value } : new List<int>();
                else
                    completedIds = fs.UserId.HasValue ? new List<int> { fs.UserId.Value } : new List<int>();

                // External signing never applies to the init step or to a cancelled step, so such
                // steps keep real user names.
                item.isExternalSigning = !isCanceled && !item.isInit && fs.FlowTamplateStep?.StepType == ExternalSigningType;
                var completedByName = item.isExternalSigning
                    ? "Utilizator extern"
                    : completedIds.Count > 0 ? JoinUserNames(completedIds) : "-";

                var comments = new List<WorkflowStepCommentDTO>();
                // Group comments go through item so the external-signing flag overrides every
                // author name.
                if (fs.StepGroupId.HasValue && commentsByGroup.TryGetValue(fs.StepGroupId.Value, out var groupComments))
                    comments = groupComments.Select(item.ToCommentDto).ToList();

                // This is false for cancelled steps even when group comments exist. A cancelled
                // step with a completion date and text therefore gets both the group comments and
                // the step-level comment.
                var hasGroupComments = !isCanceled
                                       && fs.StepGroupId.HasValue
                                       && commentsByGroup.ContainsKey(fs.StepGroupId.Value);
                if (!hasGroupComments && fs.CompletionDate.HasValue && !string.IsNullOrWhiteSpace(fs.Comments))
                {
                    // For a group completed by [4, 11], the step comment is attributed to user 11.
                    int? lastCompletedBy = completedIds.Count > 0 ? completedIds[completedIds.Count - 1] : null;
                    // The "step:" and "assignee:" prefixes keep ids from the two comment sources
                    // distinct.
                    comments.Add(new WorkflowStepCommentDTO
                    {
                        Id = $"step:{fs.Id}",
                        UserName = item.isExternalSigning
                            ? "Utilizator extern"
                            : lastCompletedBy.HasValue && users.TryGetValue(lastCompletedBy.Value, out var completedByUserName)
                                ? completedByUserName
                                : null,
                        Date = fs.CompletionDate,
                        Message = fs.Comments,
                        Action = fs.Status
                    });
                }

                // Each name yielded by dis(fs.Tags) is mapped to a TagDto with its colour.
                var tags = dis(fs.Tags).Select(ToTagDto).ToList();

                // IsMainPath defaults to true when the template step is missing. UserName carries
                // the initiator on every row. AssignedPersonName checks external signing without
                // the cancel condition, so a cancelled external step still shows "Utilizator
                // extern" as assignee.
                return new WorkflowStepHistoryDTO
                {
                    HistoryStepId = fs.Id,
                    FlowTemplateStepId = fs.FlowTamplateStepId,
                    IsMainPath = fs.FlowTamplateStep?.IsMainPath ?? true,
                    StepName = item.isInit ? "Inițiere flux" : fs.FlowTamplateStep?.Name ?? "-",
                    StepType = item.isInit ? "Inițializare" : fs.FlowTamplateStep?.StepType ?? "-",
                    Status = fs.Status,
                    EntryDate = fs.EntryDate,
                    CompletionDate = fs.CompletionDate,
                    Comments = fs.Comments,
                    Operations = item.isInit ? fs.Comments ?? "Inițiere flux" : fs.FlowTamplateStep?.Observations ?? "-",
                    UserName = initiatorName,
                    Tags = tags,
                    AssignedPersonName = !item.isInit && fs.FlowTamplateStep?.StepType == ExternalSigningType
                        ? "Utilizator extern"
                        : assignedNames,
                    AssignedPersons = assignedIds.Select(item.ToAssignedPerson).ToList(),
                    CompletedByName = completedByName,
                    CommentEntries = comments
                };
            }

            /// <summary>
            /// A name that has no colour entry gets a null Color.
            /// </summary>
            internal TagDto ToTagDto(string name) =>
                new TagDto
                {
                    Text = name,
                    Color = tagColorByName.TryGetValue(name, out var color) ? color : null
                };
        }

        /// <summary>
        /// Per-step state shared by the projections that BuildStepHistory passes to Select.
        /// </summary>
        private sealed class StepHistoryItem
        {
            public bool isExternalSigning;
            public bool isInit;
            public DmsFilesStep fs;
            public StepHistoryBuilder builder;

            /// <summary>
            /// The "assignee:" id prefix makes the entry unique across decision rows.
            /// </summary>
            internal WorkflowStepCommentDTO ToCommentDto(StepGroupDecisionRow comment) =>
                new WorkflowStepCommentDTO
                {
                    Id = $"assignee:{comment.Id}",
                    UserName = isExternalSigning
                        ? "Utilizator extern"
                        : builder.users.TryGetValue(comment.UserId, out var name) ? name : null,
                    Date = comment.DecisionDate,
                    Message = comment.Comments,
                    Action = comment.Decision
                };

            internal WorkflowAssignedPersonDTO ToAssignedPerson(int id)
            {
                var person = new WorkflowAssignedPersonDTO { UserId = id };
                // The name override ignores cancellation, matching AssignedPersonName in
                // BuildStepHistory.
                person.UserName = !isInit && fs.FlowTamplateStep?.StepType == ExternalSigningType
                    ? "Utilizator extern"
                    : builder.users.TryGetValue(id, out var name) ? name : "-";

                // No one has approved the init step. A single-user step counts as approved only
                // when it is "Completed" by that same user. A grouped step needs an "Approved"
                // decision from that user in that group.
                if (isInit)
                    person.HasApproved = false;
                else if (!fs.StepGroupId.HasValue)
                    person.HasApproved = fs.Status == "Completed" && fs.UserId == id;
                else
                    person.HasApproved = builder.decisions.Any(d =>
                        d.StepGroupId == fs.StepGroupId.Value && d.UserId == id && d.Decision == "Approved");
                return person;
            }
        }

        /// <summary>
        /// State for describing the currently open step. IsCurrentTemplateStep dereferences
        /// currentOpen, so that field must be non-null.
        /// </summary>
        private sealed class CurrentStepContext
        {
            public int fileFolderId;
            public List<int> fileFolderIds;
            public int? templateId;
            public DmsFilesStep currentOpen;
            public List<int> stepIds;
            public List<int> groupIds;
            public HashSet<int> userIdsForNames;
            public Dictionary<int, string> users;
            public List<ApprovedAssigneeRow> approvedAssignees;

            internal bool IsCurrentTemplateStep(DmsFlowTamplateStep s) => s.Id == currentOpen.FlowTamplateStepId;

            /// <summary>
            /// Same dropping of unknown and blank names as in StepHistoryBuilder.
            /// </summary>
            internal string JoinUserNames(IEnumerable<int> ids) =>
                string.Join(", ", ids
                    .Select(id => users.TryGetValue(id, out var name) ? name : null)
                    .Where(n => !string.IsNullOrWhiteSpace(n)));
        }

        /// <summary>
        /// Pairs one template step with the shared context so per-assignee projections can reach
        /// both.
        /// </summary>
        private sealed class TemplateStepContext
        {
            public DmsFlowTamplateStep step;
            public CurrentStepContext context;
        }

        /// <summary>
        /// historyStep may be null for a template step not yet reached; its assignees then show as
        /// not approved.
        /// </summary>
        private sealed class AssignedStepContext
        {
            public DmsFilesStep historyStep;
            public TemplateStepContext templateStep;

            internal WorkflowAssignedPersonDTO ToAssignedPerson(int id)
            {
                var person = new WorkflowAssignedPersonDTO { UserId = id };
                // The external-signing name override applies whether or not the step has history.
                person.UserName = templateStep.step.StepType == ExternalSigningType
                    ? "Utilizator extern"
                    : templateStep.context.users.TryGetValue(id, out var name) ? name : "-";

                // The approval rules mirror StepHistoryItem, except that a grouped step counts any
                // approvedAssignees row as approval.
                if (historyStep == null)
                    person.HasApproved = false;
                else if (!historyStep.StepGroupId.HasValue)
                    person.HasApproved = historyStep.Status == "Completed" && historyStep.UserId == id;
                else
                    person.HasApproved = templateStep.context.approvedAssignees.Any(a =>
                        a.StepGroupId == historyStep.StepGroupId.Value && a.UserId == id);
                return person;
            }
        }

        /// <summary>
        /// Shared state for starting or restarting a flow on a folder.
        /// </summary>
        private sealed class WorkflowStartContext
        {
            public int fileFolderId;
            public List<int> chainFolderIds;
            public DmsFilesStep lastStep;
            public int starterUserId;
            public DmsStepGroup group;
            public DateTime now;
            public DmsFilesStep inProgressStep;

            /// <summary>
            /// Matches only the starter's undecided assignment; a null Decision means no decision
            /// has been recorded.
            /// </summary>
            internal bool IsPendingForStarter(DmsStepGroupAssignee a) => a.UserId == starterUserId && a.Decision == null;

            /// <summary>
            /// Every assignee made from one context gets the same now timestamp.
            /// </summary>
            internal DmsStepGroupAssignee CreateAssignee(int uid) =>
                new DmsStepGroupAssignee { StepGroupId = group.Id, UserId = uid, CreatedAt = now };
        }

        /// <summary>
        /// State for building the details of one step.
        /// </summary>
        private sealed class StepDetailsContext
        {
            public int fileFolderId;
            public List<int> chainIds;
            public DmsFilesStep step;
            public HashSet<int> allUserIdsForNames;
            /// <summary>
            /// Keyed by nullable int; plain int ids convert implicitly for the lookup in
            /// JoinUserNames.
            /// </summary>
            public Dictionary<int?, string> users;
            public int languageId;
            public List<DmsMetadataPermissionsOnFlowStep> metadataPermissions;
            public int rootId;
            public int? flowTemplateId;

            internal string JoinUserNames(IEnumerable<int> ids) =>
                string.Join(", ", ids
                    .Select(id => users.TryGetValue(id, out var name) ? name : null)
                    .Where(n => !string.IsNullOrWhiteSpace(n)));

            /// <summary>
            /// The first translation for languageId wins; otherwise the tag's base Name is used.
            /// </summary>
            internal string GetTagName(DmsFileTag t) =>
                t.DmsFileTagsTranslations.FirstOrDefault(translation => translation.LanguageId == languageId)?.Name ?? t.Name;

            /// <summary>
            /// The first permission row with a matching ExtraFieldId applies. A null field id
            /// matches a permission whose id is also null.
            /// </summary>
            internal ExtraFieldValueDTO ToExtraFieldValue(ExtraFieldRow field)
            {
                var permission = metadataPermissions.FirstOrDefault(p => p.ExtraFieldId == field.ExtraFieldId);
                // Required becomes false when null. ValueList keeps empty entries, so "a;;b" gives
                // ["a", "", "b"], and a null or empty string gives null. View and add rights
                // default to true when no permission row matches.
                return new ExtraFieldValueDTO
                {
                    ExtraFieldId = field.ExtraFieldId,
                    ExtraFieldName = field.Name,
                    StringValue = field.StringValue,
                    NumberValue = field.NumberValue,
                    DateTimeValue = field.DateTimeValue,
                    BooleanValue = field.BooleanValue,
                    IntValue = field.IntValue,
                    TypeCode = field.TypeCode,
                    DataSourceProperties = field.DataSourceProperties,
                    Required = field.Required.GetValueOrDefault(),
                    ValueList = !string.IsNullOrEmpty(field.ValueList)
                        ? field.ValueList.Split(';', StringSplitOptions.None).ToList()
                        : null,
                    CanView = permission?.CanView ?? true,
                    CanAdd = permission?.CanAdd ?? true
                };
            }
        }

        private sealed partial class WorkflowStartTaskContext
        {
            /// <summary>
            /// Context used while creating the first step of a flow and its on-enter tasks.
            /// </summary>
            public int flowTemplateId;
            public DmsFlowTamplateStep firstStep;
            public int fileFolderId;
            public DmsStepGroup group;
            public WorkFlowService service;
            public DmsFilesStep inProgressStep;
            public int userId;
            public HashSet<int> userIds;

            /// <summary>
            /// Unlike WorkflowStartContext, this calls service.OraRomaniei() for each assignee, so
            /// the timestamps can differ.
            /// </summary>
            internal DmsStepGroupAssignee CreateAssignee(int uid) =>
                new DmsStepGroupAssignee { StepGroupId = group.Id, UserId = uid, CreatedAt = service.OraRomaniei() };

            /// <summary>
            /// Creates "on_enter" tasks for inProgressStep on behalf of userId.
            /// </summary>
            internal async Task CreateEnterTasksAsync()
            {
                try
                {
                    await service._workflowStepTaskService.CreateTasksForStepAsync(inProgressStep, userId, "on_enter", null, null);
                }
                catch (Exception ex)
                {
                    // Any failure is only written to the console and is not rethrown, so the
                    // caller carries on as if the tasks were created.
                    Console.WriteLine($"[WF_STEP_TASK_ENTER] {ex}");
                }
            }
        }
    }
}
