/*
 * Replaces the per-step configuration of a flow template step: metadata and document category
 * permissions, email alerts, tasks and API triggers. AddStepMetadataAsync first checks that every
 * referenced extra field and category belongs to the given unit and parses the JSON alert, task
 * and trigger elements, throwing ArgumentException before anything is changed. It then, for each
 * list present in the request, deletes the step's existing rows of that kind and queues new
 * entities on the shared _dmsDB context. A null list leaves that kind untouched, while an empty
 * list clears it.
 */
using Org.BouncyCastle.Asn1.Ocsp;
using LandeLor.Configurations;
using LandeLor.Controllers;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOKronosys.Authenticator.Client;
using Microsoft.EntityFrameworkCore;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        // ===================== ADD STEP METADATA =====================
        public async Task AddStepMetadataAsync(int unitId, int stepId, FlowTemplateStepRequest request)
        {
            // Metadata Permissions
            if (request.DraftMetadataPermissions != null)
            {
                // Distinct lets the count comparison tolerate repeated ids: for [3, 3, 5] the
                // query must find 2 fields of this unit, and an unknown id or one from another
                // unit lowers the count and fails the check. An empty list gives 0 == 0 and
                // passes.
                var ids = request.DraftMetadataPermissions.Select(p => p.ExtraFieldId).Distinct().ToList();
                var validCount = await _dmsDB.DmsExtraFields.CountAsync(f => ids.Contains(f.Id) && f.UnitId == unitId);
                if (validCount != ids.Count)
                    throw new ArgumentException("Permisiunile conțin metadate care nu aparțin unității curente.");
            }

            // Document Permissions
            if (request.DraftDocumentPermissions != null)
            {
                var ids = request.DraftDocumentPermissions.Select(p => p.CategoryId).Distinct().ToList();
                // Same check for categories: each distinct category id must match a DmsCategories
                // row whose UnitId equals unitId.
                var validCount = await _dmsDB.DmsCategories.CountAsync(c => ids.Contains(c.Id) && c.UnitId == unitId);
                if (validCount != ids.Count)
                    throw new ArgumentException("Permisiunile conțin categorii care nu aparțin unității curente.");
            }

            // Alert, task and API trigger elements are parsed here, before any delete, so a
            // malformed or null element leaves every stored row of the step untouched.
            var draftAlerts = request.DraftAlerts?.Select(a =>
                System.Text.Json.JsonSerializer.Deserialize<DmsFlowStepEmailAlert>(a.GetRawText(), _dmsJsonOptions)
                ?? throw new ArgumentException("Lista de alerte conține un element null.")).ToList();
            // ToList runs each Select at once. Left lazy, parsing would happen only when
            // AddRangeAsync enumerates the list, after the matching rows were already deleted.
            var draftTasks = request.DraftTasks?.Select(t =>
                System.Text.Json.JsonSerializer.Deserialize<DmsFlowStepTask>(t.GetRawText(), _dmsJsonOptions)
                ?? throw new ArgumentException("Lista de task-uri conține un element null.")).ToList();
            // GetRawText turns each JsonElement back into text so it can be read with the shared
            // _dmsJsonOptions. A JSON null element deserializes to null and hits the throw.
            var draftApiTriggers = request.DraftApiTriggers?.Select(t =>
                System.Text.Json.JsonSerializer.Deserialize<DmsFlowStepApiTrigger>(t.GetRawText(), _dmsJsonOptions)
                ?? throw new ArgumentException("Lista de API triggers conține un element null.")).ToList();

            if (request.DraftMetadataPermissions != null)
            {
                // ExecuteDeleteAsync sends the delete to the database immediately, outside the
                // change tracker, while AddRangeAsync only starts tracking the new rows. Nothing
                // in this method calls SaveChanges, so the inserts take effect only when the same
                // context is saved later.
                await _dmsDB.DmsMetadataPermissionsOnFlowSteps.Where(x => x.FlowTemplateStepId == stepId)
                    .ExecuteDeleteAsync();
                // The inserted rows come from the request list as given, after the unit check
                // above has passed.
                await _dmsDB.DmsMetadataPermissionsOnFlowSteps.AddRangeAsync(
                    request.DraftMetadataPermissions.Select(p => new DmsMetadataPermissionsOnFlowStep
                    {
                        FlowTemplateStepId = stepId,
                        ExtraFieldId = p.ExtraFieldId,
                        AccessLevel = p.AccessLevel,
                    }));
            }

            // Null and empty differ here and in every block below: null skips the block and keeps
            // the stored rows, while an empty list deletes them and adds none.
            if (request.DraftDocumentPermissions != null)
            {
                await _dmsDB.DmsDocumentsPermissionsOnFlowSteps.Where(x => x.FlowTemplateStepId == stepId)
                    .ExecuteDeleteAsync();
                await _dmsDB.DmsDocumentsPermissionsOnFlowSteps.AddRangeAsync(
                    request.DraftDocumentPermissions.Select(p => new DmsDocumentsPermissionsOnFlowStep
                    {
                        FlowTemplateStepId = stepId,
                        CategoryId = p.CategoryId,
                        AccessLevel = p.AccessLevel,
                    }));
            }

            // 3. Alert
            if (request.DraftAlerts != null)
            {
                await _dmsDB.DmsFlowStepEmailAlerts.Where(x => x.FlowTemplateStepId == stepId)
                    .ExecuteDeleteAsync();
                // draftAlerts is non-null here because it was built from the same DraftAlerts that
                // this block has just tested.
                await _dmsDB.DmsFlowStepEmailAlerts.AddRangeAsync(
                    draftAlerts!.Select(el =>
                    {
                        // Each element is parsed as the entity type, but only the listed
                        // properties are copied, so an id or step id inside the JSON is never
                        // used. A JSON null element is rejected before any delete.
                        return new DmsFlowStepEmailAlert
                        {
                            FlowTemplateStepId = stepId,
                            RecipientType = el.RecipientType,
                            RecipientValue = el.RecipientValue,
                            Status = el.Status,
                        };
                    }));
            }

            // 4. Task-uri
            if (request.DraftTasks != null)
            {
                await _dmsDB.DmsFlowStepTasks.Where(x => x.FlowTemplateStepId == stepId)
                    .ExecuteDeleteAsync();
                await _dmsDB.DmsFlowStepTasks.AddRangeAsync(
                    draftTasks!.Select(el =>
                    {
                        // Only the name, type and required flag are kept; any other property
                        // parsed from the element is discarded.
                        return new DmsFlowStepTask
                        {
                            FlowTemplateStepId = stepId,
                            Name = el.Name,
                            TaskType = el.TaskType,
                            IsRequired = el.IsRequired,
                        };
                    }));
            }

            // 5. API triggers
            if (request.DraftApiTriggers != null)
            {
                await _dmsDB.DmsFlowStepApiTriggers.Where(x => x.FlowTemplateStepId == stepId)
                    .ExecuteDeleteAsync();
                await _dmsDB.DmsFlowStepApiTriggers.AddRangeAsync(
                    draftApiTriggers!.Select(el =>
                    {


                        // Copies both the HTTP call settings and the schedule and recurrence
                        // settings. FlowTemplateStepId is set to stepId rather than read from the
                        // JSON.
                        return new DmsFlowStepApiTrigger
                        {
                            FlowTemplateStepId = stepId,
                            TriggerCategory = el.TriggerCategory,
                            TriggerEvent = el.TriggerEvent,
                            RequestMethod = el.RequestMethod,
                            Url = el.Url,
                            HeadersJson = el.HeadersJson,
                            BodyTemplateType = el.BodyTemplateType,
                            RawBodyData = el.RawBodyData,
                            StructuredVariables = el.StructuredVariables,
                            IgnoreErrors = el.IgnoreErrors,
                            TimeoutSeconds = el.TimeoutSeconds,

                            ScheduleJobType = el.ScheduleJobType,
                            ScheduleInitialDate = el.ScheduleInitialDate,
                            ScheduleTime = el.ScheduleTime,
                            ScheduleMinutes = el.ScheduleMinutes,
                            Recurrence = el.Recurrence,
                            RecurrenceValue = el.RecurrenceValue,
                            RecurrenceUnit = el.RecurrenceUnit,
                            IsInfinite = el.IsInfinite,

                        };
                    }));
            }
        }
    }
}
