using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>Named values of the template version engine (rule kinds, scopes, rule fields, lock namespace).</summary>
    public static class Constants
    {
        public const string FlowTemplateStepRuleKind = "FlowTemplateStep";
        public const string FlowTemplateRuleKind = "FlowTemplate";
        public const string SemnaturiRuleKind = "Semnaturi";
        public const string FlowTemplateRuleValueEntityKind = "FlowTemplateRuleValue";
        // The scope the code writes for step-scoped rules (FreezeTemplateGraphAsync).
        public const string FlowTemplateSubstepDefinitionScope = "FlowTemplateSubstep";
        public const int LegacyDocumentPreservationLockNamespace = 8201;
        public const int WorkflowLegacyTriggerExpressionRuleFieldId = 1;
        public const int WorkflowDeclarativeShortCircuitRuleFieldId = 2;
        public const int WorkflowDebuttonInapoiRuleFieldId = 3;
        public const int WorkflowDebuttonTriftDocumentSelectorRuleFieldId = 4;

        /// <summary>The Order by which an anchor step is paired across versions; a step that is no anchor has none (-1).</summary>
        public static Func<DmsFlowTamplateStep, int> AnchorOrder(Func<DmsFlowTamplateStep, bool> isAnchor) => step => isAnchor(step) ? step.OrderIndex : -1;
    }

    public enum RuleEntityType { StepDef }

    public static class DmsFilesStepQueries
    {
        /// <summary>Open steps: one of the four open statuses and no completion date.</summary>
        public static IQueryable<DmsFilesStep> Pending(this IQueryable<DmsFilesStep> steps) =>
            steps.Where(s => (s.Status == "Pending" || s.Status == "Waiting" || s.Status == "In Progress" || s.Status == "Returned") && s.CompletionDate == null);
    }

    /// <summary>Backend meanings of expression arguments; an argument whose name is not here has no trusted meaning.</summary>
    public static class RuleExpressionArgumentResolver
    {
        public record Descriptor(string Name, string Source, string ValueType, string KernelAttribute);
        private static readonly Dictionary<string, Descriptor> Known = new();
        public static bool TryGetExact(string? name, out Descriptor descriptor) => Known.TryGetValue(name ?? "", out descriptor!);
    }

    /// <summary>Loads stored expressions: one value row, and a check that the "#id#" references do not loop.</summary>
    public static class TrustedWorkflowExpressionLoader
    {
        public static async Task<DmsFlowTamplateRuleValue> GetSingleAsync(IApplicationDbContext db, IEnumerable<DmsFlowTamplateRuleValue> values) =>
            values is IQueryable<DmsFlowTamplateRuleValue> query ? await query.SingleAsync() : values.Single();

        public static async Task<bool> ValidateAcyclicAsync(IApplicationDbContext db, string fields)
        {
            var texts = await db.DmsRuleValues.AsNoTracking().ToDictionaryAsync(v => v.Id, v => v.RuleValue);
            bool Visit(int id, HashSet<int> path) => !path.Contains(id) && (!texts.TryGetValue(id, out var text)
                || WorkFlowService.ReferencedValueIds(text).All(next => Visit(next, new HashSet<int>(path) { id })));
            return WorkFlowService.ReferencedValueIds(fields).All(id => Visit(id, new HashSet<int>()));
        }
    }

    /// <summary>Workspaces of the folders whose rules change; this version keeps no workspace state to rebuild.</summary>
    public static class TargetedWorkspaceCohortService
    {
        public static Task ReconcileWorkspacesAsync(List<int> folderIds) => Task.CompletedTask;
    }

    public partial class WorkFlowService
    {
        // Value placeholders "#12#" inside an expression's raw text.
        private static readonly Regex numberedReplacement = new(@"#(\d+)#");

        internal static IEnumerable<int> ReferencedValueIds(string? raw) =>
            numberedReplacement.Matches(raw ?? "").Select(m => int.Parse(m.Groups[1].Value));

        // The structure of an expression: the value ids it references, in order.
        private static string ComputeStructure(string raw) => string.Join(",", ReferencedValueIds(raw));
    }
}

namespace LandeLor.Utilities
{
    /// <summary>Open activations of a unit: one is effective, each other one adds a point to reconcile.</summary>
    public static class WorkflowTaxPointReconciliation
    {
        public static int Reconcile(List<int> openActivationIds) => Math.Max(0, openActivationIds.Distinct().Count() - 1);
    }

    public static class WorkflowAuthorityRuleDependencyService
    {
        /// <summary>People selectors of the template's rules must write to a stored column.</summary>
        public static async Task ResolvePeopleSelectorsAsync(IApplicationDbContext db, int templateId, bool validatePersistedColumns)
        {
            var unbound = await db.DmsRuleOutputBindings.Where(b => string.IsNullOrEmpty(b.DmsFieldName)
                && db.DmsRuleDefinitions.Any(r => r.Id == b.RuleDefinitionId && r.FlowTamplateId == templateId && r.AllowPeopleSelectorsToBeRequired == true)).Select(b => b.RuleDefinitionId).FirstOrDefaultAsync();
            if (validatePersistedColumns && unbound != 0)
                throw new ValidationException($"Selectorul de persoane al regulii #{unbound} nu are o coloană salvată.");
        }
    }

    public static class ModeChangeDefinition
    {
        public const string ModModeUxConsumesPigContextRelation = "ModModeUxConsumesPigContext";
        public const string ModModeUxConsumesPigContextInstanceField = "ModDraftInstanceId";

        public record Consumer(int RuleDefinitionId, int? RuleValueId);

        public static Task ValidateAuthoritySelectorsAsync(IApplicationDbContext db, int templateId) =>
            WorkflowAuthorityRuleDependencyService.ResolvePeopleSelectorsAsync(db, templateId, validatePersistedColumns: true);

        /// <summary>The save-time rules of the draft's template steps: they consume the draft's context.</summary>
        public static async Task<List<Consumer>> ResolvePigContextConsumersAsync(IApplicationDbContext db, DmsFilesStep draft, Guid correlationId) =>
            await db.DmsTransactionSteps.Where(t => t.FlowTamplateId == draft.FlowTamplateId)
                .SelectMany(t => t.Step!.DmsRuleDefinitionStepDefs)
                .Where(d => !d.IsDeleted && d.IsActive && d.RuleId != null && (d.Rule!.RuleExecuteOnSave == true || d.Rule.RuleExecuteAllwaysOnSave == true))
                .Select(d => new Consumer(d.RuleId!.Value, null)).Distinct().ToListAsync();
    }
}
