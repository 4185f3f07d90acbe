using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using SendGrid.Helpers.Mail;
using LandeLor.Authenticator;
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

        // The completed steps of a step group, earliest first.
        private Task<List<DmsFilesStep>> LoadIncomingRouteStepsAsync(int fileFolderId, int stepGroupId) =>
            _dmsDB.DmsFilesSteps.Where(s => s.FileFolderId == fileFolderId && s.StepGroupId == stepGroupId && s.CompletionDate != null)
                .OrderBy(s => s.CompletionDate).ThenBy(s => s.Id).ToListAsync();

        // A target reached by an "All" merge route is entered once, whatever number of routes lead to it.
        private static void ApplyMergeStrategies(List<DmsFlowTamplateStep> stepsToEnter, List<DmsFlowStepRoute> routes, int incomingTemplateStepId)
        {
            var merged = routes.Where(r => r.FromStepId == incomingTemplateStepId && r.MergeStrategy == DmsFlowMergeKind.All).Select(r => r.FlowTemplateStepId).ToHashSet();
            var seen = new HashSet<int>();
            stepsToEnter.RemoveAll(s => merged.Contains(s.Id) && !seen.Add(s.Id));
        }

        // Every user who now holds an open step of the folder (of the given template step, when
        // one is given), the actor excepted, is told.
        private async Task SendNotifications(DmsFilesFolder folder, int actionUserId, bool isGroup, string comments, DmsFlowTamplateStep templateStep = null)
        {
            var open = _dmsDB.DmsFilesSteps.Where(s => s.FileFolderId == folder.Id && s.Status == StepStatusType.InProgress
                && (templateStep == null || s.FlowTamplateStepId == templateStep.Id));
            var userIds = await open.Where(s => s.UserId != null).Select(s => s.UserId!.Value).ToListAsync();
            if (isGroup)
                userIds.AddRange(await _dmsDB.DmsStepGroupAssignees.Where(a => open.Any(s => s.StepGroupId == a.StepGroupId)).Select(a => a.UserId).ToListAsync());
            foreach (var uid in userIds.Where(u => u != actionUserId).Distinct())
                await NotifyAsync(uid, folder.Id, "Ai primit un pas de flux", $"Ți-a fost asignat documentul '{folder.Name}'." + (string.IsNullOrWhiteSpace(comments) ? "" : $" {comments}"));
        }

        // The initiator hears that the shared document without a unit left the flow.
        private async Task SendOddNotifications(DmsFilesStep step, DmsFilesFolder folder, int userId, string comments)
        {
            var initiator = await GetInitiatorUserIdAsync(step.FileFolderId);
            if (initiator.HasValue && initiator != userId)
                await NotifyAsync(initiator.Value, step.FileFolderId, "Document finalizat", $"Documentul '{folder.Name}' a fost finalizat și șters. {comments}");
        }

        // An external signing step of a group is held by the external signer.
        private async Task CreateUniqueFileStepAsUser(DmsFilesStep fileStep, int? unitId)
        {
            fileStep.UserId ??= _publicActorUserId;
            await FileUpload.SaveFileStep(_dmsDB, fileStep);
        }

        // A group of external signing steps is sent to the signers instead of a notification.
        private async Task ExecuteStatusUpdateAsync(DmsFilesFolder folder, DmsStepGroup group, DmsFlowTamplateStep templateStep)
        {
            foreach (var step in group.DmsFilesSteps.Where(s => s.Status == StepStatusType.InProgress))
                await QueueExternalSigningAsync(step);
        }

        private static string GenerateSecureToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        // Signing links live seven days unless a number of days is given.
        private DateTime GetDefaultExpirationDate(int days) => OraRomaniei().AddDays(days > 0 ? days : 7);

        private static string GenerateCloudSigningCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

        // The signer is invited again through the external signing job.
        private async Task HandleExternalSigningRegistrationAsync(int externalSigningUserId)
        {
            var pending = await _dmsDB.DmsExternalSigningUsers.FirstAsync(p => p.Id == externalSigningUserId);
            var step = await _dmsDB.DmsFilesSteps.Where(s => s.FileFolderId == pending.FileFolderId && s.FlowTamplateStepId == pending.FlowTemplateStepId && s.Status == StepStatusType.InProgress).OrderByDescending(s => s.Id).FirstOrDefaultAsync();
            if (step != null) await QueueExternalSigningAsync(step);
        }

        // The signer gets the link token by e-mail.
        private async Task SendExternalUserTokenEmailAsync(int externalSigningUserId, int fileVersionId, string token, DateTime expirationDate, int days)
        {
            var pending = await _dmsDB.DmsExternalSigningUsers.Where(p => p.ExternalSigningUserId == externalSigningUserId && p.Token == token).FirstOrDefaultAsync();
            if (string.IsNullOrWhiteSpace(pending?.UserEmail)) return;
            var link = $"{ResolveClientPublicBaseUrl()}/#/public/external-signing/{Uri.EscapeDataString(token)}";
            var msg = MailHelper.CreateSingleEmail(new EmailAddress("no-reply@dms.local"), new EmailAddress(pending.UserEmail, pending.UserName), "Document de semnat",
                $"Aveți un document de semnat: {link} (valabil până la {expirationDate:dd.MM.yyyy HH:mm}). Cod de acces: {pending.CloudSignAccessCode}", null);
            await _messagingService.SendEmail(msg);
        }

        // The petent of the registered folder gets the deliverables of the flow by e-mail.
        private async Task TrySendDeliverablesToPetentAsync(int systemRootId, int actionUserId)
        {
            var register = await _dmsDB.DmsRegisters.FirstOrDefaultAsync(r => r.FileFolderId == systemRootId);
            if (register?.PetentId == null) return;
            var directory = await PetentDirectory.LoadAsync(_authDirectory, register.UnitId);
            var recipient = directory.Recipient(register.PetentType, register.PetentId, register.PetentRepresentativeId);
            if (string.IsNullOrWhiteSpace(recipient?.Email)) return;
            var files = await _dmsDB.DmsFlowDeliverables.Where(d => d.FileFolderId != null && d.IsDeleted != true)
                .Join(_dmsDB.DmsFilesFolders.Where(f => f.ParentId == systemRootId && f.File != null), d => d.CategoryId, f => f.CategoryId, (d, f) => f.File!)
                .Distinct().ToListAsync();
            if (files.Count == 0) return;
            var msg = MailHelper.CreateSingleEmail(new EmailAddress("no-reply@dms.local"), new EmailAddress(recipient.Email, recipient.Name),
                $"Documente {register.RegistrationNumber}", $"Vă transmitem documentele aferente înregistrării {register.RegistrationNumber}.", null);
            foreach (var file in files)
            {
                var bytes = await _azureBlobService.ReadBlobInByteArray(file.Url);
                if (bytes != null) msg.AddAttachment(file.Name, Convert.ToBase64String(bytes));
            }
            await _messagingService.SendEmail(msg);
        }

        // The user may open the file when it is theirs, its permissions let them preview it, or
        // they hold a step of its flow.
        private async Task<bool> userCanAccessFileAsync(int fileFolderId, int userId)
        {
            var effective = await _permissionsService.GetEffectivePermissions(fileFolderId, userId);
            if (effective != null && (effective.IsOwner || effective.CanPreview == true)) return true;
            var parentId = await _dmsDB.DmsFilesFolders.Where(f => f.Id == fileFolderId).Select(f => f.ParentId).FirstOrDefaultAsync();
            var ids = await GetChainFolderIdsAsync(parentId ?? fileFolderId);
            ids.Add(parentId ?? fileFolderId);
            return await _dmsDB.DmsFilesSteps.AnyAsync(s => ids.Contains(s.FileFolderId)
                && (s.UserId == userId || (s.StepGroupId != null && _dmsDB.DmsStepGroupAssignees.Any(a => a.StepGroupId == s.StepGroupId && a.UserId == userId))));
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

namespace LandeLor.Services
{
    // This program keeps no remote copy of a folder: the mapping is the folder itself.
    internal static class Common
    {
        internal sealed record FolderMapping(string RemoteRootId);

        internal static Task<FolderMapping> EnsureMapping(int fileFolderId, IApplicationDbContext db) =>
            Task.FromResult(new FolderMapping(fileFolderId.ToString()));
    }
}
