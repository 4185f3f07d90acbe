/*
 * Creates a new draft version of a workflow template by copying an existing version and its child
 * rows inside one database transaction. The template row is copied first and saved so that it gets
 * its generated key. Steps are then cloned, and old step ids are mapped to the new step entities.
 * That map is used to re-point the entry step, assignees and transitions, and a second map from
 * old to new transition ids re-points the conditions. If anything throws before the commit, the
 * transaction is disposed without being committed, so none of the inserted rows are kept.
 */
using Microsoft.EntityFrameworkCore;
using PdfSharpCore.Pdf.IO;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    /// <summary>
    /// Returns the generated FlowTamplateId of the new version; throws InvalidOperationException
    /// when the version is not in the given family or its Version differs from
    /// expectedVersionNumber.
    /// </summary>
    public async Task<int> CloneVersion(
        int templateId,
        int versionId,
        int expectedVersionNumber,
        int unitId,
        int userId)
    {
        // Every SaveChangesAsync below runs inside this one transaction, so the inserts become
        // visible together only at CommitAsync.
        await using var db = new PelvavioDmsContext();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Matching on both ids means a versionId that belongs to another template family is
        // treated as not found.
        var source = await db.DmsFlowTamplates
            .FirstOrDefaultAsync(v =>
                v.FlowTamplateId == versionId &&
                v.FlowTamplateParentId == templateId);

        if (source == null)
            throw new InvalidOperationException("Template version not found.");

        if (expectedVersionNumber != null && source.Version != expectedVersionNumber)
            throw new InvalidOperationException("Selected template version does not match.");

        var newVersion = new DmsFlowTamplate
        {
            UnitId = unitId,
            UserAdded = userId,
            DateAdded = DateTime.UtcNow
        };

        // EF Core PropertyValues lists only the mapped scalar properties, so navigations are never
        // copied into the new row.
        var copyScalars = db.Entry(source).CurrentValues;
        var setScalars = db.Entry(newVersion).CurrentValues;

        foreach (var prop in copyScalars.Properties)
        {
            if (prop.Name is nameof(DmsFlowTamplate.FlowTamplateId)
                  or nameof(DmsFlowTamplate.FlowTamplateParentId)
                  or nameof(DmsFlowTamplate.Version)
                  or nameof(DmsFlowTamplate.UserAdded)
                  or nameof(DmsFlowTamplate.DateAdded)
                  or nameof(DmsFlowTamplate.UserUpdated)
                  or nameof(DmsFlowTamplate.DateUpdated)) continue;  // leave identity/audit fields

            // UnitId is overridden so the clone belongs to the caller's unit rather than the
            // source's unit; UserAdded and DateAdded keep the values set in the initializer
            // because they are skipped above.
            var val = copyScalars[prop];
            if (prop.Name == nameof(DmsFlowTamplate.UnitId))
                val = unitId;

            setScalars[prop.Name] = val;
        }

        // These fields are copied from the source, so they are filled in only when the source had
        // them null.
        if (newVersion.LastStatusUserAdded == null)
            newVersion.LastStatusUserAdded = userId;
        if (newVersion.LastStatusDateAdded == null)
            newVersion.LastStatusDateAdded = newVersion.DateAdded;

        // 2Assign family + next version
        newVersion.FlowTamplateParentId = source.FlowTamplateParentId;

        // The maximum is taken over the whole family, not over the source, so cloning version 2
        // when versions 1–3 exist yields version 4; the null-coalescing 0 only matters for an
        // empty family.
        var maxVersion = await db.DmsFlowTamplates
            .Where(v => v.FlowTamplateParentId == source.FlowTamplateParentId)
            .MaxAsync(v => (int?)v.Version) ?? 0;

        newVersion.Version = maxVersion + 1;
        newVersion.StatusLkpId = (int)LookupConstant.LOOKUP_ID_FLOW_TAMPLATE_STATUS_LKP_DRAFT;

        // 3Save to get new template ID
        db.DmsFlowTamplates.Add(newVersion);
        // This save assigns the generated FlowTamplateId that the cloned steps and deliverables
        // use as their foreign key.
        await db.SaveChangesAsync();

        // === 5Clone steps ===
        var steps = await db.DmsFlowTamplateSteps
            .Where(s => s.FlowTamplateId == source.FlowTamplateId)
            .ToListAsync();

        // Keys are old step ids and values are the new step entities; storing the entity lets
        // later code read its generated id after saving.
        var stepIdMap = new Dictionary<int, DmsFlowTamplateStep>();

        foreach (var s in steps)
        {
            var newStep = new DmsFlowTamplateStep();
            foreach (var stepProp in s.GetType().GetProperties())
            {
                if (!stepProp.CanWrite) continue;
                // FindProperty returns null for navigation and unmapped CLR properties, so only
                // database columns are copied.
                if (db.Entry(s).Metadata.FindProperty(stepProp.Name) == null) continue;

                // --- skip identity / audit ---
                if (stepProp.Name == nameof(DmsFlowTamplateStep.FlowTamplateStepId)
                 || stepProp.Name == nameof(DmsFlowTamplateStep.FlowTamplateId)
                 || stepProp.Name == nameof(DmsFlowTamplateStep.UserAdded)
                 || stepProp.Name == nameof(DmsFlowTamplateStep.DateAdded)
                 || stepProp.Name == nameof(DmsFlowTamplateStep.UserUpdated)
                 || stepProp.Name == nameof(DmsFlowTamplateStep.DateUpdated))
                    continue;

                stepProp.SetValue(newStep, stepProp.GetValue(s));
            }

            // The skipped key and foreign key are set here, so the step points at the new version
            // and gets a fresh identity.
            newStep.FlowTamplateId = newVersion.FlowTamplateId;
            newStep.UnitId = newVersion.UnitId;
            newStep.UserAdded = userId;
            newStep.DateAdded = DateTime.UtcNow;
            newStep.UserUpdated = userId;
            newStep.DateUpdated = DateTime.UtcNow;

            db.DmsFlowTamplateSteps.Add(newStep);
            // Saving on each iteration fills newStep.FlowTamplateStepId right away, before the
            // entity is stored in the map.
            await db.SaveChangesAsync();

            stepIdMap[s.FlowTamplateStepId] = newStep;
        }

        // === update parent template's EntryStep ===
        if (source.EntryStep != 0 && stepIdMap.TryGetValue(source.EntryStep, out var newEntryStep))
        {
            // Without this, EntryStep would keep the source's step id that was copied with the
            // scalars; when the source entry step is 0 or not among the cloned steps, that copied
            // value stays.
            newVersion.EntryStep = newEntryStep.FlowTamplateStepId;
            db.DmsFlowTamplates.Update(newVersion);
            await db.SaveChangesAsync();
        }

        // === 6Clone assignees ===
        var stepAssignees = await db.DmsFlowTamplateStepAssignees
                .Where(a => steps.Select(s => s.FlowTamplateStepId).Contains(a.FlowTamplateStepId))
                .ToListAsync();

        foreach (var a in stepAssignees)
        {
            var newA = new DmsFlowTamplateStepAssignee();
            foreach (var aProp in a.GetType().GetProperties())
            {
                if (!aProp.CanWrite) continue;
                if (db.Entry(a).Metadata.FindProperty(aProp.Name) == null) continue;
                if (aProp.Name == nameof(DmsFlowTamplateStepAssignee.FlowTamplateStepAssigneeId) ||
                    aProp.Name == nameof(DmsFlowTamplateStepAssignee.FlowTamplateStepId) ||
                    aProp.Name == nameof(DmsFlowTamplateStepAssignee.UserAdded) ||
                    aProp.Name == nameof(DmsFlowTamplateStepAssignee.DateAdded) ||
                    aProp.Name == nameof(DmsFlowTamplateStepAssignee.UserUpdated) ||
                    aProp.Name == nameof(DmsFlowTamplateStepAssignee.DateUpdated))
                    continue;
                aProp.SetValue(newA, aProp.GetValue(a));
            }

            // Each assignee was selected by an old step id, so this lookup finds its cloned step.
            newA.FlowTamplateStepId = stepIdMap[a.FlowTamplateStepId].FlowTamplateStepId;
            newA.UserAdded = userId;
            newA.DateAdded = DateTime.UtcNow;
            newA.UserUpdated = userId;
            newA.DateUpdated = DateTime.UtcNow;
            db.DmsFlowTamplateStepAssignees.Add(newA);
        }
        await db.SaveChangesAsync();

        // === 7Clone deliverables ===
        var deliverablesSrc = await db.DmsFlowTemplateDeliverables
            .Where(d => d.FlowTamplateId == source.FlowTamplateId)
            .ToListAsync();
        // Deliverables hang off the template itself, so they are re-parented to the new version,
        // and all are saved in one call.
        foreach (var d in deliverablesSrc)
        {
            var newD = new DmsFlowTemplateDeliverable();
            foreach (var dProp in d.GetType().GetProperties())
            {
                if (!dProp.CanWrite) continue;
                if (db.Entry(d).Metadata.FindProperty(dProp.Name) == null) continue;
                if (dProp.Name == nameof(DmsFlowTemplateDeliverable.FlowTemplateDeliverableId) ||
                    dProp.Name == nameof(DmsFlowTemplateDeliverable.FlowTamplateId) ||
                    dProp.Name == nameof(DmsFlowTemplateDeliverable.UserAdded) ||
                    dProp.Name == nameof(DmsFlowTemplateDeliverable.DateAdded) ||
                    dProp.Name == nameof(DmsFlowTemplateDeliverable.UserUpdated) ||
                    dProp.Name == nameof(DmsFlowTemplateDeliverable.DateUpdated))
                    continue;
                dProp.SetValue(newD, dProp.GetValue(d));
            }

            newD.FlowTamplateId = newVersion.FlowTamplateId;
            newD.UnitId = newVersion.UnitId;
            newD.UserAdded = userId;
            newD.DateAdded = DateTime.UtcNow;
            newD.UserUpdated = userId;
            newD.DateUpdated = DateTime.UtcNow;
            db.DmsFlowTemplateDeliverables.Add(newD);
        }
        await db.SaveChangesAsync();

        // === 8Clone transitions ===
        var transitions = await db.DmsFlowStepTransitions
            .Where(t => stepIdMap.Keys.Contains(t.FlowTamplateStepId))
            .ToListAsync();

        var transitionEntityMap = new Dictionary<int, DmsFlowStepTransition>();
        foreach (var t in transitions)
        {
            var newT = new DmsFlowStepTransition();
            foreach (var tProp in t.GetType().GetProperties())
            {
                if (!tProp.CanWrite) continue;
                if (db.Entry(t).Metadata.FindProperty(tProp.Name) == null) continue;
                if (tProp.Name == nameof(DmsFlowStepTransition.FlowStepTransitionId) ||
                    tProp.Name == nameof(DmsFlowStepTransition.FlowTamplateStepId) ||
                    tProp.Name == nameof(DmsFlowStepTransition.NextStepId) ||
                    tProp.Name == nameof(DmsFlowStepTransition.UserAdded) ||
                    tProp.Name == nameof(DmsFlowStepTransition.DateAdded) ||
                    tProp.Name == nameof(DmsFlowStepTransition.UserUpdated) ||
                    tProp.Name == nameof(DmsFlowStepTransition.DateUpdated))
                    continue;
                tProp.SetValue(newT, tProp.GetValue(t));
            }

            // For example, if old step 10 became 55 and old step 11 became 56, a transition 10→11
            // is stored as 55→56; a NextStepId that is not among the cloned steps becomes null.
            var newStepId = stepIdMap[t.FlowTamplateStepId].FlowTamplateStepId;
            int? newNextStepId = null;
            if (t.NextStepId.HasValue &&
                stepIdMap.TryGetValue(t.NextStepId.Value, out var newNextStep))
                newNextStepId = newNextStep.FlowTamplateStepId;

            newT.FlowTamplateStepId = newStepId;
            newT.NextStepId = newNextStepId;
            newT.UserAdded = userId;
            newT.DateAdded = DateTime.UtcNow;
            newT.UserUpdated = userId;
            newT.DateUpdated = DateTime.UtcNow;

            db.DmsFlowStepTransitions.Add(newT);
            // The new entity is stored before saving, and its generated FlowStepTransitionId is
            // read only after the save below.
            transitionEntityMap[t.FlowStepTransitionId] = newT;
        }
        await db.SaveChangesAsync();

        // === 9Clone transition conditions ===
        var transitionIds = transitions.Select(t => t.FlowStepTransitionId).ToList();
        var conds = await db.DmsFlowStepTransitionConditions
            .Where(c => transitionIds.Contains(c.FlowStepTransitionId))
            .ToListAsync();

        // We need to map old transition IDs to new ones to map conditions properly
        // Each old transition is paired with the new transition created for it above.
        var oldTransitions = transitions.OrderBy(t => t.FlowTamplateStepId).ThenBy(t => t.NextStepId ?? -1).ToList();
        var newStepIds = stepIdMap.Values.Select(s => s.FlowTamplateStepId).ToList();
        var newTransitions = await db.DmsFlowStepTransitions
            .Where(t => newStepIds.Contains(t.FlowTamplateStepId))
            .OrderBy(t => t.FlowTamplateStepId).ThenBy(t => t.NextStepId ?? -1)
            .ToListAsync();

        // This runs after the save above, so each value is the new transition's generated key.
        var transitionIdMap = new Dictionary<int, int>();
        foreach (var pair in transitionEntityMap)
        {
            transitionIdMap[pair.Key] = pair.Value.FlowStepTransitionId;
        }

        foreach (var c in conds)
        {
            // Conditions whose transition has no cloned counterpart are skipped instead of causing
            // a failed lookup.
            if (!transitionIdMap.TryGetValue(c.FlowStepTransitionId, out int newTransitionId))
                continue;

            var newC = new DmsFlowStepTransitionCondition();
            foreach (var cProp in c.GetType().GetProperties())
            {
                if (!cProp.CanWrite) continue;
                if (db.Entry(c).Metadata.FindProperty(cProp.Name) == null) continue;
                if (cProp.Name == nameof(DmsFlowStepTransitionCondition.FlowStepTransitionConditionId) ||
                    cProp.Name == nameof(DmsFlowStepTransitionCondition.FlowStepTransitionId) ||
                    cProp.Name == nameof(DmsFlowStepTransitionCondition.UserAdded) ||
                    cProp.Name == nameof(DmsFlowStepTransitionCondition.DateAdded) ||
                    cProp.Name == nameof(DmsFlowStepTransitionCondition.UserUpdated) ||
                    cProp.Name == nameof(DmsFlowStepTransitionCondition.DateUpdated))
                    continue;
                cProp.SetValue(newC, cProp.GetValue(c));
            }

            newC.FlowStepTransitionId = newTransitionId;
            newC.UserAdded = userId;
            newC.DateAdded = DateTime.UtcNow;
            newC.UserUpdated = userId;
            newC.DateUpdated = DateTime.UtcNow;

            db.DmsFlowStepTransitionConditions.Add(newC);
        }
        await db.SaveChangesAsync();

        // Nothing written above is kept unless this commit is reached.
        await tx.CommitAsync();

        return newVersion.FlowTamplateId;
    }
}
