/*
 * Picks the workflow step that follows a template step by testing that step's active outgoing
 * transitions, in priority order, against extra-field values stored on one or two file folders. It
 * loads each transition with its conditions and target, keeps only condition fields whose category
 * matches a folder's category, then fetches the stored values. Non-default transitions are tried
 * in turn and the first match wins; otherwise the default transition's target is returned.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<(bool resolved, DmsFlowTamplateStep? nextStep)> TryResolveNextStepAsync(
            int sourceStepId,
            int primaryFileFolderId,
            int fallbackFileFolderId)
        {
            var transitions = await _dmsDB.DmsFlowStepTransitions
                .Where(t => t.SourceFlowTemplateStepId == sourceStepId && t.IsActive)
                .Include(t => t.TargetFlowTemplateStep)
                .Include(t => t.DmsFlowStepTransitionConditions)
                .OrderBy(t => t.Priority)
                .ToListAsync();

            // With no active transitions the step is reported as unresolved instead of raising an
            // error.
            if (transitions.Count == 0)
                return (false, null);

            var fieldIds = transitions
                .SelectMany(t => t.DmsFlowStepTransitionConditions)
                .Select(c => c.ExtraFieldId)
                .Distinct()
                .ToList();

            // Distinct collapses the pair when both ids are equal, so 7 and 7 become a single id.
            var folderIds = new[] { primaryFileFolderId, fallbackFileFolderId }
                .Distinct()
                .ToList();

            var documentCategories = await _dmsDB.DmsFilesFolders
                .Where(f => folderIds.Contains(f.Id))
                .Select(f => f.CategoryId)
                .Distinct()
                .ToListAsync();

            var applicableFieldIds = await _dmsDB.DmsExtraFields
                .Where(f => fieldIds.Contains(f.Id)
                    && documentCategories.Contains(f.CategoryId))
                .Select(f => f.Id)
                .ToListAsync();

            var applicableFieldIdSet = applicableFieldIds.ToHashSet();

            // The value query is skipped when no transition has conditions, and descending Id puts
            // later-inserted values first.
            var values = fieldIds.Count > 0
                ? await _dmsDB.DmsExtraFieldValues
                    .Where(v => v.ExtraFieldId != null
                        && fieldIds.Contains(v.ExtraFieldId.Value)
                        && v.FileFolderId != null
                        && folderIds.Contains(v.FileFolderId.Value))
                    .OrderByDescending(v => v.Id)
                    .ToListAsync()
                : new List<DmsExtraFieldValue>();

            foreach (var transition in transitions.Where(t => !t.IsDefault))
            {
                var conditions = transition.DmsFlowStepTransitionConditions
                    .OrderBy(c => c.SortOrder)
                    .ToList();

                var matches = conditions
                    .Select(cond => ConditionMatches.IsMatch(cond, values, applicableFieldIdSet, primaryFileFolderId))
                    .ToList();

                // Mode "ANY", in any letter case, needs one true condition, and every other mode
                // needs all of them true. A transition with no conditions therefore matches in
                // neither mode.
                bool transitionMatches = string.Equals(transition.MatchMode, "ANY", StringComparison.OrdinalIgnoreCase)
                    ? matches.Any(x => x)
                    : matches.Count > 0 && matches.All(x => x);

                if (transitionMatches)
                    return (true, transition.TargetFlowTemplateStep);
            }

            // If several default transitions exist, the one with the lowest priority is used.
            var fallbackTransition = transitions.FirstOrDefault(t => t.IsDefault);

            if (fallbackTransition == null)
                throw new InvalidOperationException(
                    "Nicio ramură nu corespunde valorilor documentului și pasul nu are o ramură fallback.");

            return (true, fallbackTransition.TargetFlowTemplateStep);
        }
    }
}
