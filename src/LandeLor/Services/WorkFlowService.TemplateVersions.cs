/*
 * Manages the versions of flow templates. It archives the live template by copying it and its
 * steps, and restores an archived version as the current one, moving folders, expressions and
 * activations onto it. It copies a version's graph of steps, rules, values and runs into the
 * template of its newest entity body, and stamps in-flight documents with rule snapshots before a
 * version is published. It also lists versions, merges returned multi-user assignments into step
 * groups, and applies local-button settings to a step's rules. All of these share the _dmsDB
 * context and save often, because later rows need the ids generated for earlier ones.
 * RestoreTemplateVersionAsync runs inside BeginTemplateVersionTransactionAsync's transaction and
 * calls PreserveLegacyDocumentsAsync, then FreezeTemplateGraphAsync, which in turn relies on
 * CopyStepConfigurationAsync and HangUnderParentCopies.
 */
using LandeLor.DTOs;
using System.ComponentModel.DataAnnotations;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Utilities;
using DevExtreme.AspNet.Data;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml;
using Microsoft.EntityFrameworkCore;
using System.Net.Mail;
using System.Collections.Concurrent;
using iText.Signatures;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    /// <summary>
    /// In-progress rows of one entry (same step, entry time and manual key) that are
    /// assigned directly to two or more users, one of them the given user, are turned
    /// into a step group: the first row carries the group, the others are canceled.
    /// </summary>
    private async Task<bool> NormalizeReturnedAssignmentsAsync(int folderId, int userId)
    {
        // The candidates are in-progress rows of the folder that are not yet in a group and have a
        // direct user. They are loaded into memory, so the grouping and the distinct-user checks
        // below run on the client.
        var rows = await _dmsDB.DmsFilesSteps
            .Where(s => s.FileFolderId == folderId && s.Status == "In Progress" && s.StepGroupId == null && s.UserId != null)
            .ToListAsync();
        // Rows are grouped by step, entry time and manual key. A group is kept only if it has an
        // entry time, contains the given user and has at least two distinct users. Example: rows
        // for users 5 and 7 on the same step, time and key with userId 5 give one batch. Two rows
        // for user 5 alone give a distinct count of 1 and are dropped.
        var batches = rows
            .GroupBy(s => new
            {
                s.FlowTamplateStepId,
                s.EntryDate,
                s.ManualStepKey
            })
            .Where(g => g.Key.EntryDate != null
                        && g.Any(s => s.UserId == userId)
                        && g.Select(s => s.UserId).Distinct().Count() > 1)
            .ToList();
        // Returns false before any transaction or lock is taken when nothing qualifies.
        if (batches.Count == 0) return false;

        // A transaction is begun only when the caller has none. In the other case the variable
        // stays null, so this method neither commits nor disposes the caller's transaction.
        var transaction = _dmsDB.Instance.Database.CurrentTransaction == null ? await _dmsDB.Instance.Database.BeginTransactionAsync() : null;
        try
        {
            // On PostgreSQL a transaction-scoped advisory lock, keyed by a fixed number and the
            // folder id, makes concurrent normalizations of one folder wait for each other until
            // commit or rollback. Other providers take no lock.
            if (_dmsDB.Instance.Database.IsNpgsql())
                await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(20261029, {folderId})");

            var changed = false;
            foreach (var batch in batches)
            {
                // Each row is reloaded after the lock is held, so a grouping or cancellation
                // written by another caller before the lock was taken is seen by the filter below.
                foreach (var row in batch) await _dmsDB.Instance.Entry(row).ReloadAsync();
                // The filter on status and group is applied again to the fresh values. Ordering by
                // id makes the lowest-id row the one that carries the group.
                var active = batch.Where(s =>
                    s.Status == "In Progress" &&
                    s.StepGroupId == null)
                    .OrderBy(s => s.Id)
                    .ToList();
                // After the reload, a batch with fewer than two distinct active users no longer
                // needs a group and is skipped.
                if (active.Select(s => s.UserId).Distinct().Count() < 2) continue;

                // EntryDate is known to be non-null here, because the batch filter excluded groups
                // without it.
                var enteredAt = batch.Key.EntryDate!.Value;
                // Only entries opened by a return are normalized.
                if (!await _dmsDB.DmsFilesSteps.AnyAsync(s => s.FileFolderId == folderId && s.Status == "Returned" && s.CompletionDate == enteredAt)) continue;
                var group = new DmsStepGroup
                {
                    FileFolderId = folderId,
                    FlowTamplateStepId = batch.Key.FlowTamplateStepId,
                    EntryDate = enteredAt,
                    Status = "In Progress"
                };
                // The group is saved on its own so that group.Id is generated before the assignees
                // and the kept row refer to it.
                _dmsDB.DmsStepGroups.Add(group);
                await _dmsDB.Instance.SaveChangesAsync();

                // One assignee is added per distinct user, stamped with the entry time. Example:
                // active rows for users 5, 7 and 7 produce assignees 5 and 7 only.
                _dmsDB.DmsStepGroupAssignees.AddRange(active
                    .Select(s => s.UserId!.Value)
                    .Distinct()
                    .Select(id => new DmsStepGroupAssignee
                    {
                        StepGroupId = group.Id,
                        UserId = id,
                        CreatedAt = enteredAt
                    }));
                // The first active row becomes the group's row. Its user is cleared, so the
                // assignment is carried by the group and its assignees instead.
                active[0].StepGroupId = group.Id;
                active[0].UserId = null;
                foreach (var duplicate in active.Skip(1))
                {
                    // Every other active row is canceled, with the entry time as its completion
                    // date.
                    duplicate.Status = "Canceled";
                    duplicate.CompletionDate = enteredAt;
                }
                changed = true;
            }

            // The assignees and row changes are written in one save, and only when at least one
            // batch was changed.
            if (changed) await _dmsDB.Instance.SaveChangesAsync();
            // Only a transaction begun here is committed. Inside a caller's transaction nothing is
            // committed by this method.
            if (transaction != null) await transaction.CommitAsync();
            // Returns true whenever a batch passed the first filter, even if every batch was
            // skipped after the reload.
            return true;
        }
        finally
        {
            // Disposing an owned transaction that was not committed rolls it back, so an exception
            // undoes the group rows saved above.
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Starts the transaction used by the version-changing methods, or joins the caller's. It
    /// returns the transaction only when this call began it, so the caller commits only what it
    /// owns.
    /// </summary>
    private async Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction?> BeginTemplateVersionTransactionAsync()
    {
        // Non-relational providers get neither a transaction nor a lock, and the method returns
        // null.
        if (!_dmsDB.Instance.Database.IsRelational()) return null;
        var transaction = _dmsDB.Instance.Database.CurrentTransaction == null
            ? await _dmsDB.Instance.Database.BeginTransactionAsync()
            : null;
        // On Npgsql, one advisory lock with a fixed key makes every template version change wait
        // for the others while the transaction lasts. The lock is held by whichever transaction is
        // current, owned or joined.
        if (_dmsDB.Instance.Database.ProviderName?.Contains("Npgsql") == true)
            await _dmsDB.Instance.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(724810051)");
        return transaction;
    }

    /// <summary>
    /// Makes an unsaved clone of a tracked row. The source must be tracked by the context, because
    /// its values are read from the change tracker.
    /// </summary>
    private T CopyConfigurationRow<T>(T source) where T : class
    {
        // ToObject builds a new instance of the entity type from the tracked property values.
        var copy = (T)_dmsDB.Instance.Entry(source).CurrentValues.ToObject();
        // The key is reset to 0 so that the store generates a new one when the clone is added. The
        // entity type must have a property named "Id".
        _dmsDB.Instance.Entry(copy).Property("Id").CurrentValue = 0;
        return copy;
    }

    /// <summary>
    /// Copies the configuration rows of one step onto another step.
    /// </summary>
    private async Task CopyStepConfigurationAsync(int sourceId, int targetId)
    {
        // Roles, positions, transaction steps and substeps are rebuilt field by field with the
        // target step id. The remaining five kinds are cloned with CopyConfigurationRow, which
        // keeps every value except Id. The queries are tracked because CopyConfigurationRow reads
        // through the change tracker.
        foreach (var r in await _dmsDB.DmsWorkflowStepRoles.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(new DmsWorkflowStepRole
            {
                StepId = targetId,
                RoleId = r.RoleId,
                UnitId = r.UnitId,
                Organization = r.Organization
            });
        foreach (var r in await _dmsDB.DmsWorkflowStepPositions.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(new DmsWorkflowStepPosition
            {
                StepId = targetId,
                PositionId = r.PositionId,
                Name = r.Name,
                UnitId = r.UnitId,
                Organization = r.Organization
            });
        foreach (var r in await _dmsDB.DmsTransactionSteps.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(new DmsTransactionStep { StepId = targetId, TransactionId = r.TransactionId });
        foreach (var r in await _dmsDB.DmsTransactionStepSubsteps.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(new DmsTransactionStepSubstep { StepId = targetId, SubstepId = r.SubstepId });
        foreach (var r in await _dmsDB.DmsSignatureRequirements.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(CopyConfigurationRow(r));
        foreach (var r in await _dmsDB.DmsStepPreservations.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(CopyConfigurationRow(r));
        foreach (var r in await _dmsDB.DmsUnsignedPublicationValidations.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(CopyConfigurationRow(r));
        foreach (var r in await _dmsDB.DmsPublicationValidationRelatedTemplates.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(CopyConfigurationRow(r));
        foreach (var r in await _dmsDB.DmsPublicationValidationTransitions.Where(r => r.StepId == sourceId).ToListAsync())
            _dmsDB.Instance.Add(CopyConfigurationRow(r));
        // All the added rows, together with any other pending changes in the context, are written
        // in this single save.
        await _dmsDB.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Turns the live template into a new version: the live row keeps its id, and an archived copy
    /// of it and of its steps is inserted. Returns the archive.
    /// </summary>
    private async Task<DmsFlowTamplate> ArchiveCurrentTemplateAsync(DmsFlowTamplate current)
    {
        // The live template's users, occupations, matrices and transaction templates are deleted
        // directly in the database with ExecuteDeleteAsync, bypassing the change tracker. They are
        // not carried into the archive.
        await _dmsDB.DmsFlowTamplateUsers
            .Where(r => r.FlowTamplateId == current.Id)
            .ExecuteDeleteAsync();
        await _dmsDB.DmsFlowTamplateOccupations
            .Where(r => r.FlowTamplateId == current.Id)
            .ExecuteDeleteAsync();
        await _dmsDB.DmsWorkflowMatrices
            .Where(r => r.FlowTamplateId == current.Id)
            .ExecuteDeleteAsync();
        await _dmsDB.DmsTransactionTemplates
            .Where(r => r.FlowTemplateId == current.Id)
            .ExecuteDeleteAsync();

        // The live row keeps its id and goes on as the newest version; the archive is a copy of
        // it and of its steps with their configuration. Versions are listed by this flag and by
        // VersionRootId.
        current.VersionRootId ??= current.Id;
        // The archive starts as a clone of the live row's values under a new id, including the
        // VersionRootId set just above.
        var archive = CopyConfigurationRow(current);
        // The archive gets its own list, so the two entities do not share one CategoryIds
        // instance.
        archive.CategoryIds = current.CategoryIds.ToList();
        archive.IsArchived = true;
        archive.ArchivedAt = DateTime.Now;
        _dmsDB.DmsFlowTamplates.Add(archive);
        // Saved first so that archive.Id exists before the steps are pointed at it.
        await _dmsDB.Instance.SaveChangesAsync();
        var archivedSteps = new Dictionary<int, DmsFlowTamplateStep>();
        // Steps are read untracked, so resetting Id to 0 and changing FlowTamplateId turns each
        // into a new insert. Each step is saved on its own, so its new id is known for its child
        // rows.
        foreach (var step in await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == current.Id).AsNoTracking().ToListAsync())
        {
            var sourceId = step.Id;
            step.Id = 0;
            step.FlowTamplateId = archive.Id;
            _dmsDB.DmsFlowTamplateSteps.Add(step);
            await _dmsDB.Instance.SaveChangesAsync();
            // Maps the source step id to the copy, for the parent remapping after the loop.
            archivedSteps[sourceId] = step;
            // Assignees and document and metadata permissions are cloned the same way: read
            // untracked, Id reset, pointed at the step copy. They are written by the save inside
            // CopyStepConfigurationAsync.
            foreach (var a in await _dmsDB.DmsFlowTamplateStepAssignees.Where(a => a.FlowTamplateStepId == sourceId).AsNoTracking().ToListAsync()) { a.Id = 0; a.FlowTamplateStepId = step.Id; _dmsDB.DmsFlowTamplateStepAssignees.Add(a); }
            foreach (var p in await _dmsDB.DmsDocumentsPermissionsOnFlowSteps.Where(p => p.FlowTemplateStepId == sourceId).AsNoTracking().ToListAsync()) { p.Id = 0; p.FlowTemplateStepId = step.Id; _dmsDB.DmsDocumentsPermissionsOnFlowSteps.Add(p); }
            foreach (var p in await _dmsDB.DmsMetadataPermissionsOnFlowSteps.Where(p => p.FlowTemplateStepId == sourceId).AsNoTracking().ToListAsync()) { p.Id = 0; p.FlowTemplateStepId = step.Id; _dmsDB.DmsMetadataPermissionsOnFlowSteps.Add(p); }
            await CopyStepConfigurationAsync(sourceId, step.Id);
        }
        // Nested steps are hung under the archive's copy of their parent, not the live one.
        HangUnderParentCopies(archivedSteps);
        // Writes the parent pointers changed by HangUnderParentCopies.
        await _dmsDB.Instance.SaveChangesAsync();
        return archive;
    }

    /// <summary>Points each copied step (keyed by its source step's id) at the copy of its parent,
    /// where the parent was copied too.</summary>
    private static void HangUnderParentCopies(Dictionary<int, DmsFlowTamplateStep> copies)
    {
        // Must run after every copy has been saved, so that parentCopy.Id is real. Example:
        // sources 10 (top level) and 11 (parent 10) copied as 50 and 51 give 51 parent 50. A
        // parent outside the dictionary keeps its old id. The caller must save the change.
        foreach (var copy in copies.Values)
            if (copy.ParentFlowTamplateStepId is int parentId && copies.TryGetValue(parentId, out var parentCopy)) copy.ParentFlowTamplateStepId = parentCopy.Id;
    }

    /// <summary>Stamps every in-flight document (a non-terminal DmsFilesStep) that
    /// still references an outgoing version with a snapshot of its trigger
    /// expression and a publication receipt. Terminal documents keep resolving the
    /// outgoing version through their FlowTamplateId. Documents already stamped
    /// (FlowTemplateRuleSnapshotId set) are not selected again. The snapshot
    /// carries the stored FieldsRaw string unchanged.</summary>
    private async Task PreserveLegacyDocumentsAsync(int? publishingTemplateId = null, int? unitId = null)
    {
        // Only rows without a snapshot and whose template has a legacy trigger expression value
        // are considered. Only rows with one of the four open statuses and no completion date are
        // kept by the last condition.
        var cohort = await _dmsDB.DmsFilesSteps
            .Where(s => s.FlowTemplateRuleSnapshotId == null
                        && s.FlowTamplateId != null
                        && _dmsDB.DmsFlowTamplateRuleValues.Any(rv => rv.FlowTemplateId == s.FlowTamplateId && rv.RuleFieldId == Constants.WorkflowLegacyTriggerExpressionRuleFieldId)
                        && ((s.Status == "Pending" || s.Status == "Waiting" || s.Status == "In Progress" || s.Status == "Returned")
                             && s.CompletionDate == null))
            .Select(s => new { Document = s, Template = s.FlowTamplate! })
            .ToListAsync();

        // A transaction-scoped advisory lock serializes publications per unit.
        if (publishingTemplateId.HasValue && unitId.HasValue && _dmsDB.Instance.Database.IsNpgsql())
        {
            // The lock is taken only when both a publishing template and a unit are given. Only on
            // that path is each persisted trigger argument checked against the resolver's
            // descriptor.
            await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT pg_advisory_xact_lock({Constants.LegacyDocumentPreservationLockNamespace}, {unitId.Value})");

            // The arguments are checked in id order, so the first mismatch reported is the lowest
            // id. These checks run before the empty-cohort return, so a publication can be blocked
            // even when no document needs a stamp.
            foreach (var argument in await _dmsDB.DmsRuleExpressionArguments.OrderBy(a => a.Id).AsNoTracking().ToListAsync())
            {
                // A name the resolver does not know exactly, or any difference in name, source,
                // value type or kernel attribute, throws ValidationException and stops the
                // publication.
                if (!RuleExpressionArgumentResolver.TryGetExact(argument.Name, out var descriptor))
                    throw new ValidationException($"Trigger expression argument #{argument.Id} has a persisted name with no trusted backend meaning; publication is blocked.");
                if (descriptor.Name != argument.Name || descriptor.Source != argument.Source ||
                    descriptor.ValueType != argument.ValueType || descriptor.KernelAttribute != argument.KernelAttribute)
                    throw new ValidationException($"Trigger expression argument #{argument.Id} no longer matches its backend contract; publication is blocked.");
            }
        }
        // With no open documents nothing is written; the lock, when taken, is still held until the
        // transaction ends.
        if (cohort.Count == 0) return;

        // Snapshot sources of the outgoing versions, loaded once.
        var outgoingIds = cohort.Select(c => c.Document.FlowTamplateId!.Value).Distinct().ToList();
        // The snapshots of every outgoing version are read in one query, ordered by id. Only the
        // template id, capture time and FieldsRaw are kept, because the new snapshots copy nothing
        // else.
        var snapshotSources = (await _dmsDB.DmsFlowTemplateRuleSnapshots
                .Where(s => outgoingIds.Contains(s.FlowTamplateId))
                .OrderBy(s => s.Id)
                .ToListAsync())
            .Select(source => new
            {
                source.FlowTamplateId,
                CapturedAt = source.CapturedAt,
                FieldsRaw = source.FieldsRaw
            })
            .ToList();
        // A version preserved before also holds the owned and shared copies of its source, all
        // with the same captured values; the oldest row is taken. The lookups below throw
        // KeyNotFoundException if a version has none.
        var snapshotSourceByTemplate = snapshotSources.DistinctBy(s => s.FlowTamplateId).ToDictionary(s => s.FlowTamplateId);

        // One timestamp is shared by every receipt written in this call.
        var createdAt = DateTime.Now;
        // One preservation reason per outgoing version.
        var reasonByTemplate = cohort.Select(c => c.Template).DistinctBy(t => t.Id)
            .ToDictionary(t => t.Id, t =>
                $"Versiunea vechiului flux {t.Code ?? t.Id.ToString()} a fost publicată: versiunea {t.VersionNumber} arhivată. Expresia de rutare active a fost păstrată.");

        // Each document gets its own snapshot object; sharing one object across
        // documents would link only the first of them.
        foreach (var item in cohort)
        {
            var doc = item.Document;
            var snapshotSource = snapshotSourceByTemplate[doc.FlowTamplateId!.Value];
            // The owned snapshot belongs to one document and records that document's template
            // step.
            var snapshot = new DmsFlowTemplateRuleSnapshot
            {
                CapturedAt = snapshotSource.CapturedAt,
                FieldsRaw = snapshotSource.FieldsRaw,
                IsOwned = true,
                StepId = doc.FlowTamplateStepId,
                FlowTamplateId = doc.FlowTamplateId!.Value
            };
            _dmsDB.DmsFlowTemplateRuleSnapshots.Add(snapshot);
            // Links the document to its snapshot through the navigation. The key values are filled
            // in when the save inserts the snapshot.
            doc.OwnedRuleSnapshot = snapshot;

            // The per-document receipt names both the outgoing template and the document row.
            _dmsDB.DmsWorkflowPublicationReceipts.Add(new DmsWorkflowPublicationReceipt
            {
                Reason = reasonByTemplate[doc.FlowTamplateId!.Value],
                CreatedAt = createdAt,
                FlowTamplateSnapshotId = doc.FlowTamplateId!.Value,
                FileFolderSubstepSnapshotId = doc.Id
            });
        }

        // One shared, non-owned snapshot per outgoing version.
        foreach (var outgoingId in outgoingIds)
        {
            // The shared snapshot has no step and IsOwned false, and its receipt names no
            // document. Example: three documents on template 8 and one on template 9 give four
            // owned and two shared snapshots, and six receipts.
            var snapshotSource = snapshotSourceByTemplate[outgoingId];
            var snapshot = new DmsFlowTemplateRuleSnapshot
            {
                CapturedAt = snapshotSource.CapturedAt,
                FieldsRaw = snapshotSource.FieldsRaw,
                IsOwned = false,
                StepId = null,
                FlowTamplateId = outgoingId
            };
            _dmsDB.DmsFlowTemplateRuleSnapshots.Add(snapshot);

            _dmsDB.DmsWorkflowPublicationReceipts.Add(new DmsWorkflowPublicationReceipt
            {
                Reason = reasonByTemplate[outgoingId],
                CreatedAt = createdAt,
                FlowTamplateSnapshotId = outgoingId
            });
        }

        // All snapshots and receipts are inserted in one save.
        await _dmsDB.Instance.SaveChangesAsync();
    }

    /// <summary>Copies the graph of a flow template version inside the caller's
    /// transaction and returns the id of the template the flow runs on.</summary>
    private async Task<int> FreezeTemplateGraphAsync(int templateId)
    {
        // The counter is shared by both local functions. It goes up for each copied step and each
        // copied container rule, and it supplies FreezeSequence when the destination is frozen.
        var created = 0;
        // Copies the container rules of a source step onto a target step: the rules scoped to that
        // step and the template-level rules of its template, in id order, read untracked.
        async Task CopyContainerRules(DmsFlowTamplateStep sourceStep, DmsFlowTamplateStep targetStep)
        {
            var ruleHeaders = await _dmsDB.DmsRuleDefinitions.Where(r => r.StepType == "containerstp" && (
                (r.DefinitionScope == "FlowTemplateSubstep" && r.ScopedFlowTamplateStepId == sourceStep.Id) ||
                (r.DefinitionScope == "FlowTemplate" && r.FlowTamplateId == sourceStep.FlowTamplateId)))
                .OrderBy(r => r.Id).AsNoTracking().ToListAsync();
            var newRuleHeaders = new List<(DmsRuleDefinition Copy, DmsRuleDefinition Source)>();
            foreach (var rule in ruleHeaders)
            {
                var ownsStepDefinition = rule.DefinitionScope == "FlowTemplateSubstep";
                var entityKind = ownsStepDefinition ? Constants.FlowTemplateStepRuleKind
                    : (string.Equals(rule.StepType, "signstp", StringComparison.OrdinalIgnoreCase) ? Constants.SemnaturiRuleKind : Constants.FlowTemplateRuleKind);
                var entityId = ownsStepDefinition ? targetStep.Id : targetStep.FlowTamplateId;
                // The copy keeps its scope. A step-scoped copy points at the target step, every
                // copy points at the target's template, and StepId and SubstepId are cleared. The
                // text, flag and trust fields are carried over as they are.
                var copy = new DmsRuleDefinition { DefinitionScope = ownsStepDefinition ? "FlowTemplateSubstep" : "FlowTemplate", ScopedFlowTamplateStepId = ownsStepDefinition ? targetStep.Id : null, FlowTamplateId = targetStep.FlowTamplateId, StepId = null, SubstepId = null, AllowPeopleSelectorsToBeRequired = rule.AllowPeopleSelectorsToBeRequired, StepType = rule.StepType, Name = rule.Name, DataModel = rule.DataModel, Template = rule.Template, TrustedTemplateVersion = rule.TrustedTemplateVersion, TrustedRendererVersion = rule.TrustedRendererVersion, TrustedSchemaPublicationId = rule.TrustedSchemaPublicationId, Description = rule.Description, Code = rule.Code, IsActive = rule.IsActive, IsDeleted = rule.IsDeleted, UnitId = rule.UnitId, Organization = rule.Organization, RuleExecuteOnFrontEnd = rule.RuleExecuteOnFrontEnd, RuleExecuteOnBackEnd = rule.RuleExecuteOnBackEnd, RuleExecuteAllwaysOnSave = rule.RuleExecuteAllwaysOnSave, RuleExecuteAllwaysOnSubmit = rule.RuleExecuteAllwaysOnSubmit, RuleExecuteAllwaysOnFrontEnd = rule.RuleExecuteAllwaysOnFrontEnd, RuleExecuteAllwaysOnLoad = rule.RuleExecuteAllwaysOnLoad };
                _dmsDB.DmsRuleDefinitions.Add(copy);
                newRuleHeaders.Add((copy, rule));
            }
            // The headers are saved together, so every copy has an id before its child rows refer
            // to it.
            await _dmsDB.Instance.SaveChangesAsync();
            for (var index = 0; index < newRuleHeaders.Count; index++)
            {
                var (copy, rule) = newRuleHeaders[index];
                // Step-scoped rules map to FlowTemplateStepRuleKind and the target step id.
                // Template-scoped rules map to SemnaturiRuleKind when the step type is signstp,
                // ignoring case, otherwise to FlowTemplateRuleKind, and to the target's template
                // id.
                var entityKind = rule.DefinitionScope == "FlowTemplateSubstep" ? Constants.FlowTemplateStepRuleKind
                    : (string.Equals(rule.StepType, "signstp", StringComparison.OrdinalIgnoreCase) ? Constants.SemnaturiRuleKind : Constants.FlowTemplateRuleKind);
                var entityId = rule.DefinitionScope == "FlowTemplateSubstep" ? targetStep.Id : targetStep.FlowTamplateId;
                // Output bindings are copied for every rule.
                foreach (var row in await _dmsDB.DmsRuleOutputBindings.Where(r => r.RuleDefinitionId == rule.Id).AsNoTracking().ToListAsync())
                    _dmsDB.DmsRuleOutputBindings.Add(new DmsRuleOutputBinding { RuleDefinitionId = copy.Id, RuleFieldId = row.RuleFieldId, DmsFieldName = row.DmsFieldName, RuleFieldInnerRequired = row.RuleFieldInnerRequired });
                // The stored kernel program is copied unchanged; a rule without one
                // blocks the publication.
                var blob = await _dmsDB.DmsRuleKernelPrograms.Where(p => p.RuleId == rule.Id).AsNoTracking().FirstOrDefaultAsync();
                // Throwing here leaves the headers already saved inside the caller's transaction;
                // a rollback of that transaction removes them.
                if (blob == null)
                    throw new ValidationException($"Regulă containerstp #{rule.Id} ({(rule.DefinitionScope == "FlowTemplateSubstep" ? "la pas" : "la nivel de șablon")}) nu are programul kernel în baza de date; publicarea versiunii este blocată.");
                // The program bytes and hashes are copied. RuleId and EntityId point at the copy,
                // and EntityKind2 and EntityId2 take the kind and id computed above.
                _dmsDB.DmsRuleKernelPrograms.Add(new DmsRuleKernelProgram { RuleId = copy.Id, EntityKind = blob.EntityKind, ProgramFormatVersion = blob.ProgramFormatVersion, StructuralFormatVersion = blob.StructuralFormatVersion, ProgramCanonicalHash = blob.ProgramCanonicalHash, SchemaCompatibilityHash = blob.SchemaCompatibilityHash, DagBytes = blob.DagBytes, ProgramBytes = blob.ProgramBytes, KernelVersion = blob.KernelVersion, CompiledAtUtc = blob.CompiledAtUtc, CompilerIdentity = blob.CompilerIdentity, EntityId = copy.Id, EntityKind2 = entityKind, EntityId2 = entityId });
                // Field values are re-pointed at the copy and at the target step; the value texts
                // are copied unchanged.
                foreach (var value in await _dmsDB.DmsRuleFieldValues.Where(v => v.RuleDefinitionId == rule.Id).AsNoTracking().ToListAsync()) _dmsDB.DmsRuleFieldValues.Add(new DmsRuleFieldValue { RuleDefinitionId = copy.Id, FlowStepTamplateId = targetStep.Id, RuleFieldId = value.RuleFieldId, RuleValuesDescription = value.RuleValuesDescription, RuleValuesDescriptionOrder = value.RuleValuesDescriptionOrder, RuleValuesDescriptionVisible = value.RuleValuesDescriptionVisible, RuleValuesFormat = value.RuleValuesFormat, RuleValuesOrder = value.RuleValuesOrder, RuleValuesVisible = value.RuleValuesVisible, RuleValues = value.RuleValues });
                created++;
            }
        }
        // Copies a source template's graph into the destination and returns the destination's id.
        // Each query takes rows of the source template and of every template whose VersionRootId
        // is the source's id.
        async Task<int> CopyGraph(DmsFlowTamplate source, DmsFlowTamplate destination)
        {
            var stepCopies = new Dictionary<int, DmsFlowTamplateStep>();
            foreach (var step in await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == source.Id || s.FlowTamplate.VersionRootId == source.Id).ToListAsync())
            {
                // The copy points at the destination through both the navigation and the key.
                // ParentFlowTamplateStepId still holds the source parent's id until
                // HangUnderParentCopies runs.
                var copy = new DmsFlowTamplateStep
                {
                    FlowTamplate = destination,
                    FlowTamplateId = destination.Id,
                    StepId = step.StepId,
                    OrderIndex = step.OrderIndex,
                    FileTamplateId = step.FileTamplateId,
                    FileFolderId = step.FileFolderId,
                    MultipleDocumentsAllowed = step.MultipleDocumentsAllowed,
                    DeclarativeAtProcessStart = step.DeclarativeAtProcessStart,
                    StepType = step.StepType,
                    ParentFlowTamplateStepId = step.ParentFlowTamplateStepId,
                    FreezeSequence = destination.FreezeState == "Frozen" ? ++created : null
                };
                // Each step is saved on its own, so copy.Id exists for its configuration and
                // rules.
                _dmsDB.DmsFlowTamplateSteps.Add(copy); created++; await _dmsDB.Instance.SaveChangesAsync();
                stepCopies[step.Id] = copy;
                // panelstp steps get no step configuration, and only containerstp steps get their
                // container rules.
                if (step.StepType != "panelstp")
                {
                    await CopyStepConfigurationAsync(step.Id, copy.Id);
                    if (step.StepType == "containerstp")
                        await CopyContainerRules(step, copy);
                }
                // Users and occupations are copied only for steps with a folder. Each source row
                // is read twice and yields a "Writing" and a "Reading" copy, all stamped with the
                // destination's version time and author.
                if (step.FileFolderId != null) foreach (var r in await _dmsDB.DmsFlowTamplateUsers.Where(r => r.FlowTamplateStepId == step.Id).ToListAsync())
                        _dmsDB.DmsFlowTamplateUsers.Add(new DmsFlowTamplateUser {
                            FlowTamplateStepId = copy.Id,
                            StepType = "Writing",
                            UserId = r.UserId,
                            UnitId = r.UnitId,
                            Organization = r.Organization,
                            CreatedAt = destination.VersionCreatedAt,
                            CreatedByUserId = destination.VersionCreatedByUserId
                        });
                if (step.FileFolderId != null) foreach (var r in await _dmsDB.DmsFlowTamplateOccupations.Where(r => r.FlowTamplateStepId == step.Id).ToListAsync())
                        _dmsDB.DmsFlowTamplateOccupations.Add(new DmsFlowTamplateOccupation {
                            FlowTamplateStepId = copy.Id,
                            StepType = "Writing",
                            OccupationId = r.OccupationId,
                            UnitId = r.UnitId,
                            Organization = r.Organization,
                            CreatedAt = destination.VersionCreatedAt,
                            CreatedByUserId = destination.VersionCreatedByUserId
                        });
                if (step.FileFolderId != null) foreach (var r in await _dmsDB.DmsFlowTamplateUsers.Where(r => r.FlowTamplateStepId == step.Id).ToListAsync())
                        _dmsDB.DmsFlowTamplateUsers.Add(new DmsFlowTamplateUser {
                            FlowTamplateStepId = copy.Id,
                            StepType = "Reading",
                            UserId = r.UserId,
                            UnitId = r.UnitId,
                            Organization = r.Organization,
                            CreatedAt = destination.VersionCreatedAt,
                            CreatedByUserId = destination.VersionCreatedByUserId
                        });
                if (step.FileFolderId != null) foreach (var r in await _dmsDB.DmsFlowTamplateOccupations.Where(r => r.FlowTamplateStepId == step.Id).ToListAsync())
                        _dmsDB.DmsFlowTamplateOccupations.Add(new DmsFlowTamplateOccupation {
                            FlowTamplateStepId = copy.Id,
                            StepType = "Reading",
                            OccupationId = r.OccupationId,
                            UnitId = r.UnitId,
                            Organization = r.Organization,
                            CreatedAt = destination.VersionCreatedAt,
                            CreatedByUserId = destination.VersionCreatedByUserId
                        });
            }
            // Nested copies are hung under the copy of their parent, not the source step.
            HangUnderParentCopies(stepCopies);
            // Matrix rows are copied with FlowStepId and StepId unchanged; they are not remapped
            // to the step copies.
            foreach (var r in await _dmsDB.DmsWorkflowMatrices.Where(r => r.FlowTamplateId == source.Id || r.FlowTamplate.VersionRootId == source.Id).ToListAsync())
                _dmsDB.DmsWorkflowMatrices.Add(new DmsWorkflowMatrix {
                    FlowTamplateId = destination.Id,
                    FlowStepId = r.FlowStepId,
                    StepId = r.StepId,
                    StepType = r.StepType,
                    RolePosIds = r.RolePosIds,
                    RuleFieldId = r.RuleFieldId,
                    EntityName = r.EntityName,
                    EntityRef = r.EntityRef,
                    DisplayName = r.DisplayName,
                    CreatedAt = destination.VersionCreatedAt,
                    CreatedByUserId = destination.VersionCreatedByUserId
                });
            foreach (var r in await _dmsDB.DmsTransactionTemplates.Where(r => r.FlowTemplateId == source.Id || r.FlowTemplate.VersionRootId == source.Id).ToListAsync())
                _dmsDB.DmsTransactionTemplates.Add(new DmsTransactionTemplate {
                    FlowTemplateId = destination.Id,
                    Name = r.Name,
                    CreatedAt = destination.VersionCreatedAt,
                    CreatedByUserId = destination.VersionCreatedByUserId
                });
            foreach (var r in await _dmsDB.DmsTransactionAlloweds.Where(r => r.FlowTemplateId == source.Id || r.FlowTemplate.VersionRootId == source.Id).ToListAsync())
                _dmsDB.DmsTransactionAlloweds.Add(new DmsTransactionAllowed {
                    FlowTemplateId = destination.Id,
                    Index = r.Index,
                    Name = r.Name,
                    Description = r.Description,
                    Bindings = r.Bindings,
                    UserId = r.UserId,
                    UnitId = r.UnitId,
                    Organization = r.Organization,
                    CreatedAt = destination.VersionCreatedAt,
                    CreatedByUserId = destination.VersionCreatedByUserId
                });
            // Authority rule copies are keyed by their source id so that dependent
            // rows can be rebased onto the new version.
            var authorityRuleCopies = new Dictionary<int, DmsFlowTamplateRule>();
            // Rules are read untracked in id order and added without a save per row. The single
            // save below gives all of them ids.
            foreach (var rule in await _dmsDB.DmsFlowTamplateRules.Where(r => r.FlowTamplateId == source.Id || r.FlowTamplate.VersionRootId == source.Id).AsNoTracking().OrderBy(r => r.Id).ToListAsync())
            {
                var copy = new DmsFlowTamplateRule
                {
                    FlowTamplateId = destination.Id,
                    RuleType = rule.RuleType,
                    RuleSetId = rule.RuleSetId,
                    StepOrder = rule.StepOrder,
                    DeclarativeAtProcessStart = rule.DeclarativeAtProcessStart,
                    CreatedAt = destination.VersionCreatedAt,
                    CreatedByUserId = destination.VersionCreatedByUserId
                };
                _dmsDB.DmsFlowTamplateRules.Add(copy);
                authorityRuleCopies[rule.Id] = copy;
            }
            await _dmsDB.Instance.SaveChangesAsync();
            // Shapes of the copied rules are re-pointed through the dictionary. Keys.Contains
            // becomes an IN list in the query.
            foreach (var shape in await _dmsDB.DmsAuthorityRuleShapes.Where(r => authorityRuleCopies.Keys.Contains(r.AuthorityRuleId)).AsNoTracking().OrderBy(r => r.Id).ToListAsync())
                _dmsDB.DmsAuthorityRuleShapes.Add(new DmsAuthorityRuleShape { AuthorityRuleId = authorityRuleCopies[shape.AuthorityRuleId].Id, Ordinal = shape.Ordinal, MergeUnitId = shape.MergeUnitId, MergeOrganization = shape.MergeOrganization, DecisionSteps = shape.DecisionSteps, ConsiderMergeEquality = shape.ConsiderMergeEquality, ConsiderRoleEquality = shape.ConsiderRoleEquality, ConsiderUnitIdEquality = shape.ConsiderUnitIdEquality, ConsiderOrganizationEquality = shape.ConsiderOrganizationEquality, SelectorsJson = shape.SelectorsJson });

            await _dmsDB.Instance.SaveChangesAsync();

            // Maps each source rule value id to its copy. Arguments, runs, relations and the text
            // rewrite below use it.
            var ruleValuesByOldId = new Dictionary<int, DmsRuleValue>();
            foreach (var row in await _dmsDB.DmsRuleValues.Where(r => r.FlowTamplateId == source.Id || r.FlowTamplate.VersionRootId == source.Id).OrderBy(r => r.Id).ToListAsync())
            {
                var copy = new DmsRuleValue { FlowTamplate = destination, RuleId = row.RuleId, RuleValue = row.RuleValue, DisplayName = row.DisplayName, DisplayDescription = row.DisplayDescription, RuleFieldDescription = row.RuleFieldDescription, CreatedAt = destination.VersionCreatedAt, CreatedByUserId = destination.VersionCreatedByUserId };
                _dmsDB.DmsRuleValues.Add(copy);
                ruleValuesByOldId[row.Id] = copy;
            }
            // Saved so that every copy has an id before argument rows point at it.
            await _dmsDB.Instance.SaveChangesAsync();
            foreach (var oldValue in ruleValuesByOldId)
                // The argument pool is shared instance data, not a template child.
                // Only its per-value child rows are reproduced.
                foreach (var row in await _dmsDB.DmsRuleValueArguments.Where(r => r.RuleValueId == oldValue.Key).AsNoTracking().OrderBy(r => r.Ordinal).ToListAsync())
                    _dmsDB.DmsRuleValueArguments.Add(new DmsRuleValueArgument { RuleValueId = oldValue.Value.Id, Ordinal = row.Ordinal, RuleExpressionArgumentId = row.RuleExpressionArgumentId });

            // Runs are read untracked. A run with a rule id takes that rule's copy, so the rule
            // must be among the copied rules or the lookup throws KeyNotFoundException.
            var valueRuns = await _dmsDB.DmsRuleValueRuns.Where(r => r.FlowTamplateId == source.Id || r.FlowTamplate.VersionRootId == source.Id).AsNoTracking().OrderBy(r => r.Id).ToListAsync();
            foreach (var row in valueRuns)
                _dmsDB.DmsRuleValueRuns.Add(new DmsRuleValueRun { RuleOwnerKind = row.RuleOwnerKind, FlowTamplateId = destination.Id, FlowTamplateRuleId = row.FlowTamplateRuleId is null ? null : authorityRuleCopies[row.FlowTamplateRuleId.Value].Id, InstanceSignerId = row.InstanceSignerId, Series = row.Series, RunIndex = row.RunIndex, RunStructureKey = row.RunStructureKey });
            await _dmsDB.Instance.SaveChangesAsync();
            foreach (var oldRun in valueRuns)
            {
                // The new run objects were not kept, so each is found again by series, index,
                // remapped rule and signer. SingleAsync throws unless exactly one run in the
                // destination matches these four values.
                var newRun = await _dmsDB.DmsRuleValueRuns.Where(r => r.FlowTamplateId == destination.Id && r.Series == oldRun.Series && r.RunIndex == oldRun.RunIndex && r.FlowTamplateRuleId == (oldRun.FlowTamplateRuleId == null ? (int?)null : authorityRuleCopies[oldRun.FlowTamplateRuleId.Value].Id) && r.InstanceSignerId == oldRun.InstanceSignerId).SingleAsync();
                // Each membership is re-pointed at the new run and at its value's copy. The value
                // must be among the copies, or the lookup throws.
                foreach (var row in await _dmsDB.DmsRuleValueRunMemberships.Where(r => r.RuleValueRunId == oldRun.Id).AsNoTracking().ToListAsync()) _dmsDB.DmsRuleValueRunMemberships.Add(new DmsRuleValueRunMembership { RuleValueRunId = newRun.Id, RuleValueId = ruleValuesByOldId[row.RuleValueId].Id, Ordinal = row.Ordinal, StructureKey = row.StructureKey });
            }
            // Ids outside the copied set pass through unchanged. Example: with 12 mapped to a copy
            // with id 40, 12 gives 40 and 99 gives 99.
            int RemapRuleValueId(int id) => ruleValuesByOldId.TryGetValue(id, out var mapped) ? mapped.Id : id;
            // Relations starting at a copied value are reproduced from its copy. The target is
            // remapped only when it is also a rule value.
            foreach (var oldId in ruleValuesByOldId.Keys)
                foreach (var row in await _dmsDB.DmsEntitiesRelations.Where(r => r.EntityKindFrom == Constants.FlowTemplateRuleValueEntityKind && r.EntityIdFrom == oldId).AsNoTracking().ToListAsync())
                    _dmsDB.DmsEntitiesRelations.Add(new DmsEntitiesRelation { RelationName = row.RelationName, FieldName = row.FieldName, EntityKindFrom = Constants.FlowTemplateRuleValueEntityKind, EntityIdFrom = RemapRuleValueId(row.EntityIdFrom), EntityKindTo = row.EntityKindTo, EntityIdTo = row.EntityKindTo == Constants.FlowTemplateRuleValueEntityKind ? RemapRuleValueId(row.EntityIdTo) : row.EntityIdTo, CreatedAt = destination.VersionCreatedAt, CreatedByUserId = destination.VersionCreatedByUserId, IsActive = row.IsActive });
            foreach (var value in ruleValuesByOldId.Values)
            {
                // Each match's first group is parsed with int.Parse, so it must hold an integer.
                // Example: with 12 copied as 40, a match whose group is 12 is replaced by #40#.
                // Matches for ids that were not copied stay as they are.
                var remappedRaw = numberedReplacement.Replace(value.RuleValue, match => {
                    var oldId = int.Parse(match.Groups[1].Value);
                    return ruleValuesByOldId.TryGetValue(oldId, out var target) ? "#" + target.Id + "#" : match.Value;
                });
                value.RuleValue = remappedRaw;
                // The structure is recomputed from the rewritten text, and each value is saved as
                // soon as it is rewritten.
                value.RuleValuesStructure = ComputeStructure(remappedRaw);
                await _dmsDB.Instance.SaveChangesAsync();
            }
            return destination.Id;
        }
        // The destination is the template of the newest entity body of templateId. Without a body
        // the flow runs on the template itself.
        var frozen = await _dmsDB.DmsFlowTamplates.Where(t => t.Id == templateId).Select(t => t.DmsFlowTemplateEntityBodies.OrderByDescending(b => b.CreatedAt).Select(b => (DmsFlowTamplate?)b.FlowTamplate).FirstOrDefault()).SingleAsync();
        // The source template is loaded tracked and passed with the body's template as
        // destination. The returned id is the one the flow runs on.
        return frozen == null ? templateId : await CopyGraph(await _dmsDB.DmsFlowTamplates.SingleAsync(t => t.Id == templateId), frozen);
    }

    /// <summary>Lists the versions of a template, one row per version number, newest first.</summary>
    public async Task<List<WorkflowTemplateVersionDTO>> GetTemplateVersionsAsync(int templateId, int unitId)
    {
        // A template outside the unit, or one without a category, is reported as not found with
        // ArgumentException.
        var template = await _dmsDB.DmsFlowTamplates.AsNoTracking().SingleOrDefaultAsync(t => t.Id == templateId && t.Category != null && t.Category.UnitId == unitId)
            ?? throw new ArgumentException("Șablonul nu a fost găsit.");
        // A template that has never been versioned is its own root.
        var rootId = template.VersionRootId ?? template.Id;
        // The root and every version pointing at it are projected in SQL. FirstUsedAt is the
        // earliest entry time, or completion time when there is none, of any file step on the
        // version's steps. StepCount leaves out InitiatorFixStepType steps, and DocumentsCount
        // counts distinct folders.
        var rows = await _dmsDB.DmsFlowTamplates.AsNoTracking()
            .Where(t => t.Id == rootId || t.VersionRootId == rootId)
            .Select(t => new WorkflowTemplateVersionDTO
            {
                Id = t.Id,
                RootId = rootId,
                VersionNumber = t.VersionNumber,
                Name = t.Name,
                IsCurrent = !t.IsArchived,
                CreatedAt = t.VersionCreatedAt,
                CreatedByUserId = t.VersionCreatedByUserId,
                FirstUsedAt = t.DmsFlowTamplateSteps.SelectMany(s => s.DmsFilesSteps).Select(s => s.EntryDate ?? s.CompletionDate).Min(),
                StepCount = t.DmsFlowTamplateSteps.Count(s => s.StepType != InitiatorFixStepType),
                DocumentsCount = t.DmsFlowTamplateSteps.SelectMany(s => s.DmsFilesSteps).Select(s => s.FileFolderId).Distinct().Count()
            }).ToListAsync();
        var authorIds = rows.Where(r => r.CreatedByUserId.HasValue).Select(r => r.CreatedByUserId!.Value).Distinct().ToList();
        // Author names come from one query limited to the unit. Authors outside the unit keep a
        // null name.
        var authors = await _dmsDB.UsersViews.AsNoTracking().Where(u => u.UnitId == unitId && u.Id.HasValue && authorIds.Contains(u.Id.Value)).ToDictionaryAsync(u => u.Id!.Value, u => u.UserName);
        foreach (var row in rows) if (row.CreatedByUserId.HasValue && authors.TryGetValue(row.CreatedByUserId.Value, out var userName)) row.CreatedByUserName = userName;
        // Within one version number, the current row wins, then the highest id. Documents are
        // summed, and the creation and first-use times take the earliest. Example: live id 5 with
        // 4 documents and archive id 20 with 2, both version 3, give row 5 with 6 documents.
        return rows.GroupBy(r => r.VersionNumber).Select(g => { var first = g.OrderByDescending(r => r.IsCurrent).ThenByDescending(r => r.Id).First(); first.DocumentsCount = g.Sum(r => r.DocumentsCount); first.CreatedAt = g.Min(r => r.CreatedAt); first.FirstUsedAt = g.Min(r => r.FirstUsedAt); return first; }).OrderByDescending(r => r.VersionNumber).ToList();
    }

    /// <summary>
    /// Makes an archived version current inside one transaction. The current row is archived, the
    /// archived row is reactivated and its graph copied, the current folders and expressions are
    /// moved onto it, and a new activation is recorded. Returns the id of the template that was
    /// current. expectedVersionNumber rejects a restore when the chosen row's version number has
    /// changed.
    /// </summary>
    public async Task<int> RestoreTemplateVersionAsync(int templateId, int versionId, int expectedVersionNumber, int unitId, int userId)
    {
        // The using disposes an owned transaction; if anything throws before the commit, its
        // changes are rolled back. The variable is null when a caller's transaction is joined.
        using var transaction = await BeginTemplateVersionTransactionAsync();
        // The current version must be non-archived and in the unit. Its steps and their folders
        // are loaded for the anchor search below.
        var oldCurrent = await _dmsDB.DmsFlowTamplates.Include(t => t.DmsFlowTamplateSteps).ThenInclude(s => s.FileFolder).SingleOrDefaultAsync(t => t.Id == templateId && !t.IsArchived && t.Category != null && t.Category.UnitId == unitId)
            ?? throw new ValidationException("Versiunea curentă a șablonului nu a fost găsită.");
        // The archived row must belong to the same family: either its root is templateId, or it is
        // templateId itself with no root yet.
        var archived = await _dmsDB.DmsFlowTamplates.SingleOrDefaultAsync(t => t.Id == versionId && t.IsArchived && (t.VersionRootId == templateId || (t.VersionRootId == null && t.Id == templateId)) && t.Category != null && t.Category.UnitId == unitId)
            ?? throw new ValidationException("Versiunea arhivată nu a fost găsită.");
        if (archived.VersionNumber != expectedVersionNumber)
            throw new ValidationException("Versiunea de restaurat s-a schimbat între timp (alt utilizator a decis). Reîncarcă lista și încearcă din nou.");
        // Read before PreserveLegacyDocumentsAsync runs, so the snapshots it adds are not
        // included. Template-level snapshots come first, then owned ones.
        var archivedExpressions = await _dmsDB.DmsFlowTemplateRuleSnapshots.Where(snapshot => snapshot.FlowTamplateId == archived.Id)
            .OrderByDescending(snapshot => snapshot.StepId == null).ThenByDescending(snapshot => snapshot.IsOwned)
            .Select(snapshot => new { snapshot.Id, snapshot.StepId, Fields = snapshot.FieldsRaw })
            .ToListAsync();
        // The latest declarative short-circuit value of the archived version is kept, so it can be
        // written back after the graph copy.
        var archivedDeclaration = await _dmsDB.DmsFlowTamplateRuleValues.Where(value => value.FlowTemplateId == archived.Id && value.RuleFieldId == Constants.WorkflowDeclarativeShortCircuitRuleFieldId)
            .OrderByDescending(value => value.Id).Select(value => value.RuleValues).FirstOrDefaultAsync();
        // Collects the other templates that still have an open, hashed activation in the unit that
        // no activation marks as superseded. It is read before any change here.
        var supersededEffective = await _dmsDB.DmsWorkflowTemplateActivations.AsNoTracking().Where(a => a.WholeEffectiveUnitId == unitId && a.FlowTamplateId != archived.Id && a.EffectiveThrough == null && a.StateHash != null && !_dmsDB.DmsWorkflowTemplateActivations.Any(repeated => repeated.SupersedingActivationId == a.Id)).Select(a => a.FlowTamplateId).Distinct().ToListAsync();
        // Passing the archived id and the unit makes PreserveLegacyDocumentsAsync take the unit
        // lock and check the trigger arguments.
        await PreserveLegacyDocumentsAsync(archived.Id, unitId);
        // The current version is archived as it stands; the restored version takes its place.
        oldCurrent.VersionRootId ??= oldCurrent.Id; oldCurrent.IsArchived = true; oldCurrent.ArchivedAt = DateTime.Now;
        // Activations of other versions that are still effective in the unit are reconciled.
        var supersedingActivationIds = await _dmsDB.DmsWorkflowTemplateActivations.Where(a => a.WholeEffectiveUnitId == unitId && a.FlowTamplateId != archived.Id && a.EffectiveThrough == null).OrderBy(a => a.Id).Select(a => a.Id).ToListAsync();
        // A positive result from the reconciliation triggers the extra selector validation below.
        var addedTax = LandeLor.Utilities.WorkflowTaxPointReconciliation.Reconcile(supersedingActivationIds);
        await LandeLor.Utilities.WorkflowAuthorityRuleDependencyService.ResolvePeopleSelectorsAsync(_dmsDB, archived.Id, validatePersistedColumns: true);
        await _dmsDB.Instance.SaveChangesAsync();
        if (addedTax > 0) await Utilities.ModeChangeDefinition.ValidateAuthoritySelectorsAsync(_dmsDB, archived.Id);
        // The archived row becomes current, stamped with the current time and the restoring user.
        archived.IsArchived = false;
        archived.ArchivedAt = null; archived.VersionCreatedAt = DateTime.Now; archived.VersionCreatedByUserId = userId;
        await _dmsDB.Instance.SaveChangesAsync();
        // The returned id is not used; the graph is copied into the newest entity body's template,
        // if there is one.
        await FreezeTemplateGraphAsync(archived.Id);
        // A version that had never been versioned becomes its own root.
        if (archived.VersionRootId == null)
        {
            archived.VersionRootId = archived.Id; await _dmsDB.Instance.SaveChangesAsync();
        }
        // The non-deleted folders of the old current version are the ones moved onto the restored
        // version.
        var currentFolders = await _dmsDB.FileFolders.Where(f => f.FlowTamplateId == oldCurrent.Id && f.Status != "Deleted").ToListAsync();
        var currentIds = currentFolders.Select(f => f.Id).ToHashSet();
        // The root is the first of the version's top-level steps.
        var newRoot = await _dmsDB.DmsFlowTamplateSteps.Include(s => s.DmsFlowTamplateSteps)
            .Where(s => s.FlowTamplateId == archived.Id && s.ParentFlowTamplateStepId == null).OrderBy(s => s.OrderIndex).FirstAsync();
        // The root takes the old version's root folder, else some current folder id (hash-set
        // order), else a new folder.
        newRoot.FileFolderId = oldCurrent.RootFolderId ?? currentIds.Cast<int?>().FirstOrDefault();
        if (newRoot.FileFolderId == null)
        {
            // The new folder gets its id on the next save, through the navigation.
            var folder = new FileFolder { Status = "In Progress", CreatedAt = DateTime.Now }; _dmsDB.FileFolders.Add(folder); newRoot.FileFolder = folder;
        }
        // An anchor is a folder step directly under a version's root step.
        var currentAnchors = oldCurrent.DmsFlowTamplateSteps.Where(s => s.FileTamplateId == null && s.ParentFlowTamplateStep is { ParentFlowTamplateStepId: null } && s.FileFolderId != null && s.FileFolder!.Status != "Deleted").ToList();
        // Children are keyed by OrderIndex, so two anchor children with the same index make
        // ToDictionary throw.
        var newChildren = newRoot.DmsFlowTamplateSteps.Where(s => s.FileTamplateId == null && s.ParentFlowTamplateStep is { ParentFlowTamplateStepId: null } && s.FileFolderId != null).ToDictionary(s => s.OrderIndex);
        // Each current anchor moves its folder to the new child with the same OrderIndex, and the
        // folder moves to the restored template with its classifier. Anchors with no counterpart
        // are left unpaired.
        foreach (var old in currentAnchors)
        {
            if (!newChildren.TryGetValue(old.OrderIndex, out var child)) continue;
            child.FileFolderId = old.FileFolderId;
            // Single throws when the anchor's folder is not among the current version's
            // non-deleted folders.
            var folder = currentFolders.Single(f => f.Id == old.FileFolderId);
            folder.FlowTamplateId = archived.Id; folder.DmsProcessingClassifierId = old.FileFolder!.DmsProcessingClassifierId;
        }
        // Every step bound to one of the current folders takes part in the pairing.
        var currentSteps = await _dmsDB.DmsFlowTamplateSteps.Where(s => currentIds.Contains(s.FileFolderId!.Value)).ToListAsync();
        var newGraphSteps = newRoot.DmsFlowTamplateSteps.ToList();
        foreach (var oldStep in currentSteps)
        {
            // A root has no counterpart among the new root's children; an anchor is paired by Order.
            if (oldStep.FileTamplateId == null && (oldStep.ParentFlowTamplateStepId == null || oldStep.ParentFlowTamplateStep is { ParentFlowTamplateStepId: null }))
            {
                // The folder now bound to the paired child is placed under the folder of the
                // child's parent. Level is OrderIndex + 1 and Order is OrderIndex, so order 2
                // gives level 3. State, classifier, metadata and entry document come from the old
                // step's folder.
                if (oldStep.ParentFlowTamplateStepId != null && newChildren.TryGetValue(oldStep.OrderIndex, out var child))
                {
                    var newFolder = await _dmsDB.FileFolders.SingleAsync(f => f.Id == child.FileFolderId);
                    newFolder.ParentFileFolderId = child.ParentFlowTamplateStep!.FileFolderId; newFolder.Level = child.OrderIndex + 1; newFolder.Order = child.OrderIndex;
                    newFolder.Status = oldStep.FileFolder!.Status; newFolder.CurrentLevel = oldStep.FileFolder.CurrentLevel; newFolder.CompletedAt = oldStep.FileFolder.CompletedAt; newFolder.TemplatesStepsToCopy = oldStep.FileFolder.TemplatesStepsToCopy; newFolder.DmsProcessingClassifierId = oldStep.FileFolder.DmsProcessingClassifierId; newFolder.IsComplexProcessing = oldStep.FileFolder.IsComplexProcessing;
                    newFolder.IntrareDocumentId = oldStep.FileFolder.IntrareDocumentId; newFolder.DmsMetadata = oldStep.FileFolder.DmsMetadata;
                }
                continue;
            }
            // Single throws when the old step's parent is not among the steps bound to current
            // folders.
            var oldParent = currentSteps.Single(s => s.Id == oldStep.ParentFlowTamplateStepId);
            // A candidate must match the old step's file template and order index. Its parent must
            // have the old parent's file template (null for a root-level folder step). The
            // parent's and grandparent's order indexes must agree with those derived from the old
            // step's ancestors through Constants.AnchorOrder.
            var matches = newGraphSteps.Where(s => s.FileTamplateId == oldStep.FileTamplateId && s.OrderIndex == oldStep.OrderIndex &&
                s.ParentFlowTamplateStep!.FileTamplateId == (oldParent.FileTamplateId == null && oldParent.ParentFlowTamplateStepId == null ? null : oldParent.FileTamplateId) &&
                s.ParentFlowTamplateStep.OrderIndex == Constants.AnchorOrder(s => s.FileTamplateId == null && s.ParentFlowTamplateStepId == null && s.FileFolderId != null && s.FileFolder!.Status != "Deleted")(currentSteps.Single(s => s.Id == oldParent.ParentFlowTamplateStepId) is var o ? o : null) && s.ParentFlowTamplateStep.ParentFlowTamplateStep?.OrderIndex == o.ParentFlowTamplateStep?.OrderIndex).ToList();
            // Without exactly one match, file template and order index alone are tried. If that is
            // still not unique, a ValidationException naming both versions stops the restore.
            if (matches.Count != 1)
            {
                var templateMatches = newGraphSteps.Where(s => s.FileTamplateId == oldStep.FileTamplateId && s.OrderIndex == oldStep.OrderIndex).ToList();
                if (templateMatches.Count != 1) throw new ValidationException($"Pasul versiunii {archived.VersionNumber} (șablon {oldStep.FileTamplateId}, ordine {oldStep.OrderIndex}) nu poate fi pereche unică în versiunea {oldCurrent.VersionNumber}.");
                matches = templateMatches;
            }
            // The matched step is removed from the pool so it cannot be paired twice, then takes
            // over the old step's folder.
            newGraphSteps.Remove(matches[0]); matches[0].FileFolderId = oldStep.FileFolderId;
        }
        await _dmsDB.Instance.SaveChangesAsync();
        // Selectors are resolved again only when there are expressions to write back.
        if (archivedExpressions.Count > 0)
            await LandeLor.Utilities.WorkflowAuthorityRuleDependencyService.ResolvePeopleSelectorsAsync(_dmsDB, archived.Id, validatePersistedColumns: true);
        foreach (var expression in archivedExpressions)
        {
            // Each expression is checked for cycles first, with null fields checked as "[]".
            if (!await TrustedWorkflowExpressionLoader.ValidateAcyclicAsync(_dmsDB, expression.Fields ?? "[]")) throw new ValidationException("Expresia activă a versiunii restaurate conține ciclu.");
            DmsFlowTamplateRuleValue entity;
            // A step-bound expression targets the rule values of the child of newRoot whose order
            // index equals what Constants.AnchorOrder yields for the snapshot's step. Other
            // expressions target the template-level rule values of the restored version.
            if (expression.StepId is int anchorId) { var stepEntity = await _dmsDB.DmsFlowTamplateSteps.Include(s => s.DmsRuleValues).SingleAsync(s => s.Id == newRoot.DmsFlowTamplateSteps.Single(c => c.ParentFlowTamplateStepId == null && c.FileTamplateId == null && c.FileFolderId != null && c.FileFolder!.Status != "Deleted" && c.OrderIndex == Constants.AnchorOrder(a => a.ParentFlowTamplateStepId == null && a.FileTamplateId == null && a.FileFolderId != null && a.FileFolder!.Status != "Deleted")(_dmsDB.DmsFlowTamplateSteps.Single(s => s.Id == anchorId))).Id); entity = await TrustedWorkflowExpressionLoader.GetSingleAsync(_dmsDB, stepEntity.DmsRuleValues); }
            else entity = await TrustedWorkflowExpressionLoader.GetSingleAsync(_dmsDB, _dmsDB.DmsFlowTamplateRuleValues.Where(v => v.FlowTemplateId == archived.Id));
            // The preserved text is written as it was captured, and its structure is recomputed.
            entity.RuleValue = expression.Fields!;
            entity.RuleValuesStructure = ComputeStructure(expression.Fields!);
        }
        // The kept declaration overwrites the latest matching value, or is added when the restored
        // version has none.
        if (archivedDeclaration != null)
        {
            var declaration = await _dmsDB.DmsFlowTamplateRuleValues.Where(v => v.FlowTemplateId == archived.Id && v.RuleFieldId == Constants.WorkflowDeclarativeShortCircuitRuleFieldId).OrderByDescending(v => v.Id).FirstOrDefaultAsync();
            if (declaration == null) _dmsDB.DmsFlowTamplateRuleValues.Add(new DmsFlowTamplateRuleValue { FlowTemplate = archived, RuleFieldId = Constants.WorkflowDeclarativeShortCircuitRuleFieldId, RuleValues = archivedDeclaration });
            else declaration.RuleValues = archivedDeclaration;
        }
        // The new activation takes effect now for the whole unit.
        var activation = new DmsWorkflowTemplateActivation { FlowTamplateId = archived.Id, ActivatedByUserId = userId, ActivatedAt = DateTime.Now, EffectiveFrom = DateTime.Now, VersionCreatedAt = archived.VersionCreatedAt, VersionCreatedByUserId = archived.VersionCreatedByUserId, WholeEffectiveUnitId = unitId };
        // The donor is the latest-starting activation of a superseded template that has no
        // successor. It is closed at the new start time and chained to the new activation.
        var donor = await _dmsDB.DmsWorkflowTemplateActivations.Where(a => supersededEffective.Contains(a.FlowTamplateId)).OrderByDescending(a => a.EffectiveFrom).FirstOrDefaultAsync(a => a.NextActivationId == null);
        if (donor != null) { donor.EffectiveThrough = activation.EffectiveFrom; donor.NextActivation = activation; }
        _dmsDB.DmsWorkflowTemplateActivations.Add(activation);
        await _dmsDB.Instance.SaveChangesAsync();
        if (donor != null)
        {
            // The donor's step activations are read in descending Order. Each new row takes its
            // Order from the count of activation.StepActivations when it is added, and gets a
            // fresh session key.
            var start = await _dmsDB.DmsFlowTemplateStepActivations.AsNoTracking().Where(a => a.WorkflowActivationId == donor.Id).OrderByDescending(a => a.Order).Select(a => new { a.FlowTamplateStepId, a.FlowTamplateStep.VersionCreatedAt, a.FlowTamplateStep.VersionCreatedByUserId }).ToListAsync();
            foreach (var row in start)
                _dmsDB.DmsFlowTemplateStepActivations.Add(new DmsFlowTemplateStepActivation { WorkflowActivationId = activation.Id, FlowTamplateStepId = row.FlowTamplateStepId, Order = activation.StepActivations.Count + 1, FileSessionKey = Guid.NewGuid(), VersionCreatedAt = row.VersionCreatedAt, VersionCreatedByUserId = row.VersionCreatedByUserId });
            // Because the list is descending, the last element is the donor's lowest-Order step.
            // That step becomes the donor's EffectiveThroughFolderId.
            donor.EffectiveThroughFolderId = start.LastOrDefault()?.FlowTamplateStepId;
            await _dmsDB.Instance.SaveChangesAsync();
        }
        else {
            // Without a donor, the new activation starts with one step activation at the restored
            // root, with Order 1.
            var startStep = newRoot;
            _dmsDB.DmsFlowTemplateStepActivations.Add(new DmsFlowTemplateStepActivation { WorkflowActivationId = activation.Id, FlowTamplateStepId = startStep.Id, Order = 1, FileSessionKey = Guid.NewGuid(), VersionCreatedAt = startStep.VersionCreatedAt, VersionCreatedByUserId = startStep.VersionCreatedByUserId });
        }
        await _dmsDB.Instance.SaveChangesAsync();
        // The old current version is added, so its open activations are reconciled with the
        // others.
        supersededEffective.Add(oldCurrent.Id);
        var reconciledActivationIds = await _dmsDB.DmsWorkflowTemplateActivations.Where(a => a.WholeEffectiveUnitId == unitId && supersededEffective.Contains(a.FlowTamplateId) && a.EffectiveThrough == null).OrderBy(a => a.Id).Select(a => a.Id).ToListAsync();
        LandeLor.Utilities.WorkflowTaxPointReconciliation.Reconcile(reconciledActivationIds);
        await _dmsDB.Instance.SaveChangesAsync();
        // Only an owned transaction is committed; a joined one is left to the caller.
        if (transaction != null) await transaction.CommitAsync();
        // The returned id is the former current template, which is now archived.
        return oldCurrent.Id;
    }

    // Applies a step's local-button settings to its rule definitions and values,
    // after reconciling the workspaces of the affected folders.
    private async Task ApplyStepFeatureDraftsAsync(FlowTemplateStepRequest request, int stepId, int unitId)
    {
        // Returns the ids of active, non-deleted, non-declassified rule definitions tied to a
        // step, either as substep definitions or as step definitions.
        Task<List<int>> definitionRules(int featureStepId) => _dmsDB.DmsRuleDefinitions
            .Where(rule => !rule.DeclassifiedReferenceState && !rule.IsDeleted && rule.IsActive &&
                        ((rule.DefinitionScope == Constants.FlowTemplateSubstepDefinitionScope && rule.ScopedFlowTamplateStepId == featureStepId) ||
                         (rule.DefinitionScope == nameof(RuleEntityType.StepDef) && rule.StepId == featureStepId)))
            .Select(rule => rule.Id).ToListAsync();
        // The step's rule values are loaded with their field. Only those for the three
        // local-button field names are kept, filtered in memory.
        var localButtonColumns = new[] { "InapoiLocalModDocument", "ApproveTextDocument", "SubmitLocalModDocument" };
        var valueRows = (await _dmsDB.DmsFlowTamplateRuleValues.Where(value => !value.DeclassifiedReferenceState && value.FlowTamplateStepId == stepId)
            .Include(value => value.RuleField)
            .ToListAsync()).Where(value => localButtonColumns.Contains(value.RuleField.DmsFieldName)).ToList();
        // Instance values for the two debutton fields are collected only when the matching request
        // flag is set.
        var debuttonInstances = new List<int>();
        if (request.InapoiLocalModDocumentActive)
            debuttonInstances.AddRange(await _dmsDB.DmsFlowTamplateRuleValues.Where(value => !value.DeclassifiedReferenceState && value.FlowTamplateStepId == stepId && value.RuleFieldId == Constants.WorkflowDebuttonInapoiRuleFieldId).Select(value => value.Id).ToListAsync());
        if (request.TriftDocumentSelectorActive)
            debuttonInstances.AddRange(await _dmsDB.DmsFlowTamplateRuleValues.Where(value => !value.DeclassifiedReferenceState && value.FlowTamplateStepId == stepId && value.RuleFieldId == Constants.WorkflowDebuttonTriftDocumentSelectorRuleFieldId).Select(value => value.Id).ToListAsync());

        // The definitions scoped to the step are joined by the definitions referenced from the
        // local-button values.
        var definitionRuleIds = (await definitionRules(stepId)).Concat(valueRows.Select(value => value.RuleDefinitionId)).ToList();
        // The folders are those whose file steps reference one of these rules or instances. When
        // ModSelfCloseOnPigCommit is set, only file steps passing Pending() are considered.
        var targetFolders = request.ModSelfCloseOnPigCommit
            ? await _dmsDB.DmsFilesSteps.Pending()
                .Where(item => definitionRuleIds.Contains(item.FlowTamplateRuleId!.Value) || debuttonInstances.Contains(item.FlowTamplateRuleValueId!.Value))
                .Select(item => (int?)item.FileFolderId).Distinct().ToListAsync()
            : await _dmsDB.DmsFilesSteps
                 .Where(item => definitionRuleIds.Contains(item.FlowTamplateRuleId!.Value) || debuttonInstances.Contains(item.FlowTamplateRuleValueId!.Value))
                 .Select(item => (int?)item.FileFolderId).Distinct().ToListAsync();
        if (request.ModSelfCloseOnPigCommit)
        {
            // The trift rule set is wider: it also takes every rule of the request's flow
            // template.
            var triftRuleIds = await _dmsDB.DmsRuleDefinitions
                .Where(rule => !rule.IsDeleted && rule.IsActive && !rule.DeclassifiedReferenceState &&
                    ((rule.DefinitionScope == Constants.FlowTemplateSubstepDefinitionScope && rule.ScopedFlowTamplateStepId == stepId) ||
                     (rule.DefinitionScope == nameof(RuleEntityType.StepDef) && rule.StepId == stepId) ||
                     rule.FlowTamplateId == request.FlowTemplateId))
                .Select(rule => rule.Id).ToListAsync();
            // Mod rows and trift rows are pending file steps of the request's folder without a
            // file. Mod rows are tied to a debutton instance, trift rows to one of the trift
            // rules.
            var modRows = await _dmsDB.DmsFilesSteps.Pending()
                .Where(file => file.FileFolderId == request.FileFolderId && file.FileId == null && file.FlowTamplateRuleValueId != null && debuttonInstances.Contains(file.FlowTamplateRuleValueId!.Value))
                .ToListAsync();
            var triftRows = await _dmsDB.DmsFilesSteps.Pending()
                .Where(file => file.FileFolderId == request.FileFolderId && file.FileId == null && file.FlowTamplateRuleId != null && triftRuleIds.Contains(file.FlowTamplateRuleId!.Value))
                .ToListAsync();
            var modDrafts = modRows.Count;
            var triftDrafts = triftRows.Count;
            // The two kinds exclude each other. Example: one mod and one trift row make 2 and
            // throw; one mod row alone passes.
            if (modDrafts + triftDrafts > 1)
                throw new ValidationException($"Dosarul are deja un token mod (#{modDrafts}) / trift document (#{triftDrafts}) local în curs; ambele buton-tokenuri sunt în exclusivitate (poate contribui la rețeta unui obiect). Modificările nu au fost salvate.");
            var draftStates = modRows.Select(row => (row.Id, row.FileFolderId, Type: "InapoiLocalModDocument"))
                .Concat(triftRows.Select(row => (row.Id, row.FileFolderId, Type: "TriftDocumentSelector"))).ToList();
            // A draft token is added per row. It is written by the save at the end of this method,
            // or by a later save when the method returns early.
            _dmsDB.LocalButtonDraftTokens.AddRange(draftStates.Select(token => new LocalButtonDraftToken { WorkflowStepLifecycleToken = token.Id, FileFolderId = token.FileFolderId, ButtonType = token.Type }));
            // A mod token whose save-time rules have a consumer without a recorded
            // active relation blocks the change.
            foreach (var modDraft in modRows.Where(row => row.FlowTamplate!.DmsTransactionSteps.Any(step => step.Step.DmsRuleDefinitionStepDefs.Any(rule => !rule.IsDeleted && rule.IsActive && (rule.Rule!.RuleExecuteOnSave == true || rule.Rule.RuleExecuteAllwaysOnSave == true)))))
                foreach (var consumer in await ModeChangeDefinition.ResolvePigContextConsumersAsync(_dmsDB, modDraft, Guid.NewGuid()))
                    if (!await _dmsDB.DmsEntitiesRelations.AnyAsync(relation => relation.RelationName == ModeChangeDefinition.ModModeUxConsumesPigContextRelation && relation.FieldName == ModeChangeDefinition.ModModeUxConsumesPigContextInstanceField && relation.EntityIdFrom == modDraft.Id && (relation.EntityKindTo == "rule" ? relation.EntityIdTo == consumer.RuleDefinitionId : relation.EntityIdTo == consumer.RuleValueId) && relation.IsActive == true))
                        throw new ValidationException("Unul sau mai multe reguli sincrone ale acestui flux nu pot deriva un token mod reciproc recuperabil înainte de salvarea URP. Verificați stadiul fluxului/execuției; modificările nu au fost salvate.");
        }
        // With no folder to reconcile, neither rules nor values are changed.
        if (!targetFolders.Any())
        {
            return;
        }
        // Null folder ids are dropped before the workspaces are reconciled.
        await TargetedWorkspaceCohortService.ReconcileWorkspacesAsync([.. targetFolders.OfType<int>()]);

        // The six execution flags are written directly in the database with ExecuteUpdateAsync,
        // bypassing the change tracker.
        await _dmsDB.DmsRuleDefinitions.Where(rule => definitionRuleIds.Contains(rule.Id))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(rule => rule.RuleExecuteAllwaysOnLoad, request.RuleExecuteAllwaysOnLoad)
                .SetProperty(rule => rule.RuleExecuteOnFrontEnd, request.RuleExecuteOnFrontEnd)
                .SetProperty(rule => rule.RuleExecuteOnBackEnd, request.RuleExecuteOnBackEnd)
                .SetProperty(rule => rule.RuleExecuteAllwaysOnSave, request.RuleExecuteAllwaysOnSave)
                .SetProperty(rule => rule.RuleExecuteAllwaysOnSubmit, request.RuleExecuteAllwaysOnSubmit)
                .SetProperty(rule => rule.RuleExecuteAllwaysOnFrontEnd, request.RuleExecuteAllwaysOnFrontEnd));
        // Every local-button value first takes the Inapoi flag. The next two loops then overwrite
        // the ApproveTextDocument and SubmitLocalModDocument values, so only
        // InapoiLocalModDocument values keep it. Example: Inapoi on and Approve off give "1" and
        // "0".
        foreach (var value in valueRows)
            value.RuleValues = request.InapoiLocalModDocumentActive ? "1" : "0";
        foreach (var value in valueRows.Where(value => value.RuleField.DmsFieldName == "ApproveTextDocument"))
            value.RuleValues = request.ApproveTextDocumentActive ? "1" : "0";
        foreach (var value in valueRows.Where(value => value.RuleField.DmsFieldName == "SubmitLocalModDocument"))
            value.RuleValues = request.SubmitLocalModDocumentActive ? "1" : "0";
        // A trift selector instance takes the trift flag, and any other debutton instance takes
        // the Inapoi flag.
        foreach (var instanceId in debuttonInstances)
        {
            var value = await _dmsDB.DmsFlowTamplateRuleValues.SingleAsync(candidate => candidate.Id == instanceId);
            value.RuleValues = value.RuleFieldId == Constants.WorkflowDebuttonTriftDocumentSelectorRuleFieldId
                ? request.TriftDocumentSelectorActive ? "1" : "0"
                : request.InapoiLocalModDocumentActive ? "1" : "0";
        }
        // Writes the value changes and any draft tokens added above.
        await _dmsDB.Instance.SaveChangesAsync();
    }
}
