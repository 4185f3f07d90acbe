using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    // Helpers of running flows that the pieces call and none of them writes.
    public partial class WorkFlowService : IWorkFlowService
    {
        private const string InitiatorFixStepName = "Corectare inițiator";
        private const string RestartCorrectionStepName = "Corectare după repornire";

        // The user of the first step of the folder's chain.
        private async Task<int?> GetInitiatorUserIdAsync(int fileFolderId)
        {
            var chainIds = await GetChainFolderIdsAsync(fileFolderId);
            if (chainIds.Count == 0) chainIds.Add(fileFolderId);
            return await _dmsDB.DmsFilesSteps.Where(fs => chainIds.Contains(fs.FileFolderId)).OrderBy(fs => fs.EntryDate).ThenBy(fs => fs.Id)
                .Select(fs => fs.UserId).FirstOrDefaultAsync();
        }

        // The address the caller reached the program at; none outside a request.
        private string ResolveClientPublicBaseUrl()
        {
            var req = _httpContextAccessor.HttpContext?.Request;
            return req == null || !req.Host.HasValue ? null : $"{req.Scheme}://{req.Host}";
        }

        private static string BuildRegisterFolderName(int mainNumber, DateTime date, string categoryAbbr, int? secondaryNo) =>
            BuildUnderscoreName(mainNumber.ToString(), secondaryNo?.ToString(), date.ToString("dd.MM.yyyy"), categoryAbbr);

        // An in-app notification for the user about the folder.
        private async Task NotifyAsync(int userId, int folderId, string subject, string body)
        {
            var unitId = await _dmsDB.DmsFilesFolders.Where(f => f.Id == folderId).Select(f => f.UnitId).FirstOrDefaultAsync();
            _dmsDB.DmsNotifications.Add(new DmsNotification { UnitId = unitId, UserId = userId, FileFolderId = folderId, Title = subject, Message = body, CreatedAt = OraRomaniei() });
            await _dmsDB.Instance.SaveChangesAsync();
        }

        // A failing API trigger does not stop the flow.
        private async Task TryRunApiTriggerAsync(DmsFilesStep step, string trigger, int actionUserId, string clientPublicBaseUrl)
        {
            try
            {
                await _workflowApiTriggerService.RunTriggersForStepAsync(step, trigger, actionUserId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_API_TRIGGER] stepId={step.FlowTamplateStepId} folderId={step.FileFolderId} trigger={trigger} {ex}");
            }
        }

        private async Task CreateTasksForStepAsync(int filesStepId, int flowTemplateStepId, int fileFolderId, int actionUserId, string bearerToken)
        {
            var step = await _dmsDB.DmsFilesSteps.FirstAsync(s => s.Id == filesStepId && s.FileFolderId == fileFolderId && s.FlowTamplateStepId == flowTemplateStepId);
            await _workflowStepTaskService.CreateTasksForStepAsync(step, actionUserId, "on_enter", null, bearerToken);
        }

        // Every category a template belongs to, by name.
        private async Task PopulateTemplateCategoryNamesAsync(List<FlowTemplateDTO> templates)
        {
            var ids = templates.SelectMany(t => t.CategoryIds ?? Array.Empty<int>()).Distinct().ToList();
            var names = await _dmsDB.DmsCategories.Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name);
            foreach (var t in templates.Where(t => t.CategoryIds is { Length: > 0 }))
                t.CategoryName = string.Join(", ", t.CategoryIds.Where(names.ContainsKey).Select(id => names[id]));
        }
    }

    // Saves one row of a flow: a new row is added, a detached one attached as changed.
    internal static class FileUpload
    {
        private static async Task SaveAsync<T>(IApplicationDbContext db, T row) where T : class
        {
            if (db.Instance.Entry(row).State == EntityState.Detached) db.Instance.Update(row);
            await db.Instance.SaveChangesAsync();
        }

        public static Task SaveFileStep(IApplicationDbContext db, DmsFilesStep step) => SaveAsync(db, step);
        public static Task SaveFileFolder(IApplicationDbContext db, DmsFilesFolder folder) => SaveAsync(db, folder);
        public static Task SaveHistory<T>(IApplicationDbContext db, T history) where T : class => SaveAsync(db, history);
        public static Task SaveExternalSigningUser<T>(IApplicationDbContext db, T user) where T : class => SaveAsync(db, user);
    }
}
