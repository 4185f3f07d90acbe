/*
 * Replaces every branch transition of a flow template with transitions built from the request. It
 * first works out the unit, loads the template's step ids and the metadata fields the template's
 * categories allow, and then checks each step's branches. Valid branches are turned into
 * transition entities with their conditions. All checks run before anything is written, so a
 * failed check throws and leaves the stored transitions unchanged. Only after that are the
 * template's existing transitions deleted and the new ones inserted.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using LandeLor.Models;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task UpdateFlowTransitionsAsync(int templateId, IEnumerable<FlowTemplateStepRequest> requestSteps, IReadOnlyDictionary<string, int> resolvedStepIds, int requestedUnitId)
        {
            // FirstAsync throws if no template has this id.
            var templateInfo = await _dmsDB.DmsFlowTamplates.Where(t => t.Id == templateId).Select(t => new { t.CategoryId, t.CategoryIds }).FirstAsync();
            var unitId = requestedUnitId;
            // A positive requested unit wins; otherwise the unit comes from the template's
            // category. A missing category or a null UnitId both give 0, which the next line
            // rejects.
            if (unitId <= 0 && templateInfo.CategoryId.HasValue) unitId = await _dmsDB.DmsCategories.Where(c => c.Id == templateInfo.CategoryId.Value).Select(c => c.UnitId ?? 0).FirstOrDefaultAsync();
            if (unitId <= 0) throw new InvalidOperationException("Nu a putut fi determinată unitatea pentru ramurile fluxului.");

            // Only the keys are used, as the set of step ids that ResolveRequestedStepId may
            // accept.
            var templateSteps = await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == templateId).ToDictionaryAsync(s => s.Id);
            // A field qualifies if it belongs to the unit and either the template has no
            // CategoryId, the field's category equals it, or the field's category is in
            // CategoryIds. So with no CategoryId, every field of the unit is allowed.
            var allowedFieldIds = (await _dmsDB.DmsExtraFields.Where(f =>
                f.UnitId == unitId &&
                (
                    (!templateInfo.CategoryId.HasValue || f.CategoryId == templateInfo.CategoryId.Value) ||
                    (f.CategoryId.HasValue && templateInfo.CategoryIds.Contains(f.CategoryId.Value))
                )
            ).Select(f => f.Id).ToListAsync()).ToHashSet();

            var newTransitions = new List<DmsFlowStepTransition>();
            foreach (var requestStep in requestSteps)
            {
                // A step with null or empty transitions adds nothing, yet its stored transitions
                // are still removed below, because deletion covers the whole template.
                var branches = requestStep.Transitions ?? [];
                if (branches.Count == 0) continue;

                var sourceStepId = WorkFlowService.ResolveRequestedStepId(requestStep.Id, requestStep.ClientKey, resolvedStepIds, templateSteps.Keys, "pasul sursă");
                var activeBranches = branches.Where(t => t.IsActive).ToList();
                // Inactive default branches are not counted, so only active ones are limited to
                // one.
                if (activeBranches.Count(t => t.IsDefault) > 1) throw new InvalidOperationException($"Pasul „{requestStep.Name}” poate avea cel mult o ramură implicită activă.");

                // Priorities must be unique across all branches of the step, inactive ones
                // included.
                var duplicatedPriority = branches.GroupBy(t => t.Priority).FirstOrDefault(g => g.Count() > 1); if (duplicatedPriority != null) throw new InvalidOperationException($"Pasul „{requestStep.Name}” are mai multe ramuri cu prioritatea {duplicatedPriority.Key}.");
                // Conditions of active non-default branches are grouped by signature, and each
                // group keeps up to two distinct branches. If two branches share a signature, the
                // error names both. A signature repeated inside one branch counts once and passes.
                var duplicatedConditions = activeBranches.Where(t => !t.IsDefault).SelectMany(t => (t.Conditions ?? []).Select(c => new { Transition = t, Signature = WorkFlowService.BuildConditionSignature(c) })).GroupBy(item => item.Signature).Select(group => group.GroupBy(item => item.Transition).Select(items => items.First().Transition).Take(2).ToList()).FirstOrDefault(branchesForCondition => branchesForCondition.Count > 1); if (duplicatedConditions != null) throw new InvalidOperationException($"Ramurile „{duplicatedConditions[0].Name}” și „{duplicatedConditions[1].Name}” au aceeași condiție. Fluxul nu poate determina ce ramură să urmeze.");

                // Branches are handled in ascending priority, so the new transitions are added in
                // that order.
                foreach (var requestedBranch in branches.OrderBy(t => t.Priority))
                {
                    if (requestedBranch.Priority <= 0) throw new InvalidOperationException("Prioritatea unei ramuri trebuie să fie mai mare decât zero.");
                    if (string.IsNullOrWhiteSpace(requestedBranch.Name)) throw new InvalidOperationException("Numele ramurii este obligatoriu.");
                    // Only the first branch step becomes the target; any further steps are
                    // ignored.
                    var targetStep = requestedBranch.BranchSteps?.FirstOrDefault();
                    if (targetStep == null) throw new InvalidOperationException($"Ramura „{requestedBranch.Name}” trebuie să conțină cel puțin un pas.");
                    var targetStepId = WorkFlowService.ResolveRequestedStepId(targetStep.Id, targetStep.ClientKey, resolvedStepIds, templateSteps.Keys, $"destinația ramurii „{requestedBranch.Name}”");
                    if (sourceStepId == targetStepId) throw new InvalidOperationException("O ramură nu poate reveni în același pas.");
                    // A null mode becomes ALL, and " any " becomes ANY.
                    var matchMode = (requestedBranch.MatchMode ?? "ALL").Trim().ToUpperInvariant();
                    if (matchMode != "ALL" && matchMode != "ANY") throw new InvalidOperationException("Modul de evaluare trebuie să fie ALL sau ANY.");
                    // Conditions sent with a default branch are discarded.
                    var branchConditions = requestedBranch.IsDefault ? [] : requestedBranch.Conditions ?? [];
                    if (!requestedBranch.IsDefault && branchConditions.Count == 0) throw new InvalidOperationException($"Ramura „{requestedBranch.Name}” trebuie să conțină cel puțin o condiție.");

                    // CreatedAt is set to the current time and UpdatedAt is left null, because
                    // transitions are always recreated rather than edited.
                    var transition = new DmsFlowStepTransition { UnitId = unitId, FlowTemplateId = templateId, SourceFlowTemplateStepId = sourceStepId, TargetFlowTemplateStepId = targetStepId, Name = requestedBranch.Name.Trim(), Priority = requestedBranch.Priority, MatchMode = matchMode, IsDefault = requestedBranch.IsDefault, IsActive = requestedBranch.IsActive, CreatedAt = OraRomaniei(), UpdatedAt = null };
                    foreach (var condition in branchConditions.OrderBy(c => c.SortOrder))
                    {
                        // Each condition's field must be among the field ids loaded at the start.
                        if (!allowedFieldIds.Contains(condition.ExtraFieldId)) throw new InvalidOperationException("Condiția folosește o metadată care nu aparține categoriei fluxului.");
                        var conditionOperator = NormalizeConditionOperator(condition.Operator);
                        transition.DmsFlowStepTransitionConditions.Add(new DmsFlowStepTransitionCondition { ExtraFieldId = condition.ExtraFieldId, Operator = conditionOperator, StringValue = condition.StringValue, NumberValue = condition.NumberValue, BooleanValue = condition.BooleanValue, DateTimeValue = condition.DateTimeValue, IntValue = condition.IntValue, StringValueTo = condition.StringValueTo, NumberValueTo = condition.NumberValueTo, DateTimeValueTo = condition.DateTimeValueTo, IntValueTo = condition.IntValueTo, SortOrder = condition.SortOrder, CreatedAt = OraRomaniei()});
                    }
                    newTransitions.Add(transition);
                }

                // Runs only when no active branch is a default; TransitionsCoverAllValues must
                // then confirm that the active branches' conditions cover every value, or the step
                // is rejected.
                if (activeBranches.All(t => !t.IsDefault) && !WorkFlowService.TransitionsCoverAllValues(activeBranches)) throw new InvalidOperationException($"La pasul „{requestStep.Name}” este posibil ca nicio condiție să nu se potrivească. Adaugă o ramură fallback pentru cazul neacoperit.");
            }

            // Removal and insertion are saved in two separate SaveChangesAsync calls, so the
            // deletion is committed before the insert runs.
            var existing = await _dmsDB.DmsFlowStepTransitions.Where(t => t.FlowTemplateId == templateId).ToListAsync();
            if (existing.Count > 0)
            {
                _dmsDB.DmsFlowStepTransitions.RemoveRange(existing);
                await _dmsDB.Instance.SaveChangesAsync();
            }
            // With an empty list, the template ends up with no transitions.
            if (newTransitions.Count > 0) { _dmsDB.DmsFlowStepTransitions.AddRange(newTransitions); await _dmsDB.Instance.SaveChangesAsync(); }
        }
    }
}
