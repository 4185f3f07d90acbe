/*
 * Builds tooltip data for an item from its workflow history and deliverables in the DMS database.
 * The newest step by entry date gives the step type. When that type matches InitiatorFixStepType,
 * it checks whether the newest completed step is "Individual". A deliverable record for the item,
 * if found, supplies a category used to list the names of PDF children.
 */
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
        public async Task<WorkflowContextMenuApiModel> WorkFlowToolTipAsync(int itemId)
        {
            var step = await _dmsDB.DmsFilesSteps
                .Where(fs => fs.FileFolderId == itemId)
                .OrderByDescending(fs => fs.EntryDate)
                .Select(fs => new { fs.FlowTamplateStep.StepType, fs.FlowTamplateStep.FlowTamplateId })
                .FirstOrDefaultAsync();

            // An item with no step history gets a null step type and IsIndividual false, while
            // Deliverables keeps the model's default.
            if (step == null)
                return new WorkflowContextMenuApiModel
                {
                    StepType = null,
                    IsIndividual = false
                };

            bool isIndividual = false;

            if (string.Equals(step.StepType, InitiatorFixStepType, StringComparison.OrdinalIgnoreCase))
            {
                // Only steps with a CompletionDate count, so a pending step is skipped. If none
                // are completed, the result is null and isIndividual stays false.
                var currentStepType = await _dmsDB.DmsFilesSteps
                    .Where(fs => fs.FileFolderId == itemId && fs.CompletionDate != null)
                    .OrderByDescending(fs => fs.EntryDate)
                    .Select(fs => fs.FlowTamplateStep.StepType)
                    .FirstOrDefaultAsync();

                isIndividual = string.Equals(currentStepType, "Individual", StringComparison.OrdinalIgnoreCase);
            }

            var hasDeliverables = await _dmsDB.DmsFlowDeliverables
                .FirstOrDefaultAsync(d => d.FileFolderId == (int?)itemId);

            // Stays empty, not null, when the item has no deliverable record.
            var deliverables = new List<string>();
            if (hasDeliverables != null)
            {
                // Children must have this item as parent, share the deliverable's category and
                // have the file type application/pdf.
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
    }
}
