/*
 * Loads a unit's workflow templates that are not deleted or archived, together with their steps
 * and nested step actions, optionally narrowed to one category, and maps them to DTOs. Templates
 * sent to departments or groups have those target ids expanded into user ids through the auth
 * directory. All user ids are then turned into user names with a single query on the users view.
 * Category names are filled into the finished DTO list afterwards by
 * PopulateTemplateCategoryNamesAsync.
 */
using Azure.Core;
using DevExtreme.AspNet.Mvc;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SendGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {


        /// <summary>
        /// Builds the whole result in memory after one template query, at most two directory calls
        /// and at most one user-name query.
        /// </summary>
        public async Task<IEnumerable<FlowTemplateDTO>> GetAllWorkFlowTemplates(int unitId, int? categoryId)
        {
            // 1) Pull raw templates
            var query = _dmsDB.DmsFlowTamplates
                .Where(t => t.IsDeleted != true
                         && !t.IsArchived
                         && t.Category.UnitId == unitId)
                .Include(t => t.DmsFlowTamplateSteps)
                    .ThenInclude(s => s.DmsStepAction)
                        .ThenInclude(a => a.DmsStepAction)
                .Include(t => t.Category)
                .AsQueryable();

            // A template matches when the category is either its primary CategoryId or one of its
            // CategoryIds. For example, categoryId 5 matches a template with CategoryId 3 whose
            // CategoryIds contain 5.
            if (categoryId.HasValue)
            {
                query = query.Where(t => t.CategoryId == categoryId.Value
                                      || t.CategoryIds.Contains(categoryId.Value));
            }

            // The query runs here, so the filters and Includes above must be in place before this
            // line, and everything after it works on the loaded list.
            var raw = await query.ToListAsync();

            // 2) Gather the department and group ids the templates are sent to
            var deptIds = raw.Where(t => t.SendWorkflowTargetType == "department")
                             .SelectMany(t => ExtractIds(t.SendWorkflowTargeIds))
                             .Distinct()
                             .ToList();
            // The target type is compared as an exact string, so only "department" and "group"
            // templates add ids. Distinct means each id is looked up only once.
            var groupIds = raw.Where(t => t.SendWorkflowTargetType == "group")
                             .SelectMany(t => ExtractIds(t.SendWorkflowTargeIds))
                             .Distinct()
                             .ToList();

            // for departments
            var deptToUsers = new Dictionary<int, List<int>>();
            // The directory call is skipped when no template targets a department, and deptToUsers
            // stays empty.
            if (deptIds.Any())
            {
                // All department memberships for the unit are fetched and then filtered in memory
                // to the targeted department ids.
                var allDeptUsers = await _authDirectory.GetUserDepartmentsAsync(unitId);
                var flat = allDeptUsers
                    .Where(x => deptIds.Contains(x.DepartmentId.Value))
                    .Select(x => new { DepartmentId = x.DepartmentId.Value, UserId = x.UserId.Value })
                    .ToList();
                // Groups memberships into department id → distinct user ids. For example, rows
                // (7,1), (7,1) and (7,2) become {7: [1, 2]}. Departments with no members get no
                // key.
                deptToUsers = flat
                    .GroupBy(x => x.DepartmentId)
                    .ToDictionary(g => g.Key,
                                  g => g.Select(x => x.UserId).Distinct().ToList());
            }

            // for groups
            var groupToUsers = new Dictionary<int, List<int>>();
            if (groupIds.Any())
            {
                // Works the same way as the department branch, but uses group memberships from the
                // directory.
                var allGrpUsers = await _authDirectory.GetUserGroupsAsync(unitId);
                var flat = allGrpUsers
                    .Where(x => groupIds.Contains(x.GroupId.Value))
                    .Select(x => new { GroupId = x.GroupId.Value, UserId = x.UserId.Value })
                    .ToList();
                groupToUsers = flat
                    .GroupBy(x => x.GroupId)
                    .ToDictionary(g => g.Key,
                                  g => g.Select(x => x.UserId).Distinct().ToList());
            }

            // resolve every ID you will ever need in ONE roundtrip
            var allUserIds = raw.SelectMany(t => ExtractUserIds(t, deptToUsers, groupToUsers)).Distinct().ToList();

            // No query is sent when there are no user ids. Rows with a null Id are left out, and
            // ToDictionaryAsync throws if two rows share the same Id.
            var users = allUserIds.Count == 0
                ? new Dictionary<int, string>()
                : await _dmsDB.UsersViews
                              .Where(x => x.Id.HasValue && allUserIds.Contains(x.Id.Value))
                              .ToDictionaryAsync(x => x.Id.Value, x => x.UserName);

            // StepAction and StepActionName both come from the name of the nested step action.
            // GroupId, DepartmentId and CanAdd are always null on step DTOs. Trailing whitespace
            // is removed from template names.
            var result = raw.Select(t => new FlowTemplateDTO
            {
                Id = t.Id,
                CategoryId = t.CategoryId,
                IsArchived = t.IsArchived,
                Description = t.Description,
                IsActive = t.IsActive,
                IsDeleted = t.IsDeleted,
                MaxDuration = t.MaxDuration,
                Name = t.Name?.TrimEnd() ?? null,
                SendAlerts = t.SendAlerts,
                IsForkTemplate = t.IsForkTemplate,
                SendGridTemplateId = t.SendGridTemplateId,
                SendStepByStep = t.SendStepByStep,
                WorkFlowTemplateId = t.WorkFlowTemplateId,
                WorkFlowTemplateUnitId = t.WorkFlowTemplateUnitId,
                SendWorkflowTargetType = t.SendWorkflowTargetType,
                SendWorkflowTargeIds = t.SendWorkflowTargeIds,

                // Resolve names across types
                ReceivedUsersNames = ResolveRecipientNames(t, users, deptToUsers, groupToUsers),

                CategoryIds = t.CategoryIds,
                Steps = t.DmsFlowTamplateSteps.Select(s => new FlowTemplateStepDTO
                {
                    Id = s.Id,
                    Duration = s.Duration,
                    DurationType = s.DurationType,
                    Description = s.Description,
                    FlowTemplateId = s.FlowTemplateId,
                    StepOrder = s.StepOrder,
                    StepAction = s.DmsStepAction.DmsStepAction.Name,
                    UserId = s.UserId,
                    GroupId = null,
                    DepartmentId = null,
                    CanEdit = s.CanEdit,
                    CanAdd = null,
                    CanDelete = s.CanDelete,
                    CanUploadAttachment = s.CanUploadAttachment,
                    IsApproverStep = s.IsApproverStep,
                    CanDownload = s.CanDownload,
                    IsReviewerStep = s.IsReviewerStep,
                    UserSignature= s.UserSignature,
                    IsSignatureDisabled = s.IsSignatureDisabled,
                    IsFinalStep = s.IsFinalStep,
                    ApproveSignatureId = s.ApproveSignatureId,
                    StepActionName = s.DmsStepAction.DmsStepAction.Name,
                    StepActionCode = s.DmsStepAction?.DmsStepAction.Code,
                    UserSignatureFileName= s.UserSignatureFileName
                }).ToList()
            })
             .ToList();

            // Runs after the list is materialised, because it changes the DTOs already in result.
            await PopulateTemplateCategoryNamesAsync(result);

            return result;
        }



    }
}
