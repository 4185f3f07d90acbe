/*
 * Copies each flow template linked to a publishing template into a new, non-standard template,
 * along with its steps, step assignees, deliverables, transitions and transition conditions. The
 * request overload calls the id-based overload and turns any exception into an unchanged result
 * that carries the message. The copy makes two passes over the source steps. The first creates
 * every new step and records old-to-new ids, so the second can point copied transitions at steps
 * that may come later in the list. SaveChangesAsync is called wherever a new row's generated id is
 * needed by its children.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Microsoft.EntityFrameworkCore;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    #region ─── Copy Flow Template ───

    /// <summary>
    /// Reports success only when the whole copy finishes; any exception is caught and its message
    /// is returned after the Fail prefix, with changed set to false.
    /// </summary>
    public async Task<Call01Response> CopyFlowTemplateAsync(CopyFlowTamplateRequest request)
    {
        try
        {
            await CopyFlowTemplateAsync(request.PublishingTemplateId, request.UnitId);
            return new Call01Response { result = new ResultCall() { changed = true, description = "Done" } };
        }
        catch (Exception ex)
        {
            return new Call01Response { result = new ResultCall { changed = false, description = "Fail: " + ex.Message } };
        }
    }

    public async Task CopyFlowTemplateAsync(int? publishingTemplateId, int? unitId)
    {
        // The id list is not made distinct, so a flow template linked twice is copied twice.
        var targetFlowIds = await _generalContext.dmsPublishingTamplateFlow
            .Where(x => x.publishingTamplateId == publishingTemplateId)
            .Select(x => x.flowTamplateId)
            .ToListAsync();

        foreach (var flowId in targetFlowIds)
        {
            var sourceTemplate = await _generalContext.dmsFlowTamplate.FirstOrDefaultAsync(x => x.id == flowId);
            // Templates that no longer exist, or that have no steps, are skipped without creating
            // anything.
            if (sourceTemplate == null) continue;

            var sourceSteps = await _generalContext.dmsFlowTamplateStep.Where(x => x.flowTamplateId == flowId).ToListAsync();
            if (sourceSteps.Count == 0) continue;

            // The copy is marked neither state nor standard; its create date is now, but its
            // creator is taken from the source.
            var newTemplate = new DmsFlowTamplate { code = sourceTemplate.code, name = sourceTemplate.name, description = sourceTemplate.description, applyForm = sourceTemplate.applyForm, isState = false, isStandard = false, enabled = sourceTemplate.enabled, createDate = DateTime.Now, createBy = sourceTemplate.createBy };
            _generalContext.dmsFlowTamplate.Add(newTemplate);
            // Saved here so that newTemplate.id is generated before the link row and the steps
            // reference it.
            await _generalContext.SaveChangesAsync();

            // The link row takes unitId as its publishingTamplateId, so unitId must have a value
            // or .Value throws InvalidOperationException; this row is stored by the next save.
            _generalContext.dmsPublishingTamplateFlow.Add(new DmsPublishingTamplateFlow { publishingTamplateId = unitId.Value, flowTamplateId = newTemplate.id });

            // copy steps + assignees
            var stepMap = new Dictionary<int, int>();
            foreach (var step in sourceSteps)
            {
                var newStep = new DmsFlowTamplateStep { flowTamplateId = newTemplate.id, stepCode = step.stepCode, stepName = step.stepName, stepDescription = step.stepDescription, stepType = step.stepType, stepOrder = step.stepOrder, assigneeFlowId = step.assigneeFlowId, subFlowTemplateId = step.subFlowTemplateId, enabled = step.enabled };
                _generalContext.dmsFlowTamplateStep.Add(newStep);
                // Each step is saved one at a time to obtain its new id for stepMap and for its
                // assignees, which are only added here and reach the database with the next save.
                await _generalContext.SaveChangesAsync();

                var newStepId = newStep.id;
                stepMap[step.id] = newStepId;

                var assignees = await _generalContext.dmsFlowTamplateStepAssignee.Where(x => x.flowTamplateStepId == step.id).ToListAsync();
                foreach (var a in assignees)
                {
                    var newAssignee = new DmsFlowTamplateStepAssignee { flowTamplateStepId = newStepId, assigneeType = a.assigneeType, assigneeId = a.assigneeId, notificationLevel = a.notificationLevel, completionRule = a.completionRule, voteWeight = a.voteWeight, isEscapeRoute = a.isEscapeRoute };
                    _generalContext.dmsFlowTamplateStepAssignee.Add(newAssignee);
                }
            }

            // copy deliverables + transitions + conditions
            foreach (var step in sourceSteps)
            {
                // Every source step is in stepMap by now; for example, source steps 10 and 11
                // copied as 50 and 51 map 10→50 and 11→51.
                var newStepId = stepMap[step.id];

                var deliverables = await _generalContext.dmsFlowTemplateDeliverable.Where(x => x.stepId == step.id).ToListAsync();
                foreach (var d in deliverables)
                {
                    var newDeliverable = new DmsFlowTemplateDeliverable { stepId = newStepId, name = d.name, description = d.description, deliverableType = d.deliverableType, acceptedTypes = d.acceptedTypes, minFileSize = d.minFileSize, maxFileSize = d.maxFileSize, totalMaxSize = d.totalMaxSize, maxCount = d.maxCount, isMandatory = d.isMandatory, sortingOrder = d.sortingOrder };
                    _generalContext.dmsFlowTemplateDeliverable.Add(newDeliverable);
                }

                var transitions = await _generalContext.dmsFlowStepTransition.Where(x => x.fromStepId == step.id).ToListAsync();
                foreach (var t in transitions)
                {
                    // A transition from 10 to 11 becomes one from 50 to 51; a target outside this
                    // template's steps is missing from stepMap and throws KeyNotFoundException.
                    var newTransition = new DmsFlowStepTransition { fromStepId = newStepId, toStepId = stepMap[t.toStepId], transitionType = t.transitionType, triggeredByUserAction = t.triggeredByUserAction, triggeredByUserRule = t.triggeredByUserRule, priority = t.priority, activityType = t.activityType, label = t.label, description = t.description };
                    _generalContext.dmsFlowStepTransition.Add(newTransition);
                    // Saved to get newTransition.id, which the copied conditions below need.
                    await _generalContext.SaveChangesAsync();

                    var conditions = await _generalContext.dmsFlowStepTransitionCondition.Where(x => x.flowStepTransitionId == t.id).ToListAsync();
                    foreach (var c in conditions)
                    {
                        var newCondition = new DmsFlowStepTransitionCondition { flowStepTransitionId = newTransition.id, documentRequirementId = c.documentRequirementId, requirementCondition = c.requirementCondition };
                        _generalContext.dmsFlowStepTransitionCondition.Add(newCondition);
                    }
                }
            }

            // Stores the deliverables, conditions and assignees added since the last save before
            // the next template is copied.
            await _generalContext.SaveChangesAsync();
        }
    }

    #endregion
}
