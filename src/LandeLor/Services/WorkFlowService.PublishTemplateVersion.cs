/*
 * Rebuilds each live flow template that file steps still use by archiving it and copying its
 * configuration rows back onto the live template id. The method collects the affected template
 * ids, calls ArchiveCurrentTemplateAsync for each, and then copies steps, assignees, deliverables,
 * transitions and transition conditions from the archive's id. A dictionary from old to new step
 * ids links these phases. Steps must therefore be copied and saved before resume links and
 * transitions are remapped.
 */
using System.Security.Claims;
using Hangfire;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task ApplyPublishedTemplateVersionAsync(
      int publishingTemplateId,
      int? unitId)
        {
            // The query leaves out the template being published and archived templates, and keeps
            // each template id once no matter how many file steps point at it. A null unitId
            // matches every unit.
            var publishedVersions = await _dmsDB.DmsFilesSteps
                .Where(f => f.FlowTamplateStep.FlowTamplate != null
                         && !f.FlowTamplateStep.FlowTamplate.IsArchived
                         && f.FlowTamplateStep.FlowTamplateId != publishingTemplateId)
                .Where(f => !unitId.HasValue || f.FlowTamplateStep.FlowTamplate.Category.UnitId == unitId)
                .Select(f => f.FlowTamplateStep.FlowTamplateId.Value)
                .Distinct()
                .ToListAsync();

            foreach (var id in publishedVersions)
            {
                // 1. استخراج القالب الحالي للفئة
                var current = await _dmsDB.DmsFlowTamplates
                    .SingleAsync(t => t.Id == id);

                // 2. أرشفة القالب الحالي
                var archive = await ArchiveCurrentTemplateAsync(current);

                // 4. نسخ خطوات الموافقة
                var originalSteps = await _dmsDB.DmsFlowTamplateSteps
                    .AsNoTracking()
                    .Where(s => s.FlowTamplateId == archive.Id
                        && s.StepType != InitiatorFixStepType
                        && (s.ApprovalType != "leader" || (s.PersonId == null && s.DepartmentId == null)))
                    .ToListAsync();

                // Maps each archived step id to the id of its new copy, for example 10 → 57, so
                // later links can be pointed at the copies.
                var stepMap = new Dictionary<int, int>();

                foreach (var source in originalSteps)
                {
                    var copy = CopyConfigurationRow(source);
                    copy.FlowTamplateId = id;
                    copy.ResumeFlowTemplateStepId = null;

                    // A link to another template is replaced by that template's VersionRootId, or
                    // by its own id when that is null. SingleAsync throws if the linked template
                    // no longer exists.
                    if (copy.NextFlowTemplateId.HasValue)
                    {
                        copy.NextFlowTemplateId = await _dmsDB.DmsFlowTamplates
                            .Where(t => t.Id == copy.NextFlowTemplateId.Value)
                            .Select(t => t.VersionRootId ?? t.Id)
                            .SingleAsync();
                    }

                    _dmsDB.DmsFlowTamplateSteps.Add(copy);
                    // The copy is saved at once so the database assigns its Id before it goes into
                    // stepMap and is handed to CopyStepConfigurationAsync. Assignees added below
                    // are written by the next save.
                    await _dmsDB.Instance.SaveChangesAsync();
                    stepMap[source.Id] = copy.Id;

                    await CopyStepConfigurationAsync(source.Id, copy.Id);

                    var originalAssignees = await _dmsDB.DmsFlowTamplateStepAssignees
                        .AsNoTracking()
                        .Where(a => a.FlowTamplateStepId == source.Id)
                        .ToListAsync();

                    foreach (var originalAssignee in originalAssignees)
                    {
                        var assigneeCopy = CopyConfigurationRow(originalAssignee);
                        assigneeCopy.FlowTamplateStepId = copy.Id;
                        _dmsDB.DmsFlowTamplateStepAssignees.Add(assigneeCopy);
                    }
                }

                // 5. ربط الرجوع بالخطوة المنسوخة.
                foreach (var source in originalSteps)
                {
                    // Resume links can point at any step, so they are set only after every step
                    // has been copied. If step 12 resumed at step 10 and 10 was copied as 57, the
                    // copy of 12 gets 57. A target left out by the filter, such as the initiator
                    // step, has no mapping, so the link stays null.
                    if (source.ResumeFlowTemplateStepId is int sourceId && stepMap.TryGetValue(sourceId, out var resumeId))
                        _dmsDB.DmsFlowTamplateSteps.Local.Single(s => s.Id == stepMap[source.Id]).ResumeFlowTemplateStepId = resumeId;
                }

                var originalDeliverables = await _dmsDB.DmsFlowTemplateDeliverables
                    .AsNoTracking()
                    .Where(d => d.FlowTemplateId == archive.Id)
                    .ToListAsync();

                // Deliverables need no id remapping beyond the owning template.
                foreach (var deliverable in originalDeliverables)
                {
                    var deliverableCopy = CopyConfigurationRow(deliverable);
                    deliverableCopy.FlowTemplateId = id;
                    _dmsDB.DmsFlowTemplateDeliverables.Add(deliverableCopy);
                }

                var originalTransitions = await _dmsDB.DmsFlowStepTransitions
                    .AsNoTracking()
                    .Where(t => t.FlowTemplateId == archive.Id)
                    .ToListAsync();

                foreach (var source in originalTransitions)
                {
                    // A transition is copied only when both of its steps were copied.
                    if (!stepMap.TryGetValue(source.SourceFlowTemplateStepId, out var sourceStepId)
                        || !stepMap.TryGetValue(source.TargetFlowTemplateStepId, out var targetStepId))
                        continue;

                    var copy = CopyConfigurationRow(source);
                    copy.FlowTemplateId = id;
                    copy.SourceFlowTemplateStepId = sourceStepId;
                    copy.TargetFlowTemplateStepId = targetStepId;
                    _dmsDB.DmsFlowStepTransitions.Add(copy);
                    // The transition is saved before its conditions are copied, because each
                    // condition needs the transition's generated Id.
                    await _dmsDB.Instance.SaveChangesAsync();

                    var originalConditions = await _dmsDB.DmsFlowStepTransitionConditions
                        .AsNoTracking()
                        .Where(c => c.FlowStepTransitionId == source.Id)
                        .ToListAsync();

                    foreach (var originalCondition in originalConditions)
                    {
                        var conditionCopy = CopyConfigurationRow(originalCondition);
                        conditionCopy.FlowStepTransitionId = copy.Id;
                        _dmsDB.DmsFlowStepTransitionConditions.Add(conditionCopy);
                    }
                }

                // This flushes the deliverables and any assignees or conditions added since the
                // last save, for this template before the loop moves on.
                await _dmsDB.Instance.SaveChangesAsync();
            }
        }
    }
}
