/*
 * Decides whether a file folder's workflow may be returned to a given template step, and whether
 * the branch conditions leading to that step would still choose it. It reads the newest
 * in-progress step across the folder chain, the chain's step history and the target template's
 * active transitions. It then re-runs next-step resolution along the path to the target. A target
 * of -1 takes a separate path that checks only the current step and the initiator.
 */
using LandeLor.Models.DocumentManageement;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<ReturnStepValidationDTO> ValidateReturnStepAuthorityAsync(
            int fileFolderId,
            int targetFlowTemplateStepId)
        {
            var chainIds = await GetChainFolderIdsAsync(fileFolderId);
            var result = new ReturnStepValidationDTO();

            // The newest in-progress step in the whole chain counts as the current step; with
            // none, the result keeps its defaults.
            var current = await _dmsDB.DmsFilesSteps
                .Where(step => chainIds.Contains(step.FileFolderId) && step.Status == "In Progress")
                .OrderByDescending(step => step.EntryDate)
                .FirstOrDefaultAsync();

            if (current == null)
            {
                return result;
            }

            // -1 asks about returning to the initiator: the current template step must exist, not
            // be the initiator fix type, and have a template or a manual step key, and an
            // initiator user must be found.
            if (targetFlowTemplateStepId == -1)
            {
                var flowTemplateStep = await _dmsDB.DmsFlowTamplateSteps
                    .FirstOrDefaultAsync(step => step.Id == current.FlowTamplateStepId);

                var isManualStep = flowTemplateStep != null &&
                    flowTemplateStep.StepType != InitiatorFixStepType &&
                    (flowTemplateStep.FlowTamplateId != null || current.ManualStepKey != null);

                result.IsEligible = isManualStep &&
                    await GetInitiatorUserIdAsync(fileFolderId) != null;

                return result;
            }

            // Id breaks ties between steps with equal EntryDate, so the route builder gets a
            // stable history.
            var steps = await _dmsDB.DmsFilesSteps
                .Include(step => step.FlowTamplateStep)
                .Where(step => chainIds.Contains(step.FileFolderId))
                .OrderBy(step => step.EntryDate)
                .ThenBy(step => step.Id)
                .ToListAsync();

            // Only steps on the active return route are valid targets.
            result.IsEligible = BuildActiveReturnRoute(steps)
                .Any(step => step != null && step.Id == targetFlowTemplateStepId);

            if (!result.IsEligible)
            {
                return result;
            }

            var target = await _dmsDB.DmsFlowTamplateSteps
                .FirstOrDefaultAsync(step => step.Id == targetFlowTemplateStepId);

            // A target with no template has no transitions to check, so eligibility stands without
            // branch details.
            if (target?.FlowTamplateId == null)
            {
                return result;
            }

            var computedSteps = await _dmsDB.DmsFlowTamplateSteps
                .Where(step => step.FlowTamplateId == target.FlowTamplateId)
                .Select(step => new
                {
                    step.Id,
                    step.IsMainPath,
                    step.ResumeFlowTemplateStepId
                })
                .ToDictionaryAsync(step => step.Id);

            // Ascending Priority makes the backward walk take the lowest Priority value when
            // several transitions enter the same step.
            var transitions = await _dmsDB.DmsFlowStepTransitions
                .Where(transition =>
                    transition.FlowTemplateId == target.FlowTamplateId &&
                    transition.IsActive)
                .OrderBy(transition => transition.Priority)
                .ToListAsync();

            var chain = new List<DmsFlowStepTransition>();
            var cursor = targetFlowTemplateStepId;
            var guard = new HashSet<int>();

            // guard ends the walk on a repeated step, so cycles cannot loop forever; with A→B and
            // B→T, cursor T takes B→T, then A→B, then stops at A.
            while (guard.Add(cursor))
            {
                var end = transitions.FirstOrDefault(transition => transition.TargetFlowTemplateStepId == cursor);
                if (end == null)
                {
                    break;
                }

                chain.Add(end);
                cursor = end.SourceFlowTemplateStepId;
            }

            // Reversed, the path runs forward from the origin: A→B, then B→T.
            chain.Reverse();
            result.IsBranchStep = chain.Count > 0;

            foreach (var transition in chain)
            {
                var matches = false;

                try
                {
                    // A match means current conditions still resolve this source to the
                    // transition's target; an InvalidOperationException counts as no match.
                    var resolved = await TryResolveNextStepAsync(
                        transition.SourceFlowTemplateStepId,
                        fileFolderId,
                        fileFolderId);
                    matches = resolved.Item2?.Id == transition.TargetFlowTemplateStepId;
                }
                catch (InvalidOperationException)
                {
                    matches = false;
                }

                result.Branches.Add(new ReturnStepBranchValidationDTO
                {
                    BranchName = transition.Name,
                    IsDefault = transition.IsDefault,
                    Matches = matches
                });
            }

            // All over an empty chain yields true, so a non-branch step reports its conditions as
            // still matching.
            result.ConditionsStillMatch = result.Branches.All(branch => branch.Matches);
            return result;
        }
    }
}
