/*
 * Reads the document-category permissions set on one workflow template step, pairing each
 * permission row with its category name and returning the rows as transfer objects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Xml.XPath;
using System.Collections.Concurrent;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Authenticator;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Filters permission rows by template step id; CanAdd is copied from CanAddEdit and
        /// IsRequired from IsAddMandatory.
        /// </summary>
        public async Task<List<DocumentPermissionsDTO>> GetDocumentPermissionsByStepIdAsync(int stepId)
        {
            // The join is an inner join, so a permission whose CategoryId matches no category row
            // is left out of the result.
            var result = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps
                .Join(_dmsDB.DmsCategories,
                    p => p.CategoryId,
                    c => c.Id,
                    (p, c) => new { p, c })
                .Where(x => x.p.FlowTemplateStepId == stepId)
                .Select(x => new DocumentPermissionsDTO
                {
                    Id = x.p.Id,
                    FlowTemplateStepId = x.p.FlowTemplateStepId,
                    CategoryId = x.p.CategoryId,
                    CategoryName = x.c.Name,
                    CanView = x.p.CanView,
                    CanAdd = x.p.CanAddEdit,
                    CanSign = x.p.CanSign,
                    IsRequired = x.p.IsAddMandatory
                })
                .ToListAsync();

            // An unknown or unused step id gives an empty list, not null.
            return result;
        }
    }
}
