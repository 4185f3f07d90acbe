/*
 * Loads the metadata field permissions of one flow template step as DTOs in a single Entity
 * Framework Core query. Each permission row is joined to its metadata field and to that field's
 * metadata template. It is optionally joined to an SMTP template, whose name, address, type and
 * content are copied onto the DTO, and the stored permission number becomes three flags.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using SyviTecDB.Models.ContextGeneral;
using System.Linq;
using DocumentFormat.OpenXml.EMMA;
using TNTDMS_EsignService.Models;
using LandeLor.Interfaces;
using LandeLor.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using PELVAVIOKronosys.Authenticator.TokenValidation.ModelsMainUI;
using PELVAVIOKronosys.Authenticator.TokenValidation;
using LandeLor.Config;
using Microsoft.Extensions.Options;
using DocumentFormat.OpenXml.Office2010.Excel;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using SyviTecDB.Models.DTO.OnlyOffice;
using static LandeLor.Services.DocumentService;

using LandeLor_Service.Models.Plugin;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns an empty list when no permission row has this step; the rows come back as
        /// projected DTOs, not as entities.
        /// </summary>
        public async Task<List<MetadataPermissionDTO>> GetMetadataPermissionsAsync(int stepId)
        {
            // The join into sptGroup with DefaultIfEmpty is a left join, so a permission without
            // an SMTP template still appears; the two plain joins are inner, so a permission whose
            // field or metadata template row is missing is dropped.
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
