/*
 * Loads one workflow template with its steps, assignees, transitions and document and metadata
 * permissions, and flattens them into a single DTO tree. Each table is read with its own query up
 * front, mostly filtered by template id, and the rows are then matched to steps in memory by step
 * id. Lookup dictionaries map permission rows to their step and ids to display titles, so they
 * must be filled before the step loop and the grouping that follows. The steps are built first,
 * and the permissions are attached to them afterwards in a second pass.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.ComponentModel.Design;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns null both for a non-positive id and for an id with no template row, so callers
        /// can't tell the two cases apart. Otherwise every step appears in the result, even one
        /// with no assignees or transitions.
        /// </summary>
        public async Task<WorkflowTemplateWithStepsDTO?> GetWorkflowTemplateWithStepsAsync(int templateId)
        {
            // Rejects zero and negative ids before any database round trip.
            if (templateId <= 0)
                return null;

            // Get the workflow template
            var template = await context.DmsFlowTamplates
                .FirstOrDefaultAsync(t => t.Id == templateId);

            if (template == null)
                return null;

            // Fetch all related data in bulk queries
            var stepsData = await context.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == templateId)
                .OrderBy(s => s.Level)
                .ToListAsync();

            // Loads transitions for the whole template in one query, and they are split per step
            // inside the loop.
            var transitionsData = await context.DmsFlowStepTransitions
                .Where(t => t.FlowTamplateId == templateId)
                .ToListAsync();

            // Collapses all permission rows that share a step-permission id into one DTO with a
            // comma-joined id list. For example, rows holding permission ids 3 and 5 become "3,5".
            // The join order follows whatever order the query returns.
            var documentPermissionsData = await context.DmsFlowStepDocumentPermissions
                .Where(p => p.FlowTamplatesStepDocumentPermission.FlowTamplateId == templateId)
                .GroupBy(p => p.FlowTamplatesStepDocumentPermissionId)
                .Select(g => new DocumentPermissionsDTO
                {
                    FlowTamplatesStepDocumentPermissionId = g.Key!.Value,
                    DocumentPermissionTypeIds = string.Join(",", g.Select(p => p.DocumentPermissionId.ToString()))
                })
                .ToListAsync();

            // Keeps one DTO per metadata permission row without grouping. The metadata-permission
            // link id is stored in the DTO field named FlowTamplatesStepDocumentPermissionId.
            var metadataPermissionsData = await context.DmsFlowStepMetadataPermissions
                .Where(p => p.FlowTamplatesStepMetadataPermission.FlowTamplateId == templateId)
                .Select(p => new MetadataPermissionDTO
                {
                    FlowTamplatesStepDocumentPermissionId = p.FlowTamplatesStepMetadataPermissionId,
                    DocumentMetadataId = p.DocumentMetadataId,
                    PermissionTypeId = p.DocumentMetadataPermissionId
                })
                .ToListAsync();

            // Filters assignees by template id, not by step. They are matched to steps later
            // through FlowTamplateStepId.
            var assigneesData = await context.DmsFlowTamplateStepAssignees
                .Where(a => a.FlowTamplateId == templateId)
                .ToListAsync();

            // Reads the entire link table, not just this template, as a map from link id to step
            // id. It is used below to find which step owns each grouped document permission.
            var docPermissionMappings = await context.DmsFlowTamplateStepDocumentPermissions
                .ToDictionaryAsync(p => p.Id, p => p.FlowTamplateStepId);

            // Does the same for metadata permission links, giving a map from link id to step id.
            var metadataPermissionsMap = await context.DmsFlowTamplateStepMetadataPermissions
                .ToDictionaryAsync(p => p.Id, p => p.FlowTamplateStepId);

            // Get metadata and permission names for display
            var metadataIds = metadataPermissionsData.Select(p => p.FlowTamplatesStepDocumentPermissionId).Distinct().ToList();
            var permissionTypeIds = metadataPermissionsData.Select(p => p.PermissionTypeId).Distinct().ToList();

            // Builds an id-to-title map from the collected ids. An id with no matching row has no
            // entry, so its lookup returns null.
            var metadataNames = await context.DmsDocumentMetadata
                .Where(m => metadataIds.Contains(m.Id))
                .ToDictionaryAsync(m => m.Id, m => m.Title);

            // Maps each referenced permission type id to its title.
            var permissionNames = await context.DmsDocumentMetadataPermissions
                .Where(p => permissionTypeIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Title);

            // Get category and subcategory names for assignees
            var userIds = assigneesData.Select(a => a.UserId ?? 0).Where(id => id > 0).Distinct().ToList();
            var userNames = userIds.Any()
                ? new Dictionary<int, string>()
                : new Dictionary<int, string>();

            var roleIds = assigneesData.Select(a => a.RoleId ?? 0).Where(id => id > 0).Distinct().ToList();
            var roleNames = roleIds.Any()
                ? new Dictionary<int, string>()
                : new Dictionary<int, string>();

            // Nulls are mapped to 0 and then dropped, so only positive category ids reach the
            // query below.
            var categoryIds = assigneesData.Select(a => a.CategoryId ?? 0).Where(id => id > 0).Distinct().ToList();
            var categoryNames = await context.DmsDocumentTypes
                .Where(c => categoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.NameEn);

            var subCategoryIds = assigneesData.Select(a => a.SubCategoryId ?? 0).Where(id => id > 0).Distinct().ToList();
            var subCategoryNames = await context.DmsDocumentSubTypes
                .Where(s => subCategoryIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Title);

            // Loads every document type as a list of id and title, regardless of template. It
            // fills the Categories list on the result.
            var categories = await context.DmsDocumentTypes
                .Select(c => new SimpleCategoryDTO { Id = c.Id, Title = c.NameEn })
                .ToListAsync();

            // Build the WorkflowTemplateStepDTO list
            var steps = new List<WorkflowTemplateStepDTO>();
            // stepsData is already sorted by Level, so the step list keeps ascending level order.
            foreach (var step in stepsData)
            {
                // The assignees and transitions are filtered per step in memory. This is a linear
                // scan for each step over the template's rows.
                var stepDTO = new WorkflowTemplateStepDTO
                {
                    Id = step.Id,
                    Title = step.Title,
                    Level = step.Level,
                    IsVisibleOnHistory = step.IsVisibleOnHistory,
                    AssignType = step.AssignType,
                    IsFinancial = step.IsFinancial,
                    WorkFlowTemplateStepTypeId = step.WorkFlowTemplateStepTypeId,
                    Assignees = assigneesData
                        .Where(a => a.FlowTamplateStepId == step.Id)
                        .Select(a => new WorkflowTemplateStepAssigneeDTO
                        {
                            Id = a.Id,
                            UserId = a.UserId ?? 0,
                            UserName = userNames.GetValueOrDefault(a.UserId ?? 0) ?? null,
                            RoleId = a.RoleId ?? 0,
                            RoleName = roleNames.GetValueOrDefault(a.RoleId ?? 0) ?? null,
                            CategoryId = a.CategoryId ?? 0,
                            CategoryName = a.CategoryId.HasValue ? categoryNames.GetValueOrDefault(a.CategoryId.Value) : null,
                            SubCategoryId = a.SubCategoryId ?? 0,
                            SubCategoryName = a.SubCategoryId.HasValue ? subCategoryNames.GetValueOrDefault(a.SubCategoryId.Value) : null,
                        })
                        .ToList(),
                    Transitions = transitionsData
                        .Where(t => t.FlowTamplateStepId == step.Id)
                        .Select(t => new WorkflowTemplateTransitionDTO
                        {
                            Id = t.Id,
                            StepId = t.FlowTamplateStepId,
                            ResponseType = t.RespnoseType,
                            NextTemplateStepId = t.NextFlowTamplateStepId,
                            NotifyInitiator = t.NotifyInitiator,
                            WorkFlowTemplateStepActionTypeId = t.WorkFlowTemplateStepActionTypeId
                        })
                        .ToList()
                };
                // Steps are added to the list before any permissions exist on them. The second
                // loop below fills in the permissions by step id.
                steps.Add(stepDTO);
            }

            // Group document permissions by step
            var docPermissionsGrouped = documentPermissionsData
                .GroupBy(p => docPermissionMappings.GetValueOrDefault(p.FlowTamplatesStepDocumentPermissionId))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Group metadata permissions by step
            var metadataPermissionsGrouped = metadataPermissionsData
                .GroupBy(p => metadataPermissionsMap.GetValueOrDefault(p.FlowTamplatesStepDocumentPermissionId))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Attach permissions to steps
            foreach (var step in steps)
            {
                // A permission whose link id is missing from the map falls under key 0 through
                // GetValueOrDefault. A step with no entry keeps whatever DocumentPermissions value
                // the DTO starts with.
                if (docPermissionsGrouped.ContainsKey(step.Id))
                {
                    // Each grouped entry becomes one DTO that carries the link id and its
                    // comma-separated permission type ids.
                    step.DocumentPermissions = docPermissionsGrouped[step.Id]
                        .Select(p => new WorkflowStepDocumentPermissionDTO
                        {
                            FlowTamplatesStepDocumentPermissionIds = p.FlowTamplatesStepDocumentPermissionId,
                            DocumentPermissionTypeIds = p.DocumentPermissionTypeIds
                        })
                        .ToList();
                }

                // Works the same way as the document case: a missing mapping goes to key 0, and a
                // step without entries keeps its default MetadataPermissions.
                if (metadataPermissionsGrouped.ContainsKey(step.Id))
                {
                    // The metadata link id, stored under the document-named DTO field, is copied
                    // into FlowTamplatesStepMetadataPermissionId.
                    step.MetadataPermissions = metadataPermissionsGrouped[step.Id]
                        .Select(p => new WorkflowStepMetadataPermissionDTO
                        {
                            FlowTamplatesStepMetadataPermissionId = p.FlowTamplatesStepDocumentPermissionId,
                            DocumentMetadataId = p.DocumentMetadataId,
                            PermissionTypeId = p.PermissionTypeId
                        })
                        .ToList();
                }
            }

            // CategoryName takes one more query while the result is built. It is null when no
            // document type matches template.CategoryId.
            return new WorkflowTemplateWithStepsDTO
            {
                Id = template.Id,
                Title = template.Title,
                StartDate = template.StartDate,
                EndDate = template.EndDate,
                CategoryId = template.CategoryId,
                CategoryName = await context.DmsDocumentTypes
                    .Where(c => c.Id == template.CategoryId)
                    .Select(c => c.NameEn)
                    .FirstOrDefaultAsync(),
                MainScreenId = template.MainScreenId,
                MainGroupId = template.MainGroupId,
                Categories = categories,
                Steps = steps
            };
        }
    }
}
