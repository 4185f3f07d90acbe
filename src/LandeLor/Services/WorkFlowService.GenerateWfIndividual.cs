/*
 * Starts an individual-step workflow for a draft file folder inside one database transaction. The
 * folder is moved to in-progress, and one file step row with default custom field values is
 * created for each INDIVIDUAL template step. Each step gets a step group with its assignees, taken
 * from the payload or resolved from the template's responsible rules. The first step is then
 * opened, logged, emailed and notified, and "on_enter" API triggers run for every step. Each
 * SaveChangesAsync call is placed so that generated Ids exist before later rows reference them.
 */
using Microsoft.AspNetCore.Mvc.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Drawing.Printing;
using System.Linq;
using LandeLor.Authenticator;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
namespace LandeLor.Services;
public partial class WorkFlowService : IWorkFlowService
{
    #region Additional functions
    /// <summary>
    /// Returns false only when the folder is missing or not a draft, and no write happens before
    /// that check. The assignees list is applied to every step group, and departmentId, personId,
    /// tags and comments only fill folder fields that are still null.
    /// </summary>
    public async Task<bool> GenerateWfIndividualAsync
        (
        int fileFolderId,
        int starterUserId,
        int? departmentId,
        int? personId,
        string? tags,
        string? comments,
        List<IndividualAssigneeDTO> assignees,
        string? advancePolicy, // "immediate" | "manual"
        bool publicManualResponse
        )
    {
        // Only folders with status 3 may start; a successful start moves them to 4.
        const int FF_DRAFT = 3;        // Stagat (BD)
        const int FF_IN_PROGRESS = 4;  // În lucru (BD)

        // helpers
        DateTime Now() => DateTime.Now;

        // Writes the result into a.ResolvedUserId on the object passed in. The directory user list
        // is loaded only when a DepartmentId is present, so without a department the Leader and
        // department-bound Specific branches cannot match.
        async Task ResolveResponsibleAsync(DmsFlowTamplateStepAssignee a)
        {
            List<LandeLor.Authenticator.DirectoryUserDepartment>? unit = null;
            if (a.DepartmentId.HasValue)
            {
                unit = (await _directoryUserService.GetUsersWithDepartmentsAsync()).ToList();
            }

            switch ((ResponsibleRuleType)a.ResponsibleRuleType)
            {
                case ResponsibleRuleType.Leader:
                    // The first user in the department with IsLeader true wins. If none matches,
                    // the result is null; if there is no department, ResolvedUserId keeps whatever
                    // value it already had.
                    if (a.DepartmentId is int depLead && unit is not null)
                    {
                        a.ResolvedUserId = unit
                            .FirstOrDefault(ud => ud.DepartmentId == a.DepartmentId && (ud.IsLeader ?? false))
                            ?.Id;
                    }
                    break;

                case ResponsibleRuleType.Specific:
                    // With a department, the person must belong to it. For example, department 12
                    // and person 40 outside it gives null, but the caller then falls back to
                    // PersonId 40 anyway.
                    if (a.DepartmentId is int dep && a.PersonId is int pid && unit is not null)
                    {
                        a.ResolvedUserId = unit
                            .FirstOrDefault(ud => ud.DepartmentId == a.DepartmentId && ud.Id == a.PersonId)
                            ?.Id;
                    }
                    else if (a.PersonId is int pidOnly)
                    {
                        a.ResolvedUserId = pidOnly;
                    }
                    break;

                // Any other rule value clears the resolution, so the caller falls back to
                // PersonId.
                default:
                    a.ResolvedUserId = null;
                    break;
            }
        }

        // The session isolation level is set before BEGIN so that it applies to the transaction
        // opened next.
        async Task<IDbContextTransaction> OpenTxAsync()
        {
            var cs = _dmsContext.Database.GetConnectionString() ?? "";
            // A connection string containing "password=" gets the MySQL form; anything else,
            // including a null string mapped to "", gets the PostgreSQL form.
            var sp = cs.Contains("password=", StringComparison.OrdinalIgnoreCase)
                ? "SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED"
                : "SET SESSION CHARACTERISTICS AS TRANSACTION ISOLATION LEVEL READ COMMITTED";
            await _dmsContext.Database.ExecuteSqlRawAsync(sp);
            return await _dmsContext.Database.BeginTransactionAsync();
        }

        // All the work happens here; returns true on success
        async Task<bool> WorkAsync()
        {
            // 1) Folder
            var folder = await _dmsContext.DmsFilesFolders
                .Where(f => f.Id == fileFolderId && f.IsLastVersion && !f.IsDeleted)
                .FirstOrDefaultAsync();

            // Returning here leaves the transaction with no changes, so the later commit writes
            // nothing.
            if (folder == null || folder.Status != FF_DRAFT)
                return false;

            // Existing folder values win and parameters only fill nulls; for example, stored Tags
            // "a" stay "a" even if tags is "b".
            folder.DepartmentId = folder.DepartmentId ?? departmentId;
            folder.PersonId = folder.PersonId ?? personId;
            folder.Tags = folder.Tags ?? tags;
            folder.Comments = folder.Comments ?? comments;

            // A blank policy keeps the stored one or defaults to "immediate"; otherwise it is
            // lowercased, so "Manual" becomes "manual".
            folder.AdvancePolicy = string.IsNullOrWhiteSpace(advancePolicy)
                ? (folder.AdvancePolicy ?? "immediate")
                : advancePolicy.ToLowerInvariant();

            // Restarts versioning at 1 (based on 0) and points the step cursor at order number 1.
            folder.Status = FF_IN_PROGRESS;
            folder.Version = 1;
            folder.BasedOfVersion = 0;
            folder.CurrentFlowStepOrderNumber = 1;

            // Saved before the template is fetched or built from this folder.
            await _dmsContext.SaveChangesAsync();

            // 2) Template & Steps (=> template custom_fields)
            var tpl = await _flow.GetOrBuildTemplateAsync(_dmsContext, folder, starterUserId);

            // INDIVIDUAL steps for the individual-step flow
            var tplSteps = await _dmsContext.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == tpl.Id && !s.IsDeleted && s.StepType == "INDIVIDUAL")
                .OrderBy(s => s.OrderNumber)
                .ToListAsync();

            // 3) Create all DmsFilesStep rows — seed CustomFieldsValues from template custom_fields
            var filesSteps = new List<DmsFilesStep>(tplSteps.Count);

            // One file step per template step, in OrderNumber order; later loops rely on index i
            // matching across tplSteps, filesSteps and groups. With zero steps, nothing is created
            // here and the later First() calls throw, which rolls back the transaction.
            foreach (var s in tplSteps)
            {
                // Order 1 starts as "În lucru" and the others as "Următor"; the first step's
                // status is overwritten later.
                var fs = new DmsFilesStep
                {
                    FileFolderId = folder.Id,
                    FlowTamplateStepId = s.Id,
                    StepType = s.StepType,
                    OrderNumber = s.OrderNumber,
                    Status = s.OrderNumber == 1 ? "În lucru" : "Următor",
                    CreatedBy = starterUserId,
                    CreatedAt = Now(),
                    OriginStepAssignees = false,
                    StepCompletedBy = null,
                    StepCompletedAt = null
                };

                // Seed dynamic values from template definitions with safe default by type
                var fields = await _formTemplates.GetCustomFieldsForFlowTemplateAsync(
                    _dmsContext,
                    folder.DomainId,
                    tpl.Id,
                    s.Id);

                // Keys are case-insensitive, so fields "Nume" and "nume" collapse into one entry
                // and the last default wins.
                var bag = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, t) in fields)
                    bag[name] = CustomFormFieldTypes.DefaultValueFor(t);

                // Stored as a JSON object that maps each field name to its type's default value.
                fs.CustomFieldsValues = System.Text.Json.JsonSerializer.Serialize(bag);
                filesSteps.Add(fs);

            }

            await _dmsContext.DmsFilesSteps.AddRangeAsync(filesSteps);
            // This save generates the file step Ids that the step groups reference below.
            await _dmsContext.SaveChangesAsync();

            // 4) Step group(s) per INDIVIDUAL step — persist individual assignees
            var groups = new List<DmsStepGroup>(tplSteps.Count);

            {
                var now = Now();
                for (int i = 0; i < tplSteps.Count; i++)
                {
                    var tplStep = tplSteps[i];
                    var fileStep = filesSteps[i];

                    // Copies the operator, quorum and deadline settings from the template step,
                    // and links the group to both the file step and the template step.
                    var g = new DmsStepGroup
                    {
                        Name = $"Grup pentru {tplStep.Title}",
                        DepartmentId = tplStep.DepartmentId, // persist CT dept on instance
                        PersonId = tplStep.PersonId, // persist CT person on instance
                        Operator = tplStep.Operator,
                        Quorum = tplStep.Quorum,
                        QuorumType = tplStep.QuorumType,
                        DeadlineNumber = tplStep.DeadlineNumber,
                        DeadlineDate = tplStep.DeadlineDate,
                        DeadlineType = tplStep.DeadlineType,
                        CreatedBy = starterUserId,
                        CreatedAt = Now(),
                        FileFolderStepId = fileStep.Id,
                        FlowTamplateStepId = tplStep.Id
                    };

                    groups.Add(g);
                    await _dmsContext.DmsStepGroups.AddAsync(g);
                }
            }

            // Group Ids must exist before assignee rows can use group.Id.
            await _dmsContext.SaveChangesAsync();

            {
                var now = Now();
                for (int i = 0; i < tplSteps.Count; i++)
                {
                    var tplStep = tplSteps[i];
                    var group = groups[i];

                    // Prefer the payload's individual assignees; if absent, load from template step
                    var payloadAssignees = assignees; // from parameter
                    // Queried for every step, even when payload assignees make these rows unused.
                    var tmplAssignees = await _dmsContext.DmsFlowTamplateStepAssignees
                                                        .AsNoTracking()
                                                        .Where(a => a.FlowTamplateStepId == tplStep.Id && !a.IsDeleted)
                                                        .ToListAsync();

                    // If payload assignee provides only UserId, we keep it as is.
                    // If payload is absent/empty, materialize from template rows and resolve rule -> ResolvedUserId.
                    var toInsert = new List<DmsStepGroupAssignee>();

                    // The same payload list is inserted into every group, and entries with UserId
                    // 0 or less are skipped. For example, with 3 steps and users [5, 0], each of
                    // the 3 groups gets one row for user 5.
                    if (payloadAssignees is { Count: > 0 })
                    {
                        foreach (var a in payloadAssignees)
                        {
                            // a.UserId is required by contract; pass-through
                            if (a.UserId > 0)
                            {
                                toInsert.Add(new DmsStepGroupAssignee
                                {
                                    StepGroupId = group.Id,
                                    UserId = a.UserId,
                                    CreatedAt = now
                                });
                            }
                        }
                    }
                    else
                    {
                        // materialize from template
                        foreach (var ta in tmplAssignees)
                        {
                            // clone to a writable object to resolve rule (don’t mutate tracked CT rows)
                            var clone = new DmsFlowTamplateStepAssignee
                            {
                                DepartmentId = ta.DepartmentId,
                                PersonId = ta.PersonId,
                                ResponsibleRuleType = ta.ResponsibleRuleType,
                                ResolvedUserId = ta.ResolvedUserId
                            };

                            // Resolve specific/leader into ResolvedUserId
                            await ResolveResponsibleAsync(clone);

                            // A null resolution falls back to PersonId; rows with neither are
                            // skipped.
                            int? uid = clone.ResolvedUserId ?? clone.PersonId;
                            if (uid.HasValue)
                            {
                                toInsert.Add(new DmsStepGroupAssignee
                                {
                                    StepGroupId = group.Id,
                                    UserId = uid.Value,
                                    CreatedAt = now
                                });
                            }
                        }
                    }

                    // Rows are only queued here; the single SaveChangesAsync after the loop writes
                    // all groups' assignees.
                    if (toInsert.Count > 0)
                    {
                        await _dmsContext.DmsStepGroupAssignees.AddRangeAsync(toInsert);
                    }
                }

                await _dmsContext.SaveChangesAsync();
            }

            // 5) Open only FIRST step (group) — no tasks
            var firstStep = filesSteps.First();
            // Only the first file step is opened and stamped with AssignedAt; later steps keep
            // "Următor".
            firstStep.Status = "În Progres";
            firstStep.AssignedAt = DateTime.Now;
            await _dmsContext.SaveChangesAsync();

            // 6) Notify assignees of the first group
            var firstAssigneeIds = await _dmsContext.DmsStepGroupAssignees
                .Where(a => a.StepGroupId == groups.First().Id)
                .Select(a => a.UserId)
                .ToListAsync();

            var refsInProgress = await EnsureRefsForFolderAsync(fileFolderId);
            // Converted because the log call takes a nullable decimal step id.
            decimal? stepIdForLog = Convert.ToDecimal(firstStep.Id);

            // Records the first step entering progress, tagged with the folder's unit reference.
            await LogUiAsync(
                fileFolderId: fileFolderId,
                notificationStepId: stepIdForLog,
                note: "file_step_in_progress",
                createdByUserId: starterUserId,
                unitId: refsInProgress.unitId,
                unitName: refsInProgress.unitName);


            // enteringUserId + persist step-side messages
            await RunFirstStepOnEnterAsync(firstStep, starterUserId);
            // external email on IN PROGRESS enter (ALL assignees)
            try
            {
                // Email failures are only written to the console, so the start still completes and
                // commits.
                await _workflowEmailAlertService.SendEmailOnStepEnteredAsync(firstStep, enteringUserId: starterUserId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_EMAIL_ENTER] {ex}");
            }

            // The unit name is shown in the notification text sent to each first-group assignee.
            var (unitIdForSubject, unitNameForSubject) = await GetUnitAndNameAsync(fileFolderId);
            foreach (var uid in firstAssigneeIds)
            {
                await NotifyAsync(
                    userId: uid,
                    fileFolderId: fileFolderId,
                    subject: "Ai primit un pas de flux",
                    content: $"Ți-a fost asignat documentul '{unitNameForSubject}'.");
            }

            // Flushes any changes still tracked on the context after logging and notifications.
            await _dmsContext.SaveChangesAsync();

            // 7) Run import/API triggers for all individual steps, in order
            var stepIds = await _dmsContext.DmsFilesSteps
                .AsNoTracking()
                .Where(fs => fs.FileFolderId == fileFolderId && fs.StepType == "INDIVIDUAL" && !fs.IsDeleted)
                .OrderBy(fs => fs.OrderNumber)
                .Select(fs => fs.Id)
                .ToListAsync();

            // Triggers run for every INDIVIDUAL step, not just the first, in OrderNumber order. A
            // failing step is logged, and the loop moves on.
            foreach (var stepId in stepIds)
            {
                // Load the step
                var stepEntity = await _dmsContext.DmsFilesSteps.FirstAsync(fs => fs.Id == stepId);

                try
                {
                    await _workflowApiTriggerService.RunTriggersForStepAsync(
                        step: stepEntity,
                        triggerPoint: "on_enter",          // <-- import on entering the step
                        actingUserId: starterUserId,       // user who configured/activated
                        resourceRow: null                  // no CT row payload
                    );
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_API_TRIGGER_ENTER_INDIVIDUAL] stepId={stepId} folderId={fileFolderId} {ex}");
                }
            }

            var (unitIdForIndividualSubmitSubject, unitNameForIndividualSubmitSubject) = await GetUnitAndNameAsync(fileFolderId);

            // Distinct non-zero payload user ids, for example [4, 4, 0, 9] gives 4 and 9. An empty
            // payload sends nothing here.
            var distinct = assignees
                .Where(a => a.UserId != 0)
                .Select(a => a.UserId)
                .Distinct()
                .ToList();

            foreach (var uid in distinct)
            {
                await NotifyAsync(
                    userId: uid,
                    fileFolderId: fileFolderId,
                    subject: "Ai primit un pas de flux",
                    content: $"Ți-a fost asignat documentul '{unitNameForIndividualSubmitSubject}'."
                );
            }

            // The only success exit; every other outcome either returned false earlier or threw.
            return true; // NECESAR
        }

        // If WorkAsync throws, CommitAsync is skipped, and disposing the uncommitted transaction
        // rolls back every save made inside it.
        using var exTx = await OpenTxAsync();            // <-- own transaction (no execution strategy here)
        var ok = await WorkAsync();
        // Commits even when ok is false; that path has made no changes.
        await exTx.CommitAsync();
        return ok;
    }
    #endregion
}
