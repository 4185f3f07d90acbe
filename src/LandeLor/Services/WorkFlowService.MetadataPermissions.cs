/*
 * Reads workflow configuration for callers of this part of WorkFlowService. Both methods query the
 * shared _dmsDB context: one lists a flow step's field permissions with each field's name, and the
 * other builds a graph of which flow templates can lead to which.
 */
using DevExtreme.AspNet.Data;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;
using System.Reflection.Metadata.Ecma335;
using System.Security.Claims;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.VariantTypes;
using Microsoft.AspNetCore.Razor.TagHelpers;
using DocumentFormat.OpenXml.InkML;
using DocumentFormat.OpenXml.Validation;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// The inner join drops any permission whose ExtraFieldId has no matching extra field; a
        /// step with no rows yields an empty list.
        /// </summary>
        public async Task<List<MetadataPermissionDTO>> GetMetadataPermissionsByStepIdAsync(int stepId)
        {
            var result = await _dmsDB.DmsMetadataPermissionsOnFlowSteps
                .Join(_dmsDB.DmsExtraFields,
                    p => p.ExtraFieldId,
                    ef => ef.Id,
                    (p, ef) => new { p, ef })
                .Where(x => x.p.FlowTemplateStepId == stepId)
                .Select(x => new MetadataPermissionDTO
                {
                    Id = x.p.Id,
                    FlowTemplateStepId = x.p.FlowTemplateStepId,
                    ExtraFieldId = x.p.ExtraFieldId,
                    ExtraFieldName = x.ef.Name,
                    CanView = x.p.CanView,
                    CanAdd = x.p.CanAdd
                })
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// The key is a template id; the value lists the template ids reachable next from it,
        /// either from the template itself or from any of its steps.
        /// </summary>
        public async Task<Dictionary<int, List<int>>> GetWorkFlowMapping()
        {

            var flows = await _dmsDB.DmsFlowTamplates
                .Where(t => t.IsDeleted != true && t.IsArchived == false)
                .Select(t => new { t.Id, t.NextFlowTemplateId })
                .ToListAsync();

            // ToDictionary throws if two templates share an Id.
            var map = flows.ToDictionary(
                t => t.Id,
                t => t.NextFlowTemplateId != null
                        ? new List<int> { t.NextFlowTemplateId.Value }
                        : new List<int>()
            );

            // also look at flowsteps that define their own next flow id
            var steps = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId != null && s.NextFlowTemplateId != null)
                .Select(s => new { s.FlowTamplateId, s.NextFlowTemplateId })
                .ToListAsync();

            // A template with next 5 and a step pointing to 7 gets [5, 7]. The same id can be
            // listed twice.
            foreach (var s in steps)
            {
                // Steps belonging to templates filtered out above (deleted or archived) are
                // ignored.
                if (map.TryGetValue(s.FlowTamplateId.Value, out var children))
                    children.Add(s.NextFlowTemplateId.Value);
            }

            return map;
        }
    }
}
