/*
 * Saves an edited workflow template as a new version of the same row. It first normalizes and
 * validates the request, then checks that the template is live, matches the version the client
 * expects and belongs to the caller's unit, and calls ArchiveCurrentTemplateAsync before changing
 * anything. Template fields and deliverable categories are then rewritten. Request steps whose id
 * matches a stored step are updated in place, the rest are inserted, and stored steps missing from
 * the request are either deleted with their dependent rows or, if run history references them,
 * kept but taken off the main path. A map of resolved step ids, built from client keys or stored
 * ids, then drives assignee replacement, resume targets, transitions and per-step configuration,
 * with the shared context saved in several stages.
 */
using Azure;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Office2016.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Hangfire;
using iText.Kernel.Geom;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using iText.Signatures;
using Newtonsoft.Json;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.XPath;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8629
#pragma warning disable CS8625
namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns false only when no template has this id; the checks written in this method
        /// reject everything else by throwing ArgumentException.
        /// </summary>
        private async Task<bool> UpdateFlowTemplateCoreAsync(
        int id,
        CreateFlowTemplateRequest request)
        {
            // The request is normalized and its next-flow targets are validated before the
            // template is loaded, so later steps read the cleaned values.
            NormalizeExternalSigning(request.Steps);
            string aiDossierCheckPrompt = AiDossierPromptPolicy.NormalizeTemplatePrompt(request.AiDossierCheckPrompt);
            await NormalizeTemplateCategoriesAsync(request);
            await ValidateNextFlowTargetsAsync(id, request);
            var template = await _dmsDB.DmsFlowTamplates
                .Include(t => t.DmsFlowTamplateSteps)
                .FirstOrDefaultAsync(t => t.Id == id);
            if (template == null) return false;
            // A null IsDeleted counts as not deleted, so only archived rows or rows explicitly
            // marked deleted are refused.
            if (template.IsArchived || template.IsDeleted.GetValueOrDefault()) throw new ArgumentException("Versiunile anterioare sunt disponibile doar pentru vizualizare.");
            // This is an optimistic concurrency check that runs only when the client sends a
            // version. For example, if the client opened version 3 and someone has since saved
            // version 4, the save is rejected; a null value skips the check.
            if (request.ExpectedVersionNumber is int expectedVersion && expectedVersion != template.VersionNumber)
                throw new ArgumentException("Șablonul a fost modificat între timp. Redeschide-l înainte de a salva.");
            if (!await _dmsDB.DmsCategories.AnyAsync(c => c.Id == template.CategoryId && c.UnitId == request.UnitId))
                throw new ArgumentException("Șablonul nu aparține unității curente.");
            await PreserveLegacyDocumentsAsync(id, request.UnitId);
            // Ids of the steps under the returned archive row are collected here and matched
            // against request step ids in the final loop, which uses them to decide whether
            // CopyStepConfigurationAsync runs.
            var archive = await ArchiveCurrentTemplateAsync(template);
            var archivedStepIds = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == archive.Id)
                .Select(s => s.Id)
                .ToListAsync();

            // The version number is bumped in place on the live row, for example 4 becomes 5, and
            // the previous state lives on in the archive.
            template.VersionNumber++;
            template.VersionCreatedAt = OraRomaniei();
            // An ActorUserId of zero or below is stored as no user.
            template.VersionCreatedByUserId = request.ActorUserId > 0 ? request.ActorUserId : null;
            // The target type is trimmed and lowercased, so " Department " becomes "department"; a
            // blank value becomes null.
            var normalizedTargetType = request.SendWorkflowTargetType?.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalizedTargetType)) normalizedTargetType = null;
            // Ids of zero or below are dropped and duplicates collapsed, so [3, 0, 3, 7] becomes
            // [3, 7].
            var targetIds = request.SendWorkflowTargetIds?.Where(x => x > 0).Distinct().ToList();
            // The normalized values are written back into the request so that
            // ValidateSendWorkflowTargetAsync checks exactly what gets stored. When there is no
            // target type, the ids are cleared as well.
            request.SendWorkflowTargetType = normalizedTargetType;
            request.SendWorkflowTargetIds = normalizedTargetType == null ? null : targetIds;
            await ValidateSendWorkflowTargetAsync(request);
            template.SendWorkflowTargetType = normalizedTargetType;
            template.SendWorkflowTargeIds = normalizedTargetType == null ? null : ToJsonIds(targetIds!);
            template.Name = request.Name;
            template.AiDossierCheckPrompt = aiDossierCheckPrompt;
            template.CategoryId = request.CategoryId;
            template.CategoryIds = request.CategoryIds.ToList();
            template.DeadlineHours = request.DeadlineHours;
            template.NextFlowTemplateId = request.NextFlowTemplateId;

            // Deliverables are replaced wholesale: every old row is marked for removal, and the
            // new set is added from the request.
            var oldDeliverables = await _dmsDB.DmsFlowTemplateDeliverables
                .Where(d => d.FlowTemplateId == template.Id)
                .ToListAsync();
            _dmsDB.DmsFlowTemplateDeliverables.RemoveRange(oldDeliverables);
            if (request.DeliverableCategoryIds is { Length: > 0 })
            {
                // Ids of zero or below are skipped and repeats kept once, so [5, 5, 0] yields a
                // single row for category 5. If nothing survives the filter, no rows are added.
                var rows = request.DeliverableCategoryIds
                    .Where(cid => cid > 0)
                    .Distinct()
                    .Select(cid => new DmsFlowTemplateDeliverable
                    {
                        FlowTemplateId = template.Id,
                        CategoryId = cid,
                        CreatedAt = OraRomaniei()
                    })
                    .ToList();
                if (rows.Count > 0)
                    _dmsDB.DmsFlowTemplateDeliverables.AddRange(rows);
            }
            // Retain existing steps’ IDs (so DmsFilesSteps / DmsStepGroups aren't orphaned),
            // add new ones (Id=0), delete ones no longer in the request.
            var existingSteps = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == template.Id)
                .ToListAsync();
            // Stored steps are keyed by primary key so each request step can find its row in
            // constant time.
            var existingById = existingSteps.ToDictionary(s => s.Id);
            // Nested step requests are flattened into one list, and a null Steps value is treated
            // as an empty list.
            var requestSteps = FlattenFlowStepRequests(request.Steps ?? new List<FlowTemplateStepRequest>());
            var idsThatRemain = new HashSet<int>();
            // Keys are either the client key or "id:{Id}", as the lookup in the final loop shows,
            // and they are compared case-insensitively.
            var resolvedStepIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Assignees are only collected here. They are written after the deletions, once every
            // step id, including new ones, is known.
            var assigneesPlans = new List<(int stepId, List<FlowTemplateAssigneeRequest> assignees)>();

            // Steps are processed by OrderIndex, with ties broken by Id, so new rows are inserted,
            // and receive their ids, in that order.
            foreach (var s in requestSteps.OrderBy(x => x.OrderIndex).ThenBy(x => x.Id))
            {
                // When a step has a list of assignees, the single DepartmentId and PersonId on the
                // step are cleared and the list takes their place.
                var hasMulti = s.Assignees != null && s.Assignees.Count > 0;
                // Blank policies default to "all" for advancing and "any" for returning; other
                // values are trimmed and lowercased.
                var advance = string.IsNullOrWhiteSpace(s.AdvancePolicy) ? "all" : s.AdvancePolicy.Trim().ToLowerInvariant();
                var retpol = string.IsNullOrWhiteSpace(s.ReturnPolicy) ? "any" : s.ReturnPolicy.Trim().ToLowerInvariant();

                // A positive Id that does not belong to this template's steps falls through to the
                // insert branch and becomes a new row.
                if (s.Id > 0 && existingById.TryGetValue(s.Id, out var db))
                {
                    db.Name = s.Name;
                    db.OrderIndex = s.OrderIndex;
                    db.StepType = s.StepType;
                    db.ExternalSigningJson = SerializeExternalSigning(s);
                    if (hasMulti) { db.DepartmentId = null; db.PersonId = null; }
                    else { db.DepartmentId = s.DepartmentId; db.PersonId = s.PersonId; }
                    db.Tags = s.Tags;
                    // The request's Operations text is stored in the Observations column.
                    db.Observations = s.Operations;
                    db.DeadlineHours = s.DeadlineHours;
                    db.NextFlowTemplateId = s.NextFlowTemplateId;
                    db.ApprovalType = s.ApprovalType;
                    db.WasPersonManuallySelected = s.WasPersonManuallySelected;
                    db.IsParallel = s.IsParallel;
                    db.AdvancePolicy = advance;
                    db.ReturnPolicy = retpol;
                    db.SendEmailOnEnter = s.SendEmailOnEnter;
                    db.IsMainPath = s.IsMainPath;
                    idsThatRemain.Add(db.Id);
                    RegisterResolvedStepId(resolvedStepIds, s, db.Id);
                    assigneesPlans.Add((db.Id, s.Assignees));
                }
                else
                {
                    var newStep = new DmsFlowTamplateStep
                    {
                        Name = s.Name,
                        OrderIndex = s.OrderIndex,
                        StepType = s.StepType,
                        ExternalSigningJson = SerializeExternalSigning(s),
                        DepartmentId = hasMulti ? null : s.DepartmentId,
                        PersonId = hasMulti ? null : s.PersonId,
                        Tags = s.Tags,
                        Observations = s.Operations,
                        FlowTamplateId = template.Id,
                        DeadlineHours = s.DeadlineHours,
                        NextFlowTemplateId = s.NextFlowTemplateId,
                        ApprovalType = s.ApprovalType,
                        WasPersonManuallySelected = s.WasPersonManuallySelected,
                        IsParallel = s.IsParallel,
                        AdvancePolicy = advance,
                        ReturnPolicy = retpol,
                        SendEmailOnEnter = s.SendEmailOnEnter,
                        IsMainPath = s.IsMainPath
                    };
                    _dmsDB.DmsFlowTamplateSteps.Add(newStep);
                    // Save now so we have the new Id for assignees below.
                    await _dmsDB.Instance.SaveChangesAsync();
                    // The id is available here only because of the save just above.
                    idsThatRemain.Add(newStep.Id);
                    RegisterResolvedStepId(resolvedStepIds, s, newStep.Id);
                    assigneesPlans.Add((newStep.Id, s.Assignees));
                }
            }

            // Delete exact retired steps. Historical documents retain their original row.
            var idsToDelete = existingSteps.Where(s => !idsThatRemain.Contains(s.Id)).Select(s => s.Id).ToList();
            // Only stored steps that no request step kept or created are considered for removal.
            if (idsToDelete.Count > 0)
            {
                // Referenced steps represent finished work history. Their audit rows are immutable,
                // so clear only future-only references created before modern version snapshots.
                var historicalStepIds = (await _dmsDB.DmsFilesSteps
                    .Where(s => idsToDelete.Contains(s.FlowTamplateStepId ?? 0))
                    .Select(s => s.FlowTamplateStepId)
                    .Distinct()
                    .ToListAsync())
                    .Concat(await _dmsDB.DmsStepGroups
                        .Where(g => idsToDelete.Contains(g.FlowTamplateStepId ?? 0))
                        .Select(g => g.FlowTamplateStepId)
                        .Distinct()
                        .ToListAsync())
                    .ToHashSet();
                // Steps that DmsFilesSteps or DmsStepGroups still point to are kept. They are
                // taken off the main path and lose their resume target, so new runs no longer
                // reach them.
                foreach (var retiredStep in existingSteps.Where(s => historicalStepIds.Contains(s.Id)))
                {
                    retiredStep.IsMainPath = false;
                    retiredStep.ResumeFlowTemplateStepId = null;
                }
                // For example, if steps 10 and 11 are retired and only 11 has history, only step
                // 10 and its dependent rows are removed.
                var deletableStepIds = idsToDelete.Where(stepId => !historicalStepIds.Contains(stepId)).ToList();

                // Permissions, assignees, API triggers, email alerts and tasks are loaded only for
                // deletable steps, so history-bearing steps keep all of theirs.
                var mdPerms = await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                    .Where(p => deletableStepIds.Contains(p.FlowTemplateStepId)).ToListAsync();
                var docPerms = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                    .Where(p => deletableStepIds.Contains(p.FlowTemplateStepId)).ToListAsync();
                var oldAssignees = await _dmsDB.DmsFlowTamplateStepAssignees
                    .Where(a => deletableStepIds.Contains(a.FlowTamplateStepId)).ToListAsync();
                var apiTriggers = await _dmsDB.DmsFlowStepApiTriggers
                    .Where(a => deletableStepIds.Contains(a.FlowTemplateStepId)).ToListAsync();
                var emailAlerts = await _dmsDB.DmsFlowStepEmailAlerts
                    .Where(a => deletableStepIds.Contains(a.FlowTemplateStepId)).ToListAsync();
                var stepTasks = await _dmsDB.DmsFlowStepTasks
                    .Where(t => deletableStepIds.Contains(t.FlowTemplateStepId)).ToListAsync();

                _dmsDB.DmsMetadataPermissionsOnFlowSteps.RemoveRange(mdPerms);
                _dmsDB.DmsDocumentsPermissionsOnFlowSteps.RemoveRange(docPerms);
                _dmsDB.DmsFlowTamplateStepAssignees.RemoveRange(oldAssignees);
                _dmsDB.DmsFlowStepApiTriggers.RemoveRange(apiTriggers);
                _dmsDB.DmsFlowStepEmailAlerts.RemoveRange(emailAlerts);
                _dmsDB.DmsFlowStepTasks.RemoveRange(stepTasks);

                var stepsToDelete = existingSteps.Where(s => deletableStepIds.Contains(s.Id)).ToList();
                _dmsDB.DmsFlowTamplateSteps.RemoveRange(stepsToDelete);
            }

            // Existing-id steps: replace assignees wholesale.
            if (idsThatRemain.Count > 0)
            {
                // The kept ids include newly inserted steps, which have no old assignees, so for
                // them this removal finds nothing.
                var oldForRemain = await _dmsDB.DmsFlowTamplateStepAssignees
                    .Where(a => idsThatRemain.Contains(a.FlowTamplateStepId)).ToListAsync();
                _dmsDB.DmsFlowTamplateStepAssignees.RemoveRange(oldForRemain);

                // Only assignees with a department, a person, or the "initiator" approval type are
                // stored. Entries that match on step, department, person and normalized approval
                // type collapse into one, because anonymous types compare by value.
                var toInsert = assigneesPlans
                    .Where(p => p.assignees != null && p.assignees.Count > 0)
                    .SelectMany(p => p.assignees
                        .Where(a => a.DepartmentId.HasValue || a.PersonId.HasValue || a.ApprovalType == "initiator")
                        .Select(a => new { p.stepId, a.DepartmentId, a.PersonId, Appr = NormalizeStepAssigneeApprovalType(a) })
                        .Distinct()
                        .Select(x => new DmsFlowTamplateStepAssignee
                        {
                            FlowTamplateStepId = x.stepId,
                            DepartmentId = x.DepartmentId,
                            PersonId = x.PersonId,
                            ApprovalType = x.Appr
                        }))
                    .ToList();
                if (toInsert.Count > 0)
                    _dmsDB.DmsFlowTamplateStepAssignees.AddRange(toInsert);
            }
            // Resume targets are applied only after every request step has a resolved id, so a
            // target can point at a step created in this same call.
            ApplyResumeTargets(requestSteps, resolvedStepIds, template.Id);
            // Steps and assignees are saved before transitions are rebuilt from the same id map.
            await _dmsDB.Instance.SaveChangesAsync();
            await UpdateFlowTransitionsAsync(template.Id, requestSteps, resolvedStepIds, request.UnitId);
            foreach (var step in requestSteps)
            {
                // The key is built the same way RegisterResolvedStepId is fed: the trimmed client
                // key if there is one, otherwise "id:" followed by the request id.
                var targetId = resolvedStepIds[!string.IsNullOrWhiteSpace(step.ClientKey)
                    ? step.ClientKey!.Trim()
                    : $"id:{step.Id}"];
                // Configuration is copied first and saved, so ApplyStepFeatureDraftsAsync then
                // works on top of the copied settings.
                if (archivedStepIds.Contains(step.Id)) await CopyStepConfigurationAsync(step.Id, targetId);
                await _dmsDB.Instance.SaveChangesAsync();
                await ApplyStepFeatureDraftsAsync(step, targetId, request.UnitId);
            }
            // A final save persists whatever the last draft application left pending.
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }
    }

}
