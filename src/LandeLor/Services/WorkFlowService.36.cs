using DocumentFormat.OpenXml.Spreadsheet;
using SyviTecDB.Models.ContextGeneral;
using System.Linq;
using DocumentFormat.OpenXml.EMMA;
using LandeLor.Interfaces;
using LandeLor.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using DocumentFormat.OpenXml.Office2010.Excel;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

using IxroNex.Models.Plugin;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Reports the latest step type of an item, whether its last completed step was Individual,
        /// and the names of its PDF deliverables.
        /// </summary>
        public async Task<WorkflowContextMenuApiModel> WorkFlowToolTipAsync(int itemId)
        {
            // The newest step by EntryDate is taken as the current one.
            var step = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.FileFolderId == itemId)
                .OrderByDescending(fs => fs.EntryDate)
                .Select(fs => new { fs.FlowTamplateStep.StepType, fs.FlowTamplateStep.FlowTamplateId })
                .FirstOrDefaultAsync();

            // An item with no steps reports no type and no deliverables list.
            if (step == null)
                return new WorkflowContextMenuApiModel
                {
                    StepType = null,
                    IsIndividual = false
                };

            bool isIndividual = false;

            // Only a step of the initiator fix type looks back at the most recent completed step;
            // for every other type IsIndividual stays false.
            if (string.Equals(step.StepType, InitiatorFixStepType, StringComparison.OrdinalIgnoreCase))
            {
                var currentStepType = await _dmsDB.DmsFilesSteps
                    .Where(fs => fs.FileFolderId == itemId && fs.CompletionDate != null)
                    .OrderByDescending(fs => fs.EntryDate)
                    .Select(fs => fs.FlowTamplateStep.StepType)
                    .FirstOrDefaultAsync();

                // If no step is completed yet, currentStepType is null and this yields false.
                isIndividual = string.Equals(currentStepType, "Individual", StringComparison.OrdinalIgnoreCase);
            }

            var hasDeliverables = await _dmsDB.DmsFlowDeliverables
                .FirstOrDefaultAsync(d => d.FileFolderId == (int?)itemId);

            var deliverables = new List<string>();
            if (hasDeliverables != null)
            {
                // Deliverables are the PDF children of the item that share the category of its
                // first deliverable record.
                deliverables = await _dmsDB.DmsFilesFolders
                    .Include(ff => ff.File)
                    .Where(f => f.ParentId == hasDeliverables.FileFolderId &&
                                f.CategoryId == hasDeliverables.CategoryId && 
                                f.File.Type == "application/pdf")
                    .Select(fs => fs.Name)
                    .ToListAsync();
            }
           
            return new WorkflowContextMenuApiModel
            {
                StepType = step.StepType,
                IsIndividual = isIndividual,
                Deliverables = deliverables
            };
        }


        /// <summary>
        /// Lists the metadata field permissions of one workflow step, each with its field, metadata
        /// template and linked e-mail template. Rows whose field or metadata template is not found
        /// are dropped by the inner joins.
        /// </summary>
        public async Task<List<MetadataPermissionDTO>> GetMetadataPermissionsAsync(int stepId)
        {
            var metadataPermissions = await (from f in _dmsDB.DmsFlowTemplateMetadataFieldPermissions
                                             join spt in _dmsDB.SmtpTemplates on f.SmtpTemplateId equals spt.Id into sptGroup
                                             from spt in sptGroup.DefaultIfEmpty()
                                             join mf in _dmsDB.DmsMetadataFilds on f.MetadataFieldId equals mf.Id
                                             join mt in _dmsDB.DmsMetadataTamplates on mf.MetadataTemplateId equals mt.Id
                                             where f.FlowTamplateStepId == stepId
                                             select new MetadataPermissionDTO
                                             {
                                                 MetadataFieldId = mf.Id,
                                                 MetadataFieldName = mf.Name,
                                                 MetadataTemplateId = mt.Id,
                                                 MetadataTemplateName = mt.Name,
                                                 MetadataType = mf.MetadataType,
                                                 IsMandatory = f.DmsPersmission == 1 ? true : false,
                                                 IsSelectable = f.DmsPersmission == 2 ? true : false,
                                                 IsHidden = f.DmsPersmission == 3 ? true : false,
                                                 SmtpTemplateName = spt != null ? spt.TemplateName : null,
                                                 Email = spt != null ? spt.EmailAddress : null,
                                                 Type = spt != null ? spt.Type : null,
                                                 Content = spt != null ? spt.Content : null,
                                                 ShowAtLoad = f.ShowAtLoad,
                                             }).ToListAsync();

            return metadataPermissions;
        }
    }
}
