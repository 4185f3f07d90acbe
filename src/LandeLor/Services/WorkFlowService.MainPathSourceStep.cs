/*
 * Walks backward from the current step of a flow template, one source step at a time, to the
 * nearest preceding step flagged as main path, then loads that step's full row. If the walk ends
 * first, the last step it reached is returned instead.
 */
using Microsoft.EntityFrameworkCore;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using DocumentFormat.OpenXml;
using System.Resources;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        private async Task<DmsFlowTamplateStep?> FindMainPathSourceStepAsync(int templateId, DmsFlowTamplateStep currentStep)
        {
            // Keyed by id so the loop can read IsMainPath without a query per step; a source id
            // not in this template is absent, which stops the walk.
            var steps = await this._dmsDB.DmsFlowTamplateSteps
                .Where(step => step.FlowTamplateId == templateId)
                .Select(step => new { step.Id, step.IsMainPath, step.ResumeFlowTemplateStepId })
                .ToDictionaryAsync(step => step.Id);

            var transitionStarts = await this._dmsDB.DmsFlowStepTransitions
                .Where(transition => transition.FlowTemplateId == templateId && transition.IsActive)
                .Select(transition => new { SourceFlowTemplateStepId = transition.SourceFlowTemplateStepId, TargetFlowTemplateStepId = transition.TargetFlowTemplateStepId })
                .ToListAsync();

            var sourceId = this.FindTransitionSourceStepId(currentStep.Id);
            if (!sourceId.HasValue)
            {
                return null;
            }

            // Guards against cycles: for A→B→A the walk stops when A is seen again, leaving
            // sourceId at A.
            var visited = new HashSet<int>();
            while (sourceId.HasValue
                && visited.Add(sourceId.Value)
                && steps.TryGetValue(sourceId.Value, out var currentSourceStep)
                && !currentSourceStep.IsMainPath)
            {
                // With no further source, the walk ends and returns the current source step even
                // though it is not main path.
                var nextSourceId = this.FindTransitionSourceStepId(sourceId.Value);
                if (!nextSourceId.HasValue)
                {
                    break;
                }

                sourceId = nextSourceId;
            }

            if (!sourceId.HasValue)
            {
                return null;
            }

            // Returns null if no row has this id.
            return await this._dmsDB.DmsFlowTamplateSteps.FirstOrDefaultAsync(step => step.Id == sourceId.Value);
        }
    }
}
