/*
 * Copies a flow template into another unit, lists a unit's templates, and handles external-signing
 * steps: it resets their settings, checks a recipient's email and phone, works out which template
 * steps follow a completed step, and queues the background job that prepares external signing.
 * Cloning runs in a fixed order. It maps every category and condition field by name and fails
 * before any write if a required match is missing. It then saves the template, then the steps,
 * because the copied rows need the generated Ids. After that it adds resume links, transitions and
 * deliverables, and saves them together. _externalSigningRecipients is keyed by template step Id
 * and is read when a signing job is queued.
 */
using SyviTecDB.Models;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

using Microsoft.Extensions.Hosting;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text.Json;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Step type compared in ResolveNextCompletionStepsAsync; steps of this type are left out
        /// when the first main-path order of a template is looked up.
        /// </summary>
        private const string InitiatorFixStepType = "InitiatorFix";
        /// <summary>
        /// Marks the steps that NormalizeExternalSigning resets and for which
        /// QueueExternalSigningAsync queues a job.
        /// </summary>
        internal const string ExternalSigningType = "Semnare externă";
        /// <summary>
        /// Recipients keyed by template step Id; a step with no entry is queued with a null
        /// recipient.
        /// </summary>
        private Dictionary<int, ExternalSigningConfiguration> _externalSigningRecipients = new();

        /// <summary>
        /// The copy maps categories, and the fields of branch conditions, by name into the target
        /// unit and fails when a required one has no match there. Assignees (person and department) and the SendWorkflow settings are
        /// not copied.
        /// </summary>
        public async Task<int> CloneFlowTemplateToUnitAsync(int sourceTemplateId, int targetUnitId)
        {
            // Templates with IsDeleted true count as missing; a null IsDeleted counts as live.
            var source = await _dmsDB.DmsFlowTamplates
                .Include(t => t.DmsFlowTamplateSteps)
                .Include(t => t.DmsFlowTemplateDeliverables)
                .FirstOrDefaultAsync(t => t.Id == sourceTemplateId && t.IsDeleted != true);
            if (source == null) throw new Exception("Template sursă negăsit.");

            // Find by name in target unit.
            int? targetCategoryId = null;
            // The primary category is matched by name in the target unit; unlike the list mapping
            // below, this lookup does not filter on DeletedDate.
            if(source.CategoryId != null)
            {
                var sourceCategoryName = await _dmsDB.DmsCategories.Where(c => c.Id == source.CategoryId.Value).Select(c => c.Name).FirstOrDefaultAsync();
                targetCategoryId = await _dmsDB.DmsCategories
                    .Where(c => c.Name == sourceCategoryName && c.UnitId == targetUnitId)
                    .Select(c => (int?)c.Id).FirstOrDefaultAsync();
                if (targetCategoryId == null) throw new Exception($"Categoria '{sourceCategoryName}' nu există în unitatea destinație. Creați mai întâi categoria.");
            }

            // Picks the category list to map: CategoryIds when non-empty, otherwise the single
            // CategoryId, otherwise nothing; for example, an empty CategoryIds with CategoryId 12
            // maps just 12.
            var sourceCategoryIds = source.CategoryIds.Count > 0 ? source.CategoryIds.ToArray() : (source.CategoryId.HasValue ? new[] { source.CategoryId.Value } : Array.Empty<int>());
            var mappedCategoryIds = new List<int>();
            foreach (var sourceId in sourceCategoryIds)
            {
                // SingleAsync throws when the source category Id has no row.
                var sourceName = await _dmsDB.DmsCategories.Where(c => c.Id == sourceId).Select(c => c.Name).SingleAsync();
                // When several live categories in the target unit share the name,
                // FirstOrDefaultAsync takes one of them.
                var mappedId = await _dmsDB.DmsCategories
                    .Where(c => c.UnitId == targetUnitId && c.Name == sourceName && c.DeletedDate == null)
                    .Select(c => (int?)c.Id)
                    .FirstOrDefaultAsync();
                if (mappedId == null) throw new ArgumentException($"Categoria '{sourceName}' nu există în unitatea destinație.");
                mappedCategoryIds.Add(mappedId.Value);
            }

            // Branches (transitions) are copied with their conditions; a condition's metadata field is
            // mapped by field and category name into the target unit, before anything is saved.
            var sourceTransitions = await _dmsDB.DmsFlowStepTransitions.AsNoTracking()
                .Include(t => t.DmsFlowStepTransitionConditions).ThenInclude(c => c.ExtraField!.Category)
                .Where(t => t.FlowTemplateId == source.Id).ToListAsync();
            // The transitions were read with AsNoTracking, so rewriting ExtraFieldId here changes
            // only the in-memory rows that CopyConfigurationRow copies later, never the source
            // template.
            foreach (var condition in sourceTransitions.SelectMany(t => t.DmsFlowStepTransitionConditions))
            {
                var sourceField = condition.ExtraField!;
                // A field matches on its own name and its category's name within the target unit,
                // and deleted fields are skipped.
                var mappedFieldId = await _dmsDB.DmsExtraFields
                    .Where(f => f.UnitId == targetUnitId && !f.IsDeleted && f.Name == sourceField.Name && f.Category!.Name == sourceField.Category!.Name)
                    .Select(f => (int?)f.Id).FirstOrDefaultAsync();
                if (mappedFieldId == null) throw new ArgumentException($"Câmpul '{sourceField.Name}' nu există în unitatea destinație.");
                condition.ExtraFieldId = mappedFieldId.Value;
            }

            var newTemplate = new DmsFlowTamplate
            {
                Name = source.Name,
                DeadlineHours = source.DeadlineHours,
                AiDossierCheckPrompt = source.AiDossierCheckPrompt,
                CategoryId = targetCategoryId,
                CategoryIds = mappedCategoryIds,
                // Nu copiem SendWorkflow.
                SendWorkflowTargetType = null,
                SendWorkflowTargeIds = null,
            };
            _dmsDB.DmsFlowTamplates.Add(newTemplate);
            // This save gives newTemplate its Id, which every copied step needs as FlowTamplateId.
            await _dmsDB.Instance.SaveChangesAsync();

            // Copy steps without assignees.
            var stepMap = new Dictionary<int, DmsFlowTamplateStep>();
            // stepMap links each source step Id to its copy so resume links and transitions can be
            // redirected after the copies are saved.
            foreach (var step in source.DmsFlowTamplateSteps.OrderBy(s => s.OrderIndex))
            {
                // Null advance and return policies become "all" and "any";
                // WasPersonManuallySelected is reset because no person is copied.
                _dmsDB.DmsFlowTamplateSteps.Add(stepMap[step.Id] = new DmsFlowTamplateStep
                {
                    Name = step.Name,
                    OrderIndex = step.OrderIndex,
                    StepType = step.StepType,
                    ExternalSigningJson = step.ExternalSigningJson,
                    DepartmentId = null,
                    PersonId = null,
                    Tags = step.Tags,
                    Observations = step.Observations,
                    FlowTamplateId = newTemplate.Id,
                    DeadlineHours = step.DeadlineHours,
                    ApprovalType = step.ApprovalType,
                    WasPersonManuallySelected = false,
                    IsParallel = step.IsParallel,
                    AdvancePolicy = step.AdvancePolicy ?? "all",
                    ReturnPolicy = step.ReturnPolicy ?? "any",
                    SendEmailOnEnter = step.SendEmailOnEnter,
                    IsMainPath = step.IsMainPath
                });
            }

            // Resume links and branches point at the copied steps, so they are set once the copies
            // have their Ids.
            await _dmsDB.Instance.SaveChangesAsync();
            foreach (var step in source.DmsFlowTamplateSteps)
            {
                // A resume link is copied only when it points at a step of the same source
                // template; otherwise the copy keeps no resume step.
                if (step.ResumeFlowTemplateStepId is int sourceResumeId && stepMap.TryGetValue(sourceResumeId, out var clonedResume))
                    stepMap[step.Id].ResumeFlowTemplateStepId = clonedResume.Id;
            }
            foreach (var transition in sourceTransitions)
            {
                // The copied row gets the target unit, the new template and the copied steps' Ids;
                // the stepMap lookups throw if a transition names a step outside the source
                // template's steps.
                var clonedTransition = CopyConfigurationRow(transition);
                clonedTransition.UnitId = targetUnitId;
                clonedTransition.FlowTemplateId = newTemplate.Id;
                clonedTransition.SourceFlowTemplateStepId = stepMap[transition.SourceFlowTemplateStepId].Id;
                clonedTransition.TargetFlowTemplateStepId = stepMap[transition.TargetFlowTemplateStepId].Id;
                // The conditions already carry the ExtraFieldId mapped above, so the copies point
                // at target-unit fields.
                foreach (var condition in transition.DmsFlowStepTransitionConditions)
                    clonedTransition.DmsFlowStepTransitionConditions.Add(CopyConfigurationRow(condition));
                _dmsDB.DmsFlowStepTransitions.Add(clonedTransition);
            }

            // Copy deliverables — map categoryId by name in target unit.
            foreach (var del in source.DmsFlowTemplateDeliverables)
            {
                // Deliverables whose category has no name or no same-named category in the target
                // unit are dropped, while the clone goes on.
                var delCatName = await _dmsDB.DmsCategories.Where(c => c.Id == del.CategoryId).Select(c => c.Name).FirstOrDefaultAsync();
                if (delCatName == null) continue;
                var targetDelCatId = await _dmsDB.DmsCategories
                    .Where(c => c.Name == delCatName && c.UnitId == targetUnitId)
                    .Select(c => (int?)c.Id).FirstOrDefaultAsync();
                if (targetDelCatId == null) continue; // skip mismatched — don't fail the whole clone
                _dmsDB.DmsFlowTemplateDeliverables.Add(new DmsFlowTemplateDeliverable
                {
                    FlowTemplateId = newTemplate.Id,
                    CategoryId = targetDelCatId.Value,
                    CreatedAt = OraRomaniei()
                });
            }

            // One save stores resume links, transitions and deliverables together.
            await _dmsDB.Instance.SaveChangesAsync();
            return newTemplate.Id;
        }

        /// <summary>
        /// A template belongs to the unit through its primary Category or through any of its
        /// DmsCategories; the result uses lowercase property names.
        /// </summary>
        public async Task<IEnumerable<object>> GetFlowTemplatesByUnitAsync(int unitId)
        {
            var templates = await _dmsDB.DmsFlowTamplates
                .Where(t => (t.Category.UnitId == unitId || t.DmsCategories.Any(c => c.UnitId == unitId)) && t.IsDeleted != true)
                .ToListAsync();
            return templates.Select(t => new { value = t.Id, text = t.Name, categoryId = t.CategoryId, categoryIds = t.CategoryIds, deadlineHours = t.DeadlineHours });
        }

        /// <summary>
        /// Resolves a user's unit from the users view.
        /// </summary>
        private async Task<int?> DirectoryUnitForUserAsync(int userId)
        {
            // SingleOrDefaultAsync returns null when no user matches and throws if more than one
            // row has the Id.
            return await _dmsDB.UsersViews
                .Where(u => u.Id == userId)
                .Select(u => (int?)u.UnitId)
                .SingleOrDefaultAsync();
        }

        /// <summary>
        /// Resolves a department's unit from the departments view.
        /// </summary>
        private async Task<int?> DirectoryUnitForDepartmentAsync(int departmentId)
        {
            // Returns null when no department matches; throws if more than one row has the Id.
            return await _dmsDB.DepartmentsViews
                .Where(d => d.Id == departmentId)
                .Select(d => (int?)d.UnitId)
                .SingleOrDefaultAsync();
        }

        /// <summary>
        /// A step without external-signing settings is stored as null instead of serialized JSON.
        /// </summary>
        private static string SerializeExternalSigning(FlowTemplateStepRequest step) => step.ExternalSigning == null ? null : JsonSerializer.Serialize(step.ExternalSigning);

        /// <summary>
        /// External-signing steps have no assignees and no per-step configuration: each one is
        /// cleared, made non-parallel, set to advance on "any" and set to send no entry email. This
        /// is applied recursively through branch steps, and a null list is treated as empty.
        /// </summary>
        private static void NormalizeExternalSigning(IEnumerable<FlowTemplateStepRequest> steps)
        {
            foreach (var step in steps ?? Array.Empty<FlowTemplateStepRequest>())
            {
                if (step.StepType == ExternalSigningType)
                {
                    step.ExternalSigning = null;
                    step.PersonId = null;
                    step.DepartmentId = null;
                    step.Assignees = new List<FlowTemplateAssigneeRequest>();
                    step.IsParallel = false;
                    step.AdvancePolicy = "any";
                    step.SendEmailOnEnter = false;
                }
                // Recurses into each transition's branch steps; a null Transitions list is skipped
                // and a null BranchSteps is handled by the empty fallback above.
                foreach (var transition in step.Transitions ?? new List<FlowStepTransitionRequest>())
                    NormalizeExternalSigning(transition.BranchSteps);
            }
        }

        /// <summary>
        /// Trims email and phone in place, so the caller keeps the trimmed values. It throws unless
        /// at least one of them is given and each given value is valid.
        /// </summary>
        internal static void ValidateExternalSigningRecipient(ExternalSigningConfiguration config)
        {
            config.Email = (config.Email ?? "").Trim();
            config.Phone = (config.Phone ?? "").Trim();
            var email = config.Email;
            var emailValid = email.Length == 0 || (email.Length <= 254 && MailAddress.TryCreate(email, out var address) && address.Address == email);
            var phone = config.Phone;
            var digits = phone.Count(char.IsDigit);
            // Allows an optional leading plus followed by 7 to 32 digits, spaces, parentheses or
            // hyphens, with 7 to 15 digits in total; "+40 (721) 123-456" has 11 digits and passes,
            // while "(((((((" matches the pattern but has no digits.
            var phoneValid = phone.Length == 0 || (Regex.IsMatch(phone, @"^\+?[0-9 ()\-]{7,32}$") && digits >= 7 && digits <= 15);
            if (!emailValid || !phoneValid || (email.Length == 0 && phone.Length == 0))
                throw new ArgumentException("Completează cel puțin un email sau un telefon valid pentru semnarea externă.");
        }

        /// <summary>
        /// Returns the template steps that follow the completed step, as a list because several
        /// main-path steps can share an OrderIndex; an empty list means the flow has no next step.
        /// </summary>
        private async Task<List<DmsFlowTamplateStep>> ResolveNextCompletionStepsAsync(DmsFlowTamplateStep current, int newFolderId, int previousFolderId)
        {
            var templateId = current.FlowTamplateId;
            // An InitiatorFix step leads back to the first main-path order of its template. When
            // FlowTamplateId is null, the template Id is taken from SystemForTemplateId.
            if (current.StepType == InitiatorFixStepType)
            {
                templateId ??= current.SystemForTemplateId;
                if (templateId == null) return new List<DmsFlowTamplateStep>();
                // MinAsync over nullable values yields null when no step qualifies, and the next
                // query then matches no rows.
                var firstOrder = await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == templateId && s.IsMainPath && s.StepType != InitiatorFixStepType).MinAsync(s => (int?)s.OrderIndex);
                return await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == templateId && s.IsMainPath && s.OrderIndex == firstOrder).OrderBy(s => s.Id).ToListAsync();
            }
            if (templateId == null) return new List<DmsFlowTamplateStep>();

            // Conditional transitions come first; a resolved result with a null step ends the
            // flow.
            var conditional = await TryResolveNextStepAsync(current.Id, newFolderId, previousFolderId);
            if (conditional.resolved) return conditional.nextStep == null ? new List<DmsFlowTamplateStep>() : new List<DmsFlowTamplateStep> { conditional.nextStep };

            // A branch step that no transition resolved goes to its resume step, or ends the flow
            // if there is none.
            if (!current.IsMainPath)
            {
                if (current.ResumeFlowTemplateStepId == null) return new List<DmsFlowTamplateStep>();
                var resume = await _dmsDB.DmsFlowTamplateSteps.FirstOrDefaultAsync(s => s.Id == current.ResumeFlowTemplateStepId.Value);
                return resume == null ? new List<DmsFlowTamplateStep>() : new List<DmsFlowTamplateStep> { resume };
            }

            // Takes the next higher OrderIndex on the main path; with none, FirstOrDefaultAsync
            // gives 0. For example, from order 2 with orders 1, 2, 4, 4, order is 4 and both
            // order-4 steps are returned, sorted by Id.
            var order = await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == templateId && s.IsMainPath && s.OrderIndex > current.OrderIndex).Select(s => s.OrderIndex).OrderBy(s => s).FirstOrDefaultAsync();
            // An order of 0 or below, including the no-match default, ends the flow.
            if (order <= 0) return new List<DmsFlowTamplateStep>();
            return await _dmsDB.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == templateId && s.IsMainPath && s.OrderIndex == order).OrderBy(s => s.Id).ToListAsync();
        }


        private async Task QueueExternalSigningAsync(DmsFilesStep step, string clientPublicBaseUrl = null)
        {
            // Steps whose template step is not of the external-signing type queue nothing.
            if (!await _dmsDB.DmsFlowTamplateSteps.AnyAsync(x => x.Id == step.FlowTamplateStepId && x.StepType == ExternalSigningType)) return;
            var publicBase = clientPublicBaseUrl ?? ResolveClientPublicBaseUrl();
            // A null FlowTamplateStepId is looked up as key 0; a missing entry leaves recipient
            // null, and the job receives that null.
            _externalSigningRecipients.TryGetValue(step.FlowTamplateStepId ?? 0, out var recipient);
            // Hangfire stores the step Id, base URL and recipient as job arguments when the job is
            // enqueued, and a worker runs PrepareForRecipientAsync later.
            Hangfire.BackgroundJob.Enqueue<ExternalSigningService>(svc => svc.PrepareForRecipientAsync(step.Id, publicBase, recipient));
        }
    }
}
