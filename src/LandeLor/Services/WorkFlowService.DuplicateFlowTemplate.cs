/*
 * Makes an archived, versioned copy of a flow template and every template reachable from it, so
 * that the copy no longer changes when the originals are edited. FillTemplateGraphAsync fills the
 * shared graph and steps fields, which are keyed by original template id. A SHA-256 key of the
 * graph signature is used to reuse an identical earlier copy. Otherwise the templates are copied
 * first, then their steps, assignees, deliverables and step resume links, and finally the
 * transitions and their conditions. The stepMap and templates fields carry the mapping from old
 * ids to new ones between these passes.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using DevExtreme.AspNet.Mvc;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<int> DuplicateFlowTemplateAsync(int templateId)
        {
            // The graph and steps fields are shared with FillTemplateGraphAsync and must be
            // emptied before each call, or entries from an earlier call would be copied too.
            graph = [];
            steps = [];

            var source = await _dmsDB.DmsFlowTamplates
                .AsNoTracking()
                .SingleAsync(t => t.Id == templateId);

            // An archived template is already a frozen version, so its own id is returned and
            // nothing is copied.
            if (source.IsArchived)
            {
                return source.Id;
            }

            await FillTemplateGraphAsync(templateId);

            // Entries are sorted by id so the signature does not depend on dictionary order; for
            // example, keys 7 and 3 are always described as 3 and then 7.
            var graphSignature = string.Join(";", graph.OrderBy(x => x.Key).Select(DescribeGraphEntry));
            // The 32-byte hash becomes a 64-character upper-case hex string, which is compared
            // with VersionGraphKey.
            var graphKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(graphSignature)));
            var existingVersionId = await _dmsDB.DmsFlowTamplates
                .Where(t => t.VersionRootId == templateId && t.VersionGraphKey == graphKey && t.IsArchived)
                .Select(t => (int?)t.Id)
                .FirstOrDefaultAsync();

            // The same root and the same graph key mean an identical archived copy already exists,
            // so no new copy is made.
            if (existingVersionId.HasValue)
            {
                return existingVersionId.Value;
            }

            templates = [];
            stepMap = [];

            foreach (var item in graph)
            {
                var version = CopyConfigurationRow(item.Value);
                version.VersionRootId = item.Key;
                version.IsArchived = true;
                version.VersionGraphKey = graphKey;

                _dmsDB.DmsFlowTamplates.Add(version);
                templates[item.Key] = version;
            }

            // Saving here assigns database ids to the copied templates, which the step and
            // transition rows below need.
            await _dmsDB.Instance.SaveChangesAsync();

            foreach (var item in templates)
            {
                // The stored reference still holds the original id and is changed to point at the
                // copy.
                item.Value.NextFlowTemplateId = MapOptionalTemplateReference(item.Value.NextFlowTemplateId);

                foreach (var sourceStep in steps[item.Key])
                {
                    var targetStep = CopyConfigurationRow(sourceStep);
                    targetStep.FlowTamplateId = item.Value.Id;
                    targetStep.NextFlowTemplateId = MapOptionalTemplateReference(sourceStep.NextFlowTemplateId);
                    // The resume target may belong to a step that has not been copied yet, so it
                    // is set in a later pass.
                    targetStep.ResumeFlowTemplateStepId = null;

                    _dmsDB.DmsFlowTamplateSteps.Add(targetStep);
                    // Each step is saved on its own so that its new id exists for stepMap and for
                    // CopyStepConfigurationAsync.
                    await _dmsDB.Instance.SaveChangesAsync();

                    stepMap[sourceStep.Id] = targetStep.Id;
                    await CopyStepConfigurationAsync(sourceStep.Id, targetStep.Id);

                    var assignees = await _dmsDB.DmsFlowTamplateStepAssignees
                        .AsNoTracking()
                        .Where(a => a.FlowTamplateStepId == sourceStep.Id)
                        .ToListAsync();

                    foreach (var assignee in assignees)
                    {
                        var targetAssignee = CopyConfigurationRow(assignee);
                        targetAssignee.FlowTamplateStepId = targetStep.Id;
                        _dmsDB.DmsFlowTamplateStepAssignees.Add(targetAssignee);
                    }
                }

                var deliverables = await _dmsDB.DmsFlowTemplateDeliverables
                    .AsNoTracking()
                    .Where(d => d.FlowTemplateId == item.Key)
                    .ToListAsync();

                foreach (var deliverable in deliverables)
                {
                    var targetDeliverable = CopyConfigurationRow(deliverable);
                    targetDeliverable.FlowTemplateId = item.Value.Id;
                    _dmsDB.DmsFlowTemplateDeliverables.Add(targetDeliverable);
                }
            }

            // All steps are now mapped. Resume links to steps outside the copied graph are left
            // null.
            foreach (var step in steps.Values.SelectMany(x => x))
            {
                if (step.ResumeFlowTemplateStepId.HasValue &&
                    stepMap.TryGetValue(step.ResumeFlowTemplateStepId.Value, out var resumeStepId))
                {
                    // The copied step is still tracked by the context, so it is found in Local by
                    // its new id without a query.
                    _dmsDB.DmsFlowTamplateSteps.Local
                        .Single(s => s.Id == stepMap[step.Id])
                        .ResumeFlowTemplateStepId = resumeStepId;
                }
            }

            foreach (var item in graph)
            {
                var transitions = await _dmsDB.DmsFlowStepTransitions
                    .AsNoTracking()
                    .Where(t => t.FlowTemplateId == item.Key)
                    .ToListAsync();

                foreach (var transition in transitions)
                {
                    var targetTransition = CopyConfigurationRow(transition);
                    targetTransition.FlowTemplateId = templates[item.Key].Id;
                    // stepMap must hold both ends of the transition; an unmapped step id makes the
                    // indexer throw.
                    targetTransition.SourceFlowTemplateStepId = stepMap[transition.SourceFlowTemplateStepId];
                    targetTransition.TargetFlowTemplateStepId = stepMap[transition.TargetFlowTemplateStepId];
                    _dmsDB.DmsFlowStepTransitions.Add(targetTransition);
                    // This save gives the transition its id, so the copied conditions can point to
                    // it.
                    await _dmsDB.Instance.SaveChangesAsync();

                    var conditions = await _dmsDB.DmsFlowStepTransitionConditions
                        .AsNoTracking()
                        .Where(c => c.FlowStepTransitionId == transition.Id)
                        .ToListAsync();

                    foreach (var condition in conditions)
                    {
                        var targetCondition = CopyConfigurationRow(condition);
                        targetCondition.FlowStepTransitionId = targetTransition.Id;
                        _dmsDB.DmsFlowStepTransitionConditions.Add(targetCondition);
                    }
                }
            }

            await _dmsDB.Instance.SaveChangesAsync();
            // The result is the copy of the root template, which is expected to be an entry of the
            // graph.
            return templates[templateId].Id;
        }
    }
}
