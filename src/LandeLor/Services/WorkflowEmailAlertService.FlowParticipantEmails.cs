/*
 * Gathers the email addresses of everyone involved in a workflow. It starts from one file folder
 * and expands to its chain of folders. It then collects person ids from three sources: users
 * assigned directly to file steps, members of step groups on those steps, and assignees of every
 * step in the flow template behind the earliest step. Ids are merged into one set, and ids of zero
 * or below are dropped. The set is resolved to addresses through GetUserEmailsAsync.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        public async Task<List<string>> GetAllFlowParticipantEmailsAsync(int anyFileFolderIdInFlow)
        {
            var chainIds = await GetChainFolderIdsAsync(anyFileFolderIdInFlow);
            // If no chain is found, the given folder alone is used, so the queries below still
            // have a folder to match.
            if (chainIds.Count == 0) chainIds.Add(anyFileFolderIdInFlow);

            // A set, so a person reached through several sources or steps is counted once.
            var personIds = new HashSet<int>();

            var distinctUserIds = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId) && fs.UserId != null)
                .Select(fs => fs.UserId!.Value)
                .Distinct()
                .ToListAsync();
            foreach (var userId in distinctUserIds)
                if (userId > 0) personIds.Add(userId);

            var groupIds = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId) && fs.StepGroupId != null)
                .Select(fs => fs.StepGroupId!.Value)
                .Distinct()
                .ToListAsync();

            if (groupIds.Count > 0)
            {
                var groupUserIds = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => groupIds.Contains(a.StepGroupId))
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToListAsync();
                foreach (var userId in groupUserIds)
                    if (userId > 0) personIds.Add(userId);
            }

            // The earliest step by EntryDate identifies the template the flow came from. If there
            // are no steps, FirstOrDefaultAsync gives 0, which the next line handles.
            var firstTemplateStepId = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId))
                .OrderBy(fs => fs.EntryDate)
                .Select(fs => fs.FlowTamplateStepId)
                .FirstOrDefaultAsync();

            // Without a usable template id, the ids collected so far still yield addresses. An
            // empty set skips the lookup.
            if (firstTemplateStepId <= 0) return personIds.Count == 0 ? new List<string>() : await GetUserEmailsAsync(personIds);

            var templateId = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.Id == firstTemplateStepId)
                .Select(s => s.FlowTamplateId)
                .FirstOrDefaultAsync();

            if (templateId <= 0) return personIds.Count == 0 ? new List<string>() : await GetUserEmailsAsync(personIds);

            if (templateId > 0)
            {
                // All steps of the template are taken, so assignees of steps not yet reached are
                // included too.
                var plannedStepIds = await _dmsDB.DmsFlowTamplateSteps
                    .Where(s => s.FlowTamplateId == templateId)
                    .Select(s => s.Id)
                    .ToListAsync();

                if (plannedStepIds.Count > 0)
                {
                    var templateUserIds = await _dmsDB.DmsFlowTamplateStepAssignees
                        .Where(a => plannedStepIds.Contains(a.FlowTamplateStepId) && a.PersonId != null)
                        .Select(a => a.PersonId!.Value)
                        .Distinct()
                        .ToListAsync();
                    foreach (var userId in templateUserIds)
                        if (userId > 0) personIds.Add(userId);
                }
            }

            // Skips the email lookup when nobody was found.
            if (personIds.Count == 0) return new List<string>();

            return await GetUserEmailsAsync(personIds);
        }
    }
}
