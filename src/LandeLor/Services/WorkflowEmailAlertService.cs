/*
 * Sends email alerts when a workflow step is completed, and stores the per-unit alert definitions
 * that drive them. Alerts are kept per template step and unit. The send path loads the alerts that
 * match the completed step and resolves recipients by each alert's type. It then renders subject
 * and body from one shared token dictionary, attaches blobs when the alert asks for them, and
 * sends one SendGrid message per address. Addresses are found by looking up units in the local
 * UsersViews and then persons in the auth directory, with NormalizeEmails cleaning each list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

using LandeLor.Authenticator;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;

// SendGrid
using SendGrid.Helpers.Mail;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Main DMS data context; alert rows, file steps, folders, registers and UsersViews are all
        /// read through it, and writes are saved through its Instance.
        /// </summary>
        private readonly IApplicationDbContext _dmsDB;
        /// <summary>
        /// Auth directory per unit; supplies the users and persons joined in memory to turn user
        /// ids into email addresses, and the petent directory data.
        /// </summary>
        private readonly IDmsAuthDirectory _authDirectory;
        /// <summary>
        /// Configuration source for the sender address and name, the logo URL and the fallback
        /// public base URL.
        /// </summary>
        private readonly IConfiguration _configuration;

        // SendGrid (shared across DMS)
        private readonly IMessagingService _messagingService;
        /// <summary>
        /// Gives access to the current request, if any, so the public base URL can follow the host
        /// being served.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Reads attachment contents by storage key while an alert is being sent.
        /// </summary>
        private readonly IAzureBlobService _azureBlobService;

        /// <summary>
        /// All collaborators are injected and stored as they are; nothing is validated or called
        /// here.
        /// </summary>
        public WorkflowEmailAlertService(
            IApplicationDbContext dmsDB,
            IDmsAuthDirectory authDB,
            IConfiguration configuration,
            IMessagingService messagingService,
            IHttpContextAccessor httpContextAccessor,
            IAzureBlobService azureBlobService
        )
        {
            _dmsDB = dmsDB;
            _authDirectory = authDB;
            _configuration = configuration;
            _messagingService = messagingService;
            _httpContextAccessor = httpContextAccessor;
            _azureBlobService = azureBlobService;
        }

        // -----------------------------
        // CRUD - Alerts (PROD) + UnitId + Preview
        // -----------------------------
        public async Task<List<FlowStepEmailAlertDTO>> GetStepEmailAlertsAsync(int flowTemplateStepId, int unitId)
        {
            // Only alerts of the given unit and template step are returned, highest Id first, so
            // the newest definitions come before older ones.
            return await _dmsDB.DmsFlowStepEmailAlerts
                .Where(x => x.FlowTemplateStepId == flowTemplateStepId && x.UnitId == unitId)
                .OrderByDescending(x => x.Id)
                .Select(x => new FlowStepEmailAlertDTO
                {
                    Id = x.Id,
                    FlowTemplateStepId = x.FlowTemplateStepId,
                    RecipientType = x.RecipientType,
                    SubjectTemplate = x.SubjectTemplate,
                    BodyTemplate = x.BodyTemplate,
                    AttachCategoryIds = ParseIds(x.AttachCategoryIdsJson)
                })
                .ToListAsync();
        }

        /// <summary>
        /// Inserts a new alert when req.Id is missing or not positive; otherwise updates the row
        /// with that Id. Validation failures throw plain exceptions, so nothing is saved.
        /// </summary>
        public async Task<int> UpsertStepEmailAlertAsync(UpsertFlowStepEmailAlertRequest req, int unitId)
        {
            // The version guard runs before any validation, so an edit that the guard blocks fails
            // even when the request itself is valid.
            await WorkflowVersionConfigurationGuard.EnsureStandaloneEditAllowedAsync(_dmsDB, req.FlowTemplateStepId, unitId);
            // A null RecipientType becomes an empty string and is trimmed before the allow-list
            // check. The value is stored lower-cased, which matches the lower-cased comparisons in
            // ResolveRecipientsEmailsAsync.
            var rt = (req.RecipientType ?? "").Trim();
            if (!AllowedRecipientTypes.Contains(rt))
                throw new Exception("RecipientType invalid: " + rt);

            if (req.FlowTemplateStepId <= 0) throw new Exception("FlowTemplateStepId invalid.");

            // Subject and body are trimmed before the required checks, so whitespace-only
            // templates are rejected just like null ones.
            var subject = (req.SubjectTemplate ?? "").Trim();
            var body = (req.BodyTemplate ?? "").Trim();
            if (string.IsNullOrWhiteSpace(subject)) throw new Exception("SubjectTemplate este obligatoriu.");
            if (string.IsNullOrWhiteSpace(body)) throw new Exception("BodyTemplate este obligatoriu.");

            // An Id of zero or below counts as a new alert, not as a lookup.
            if (req.Id.HasValue && req.Id.Value > 0)
            {
                // The lookup is scoped by unitId, so an Id that belongs to another unit behaves
                // the same as a missing one and throws.
                var existing = await _dmsDB.DmsFlowStepEmailAlerts
                    .FirstOrDefaultAsync(x => x.Id == req.Id.Value && x.UnitId == unitId);

                if (existing == null) throw new Exception("Alerta nu există.");

                // The update also rewrites FlowTemplateStepId, which moves the alert to the step
                // given in the request.
                existing.FlowTemplateStepId = req.FlowTemplateStepId;
                existing.RecipientType = rt.ToLowerInvariant();
                existing.SubjectTemplate = subject;
                existing.BodyTemplate = body;
                existing.AttachCategoryIdsJson = ToJson(req.AttachCategoryIds);

                await _dmsDB.Instance.SaveChangesAsync();
                return existing.Id;
            }

            // New rows get the caller's unitId and a creation time from OraRomaniei, so CreatedAt
            // is Bucharest local time and not UTC.
            var row = new DmsFlowStepEmailAlert
            {
                FlowTemplateStepId = req.FlowTemplateStepId,
                RecipientType = rt.ToLowerInvariant(),
                SubjectTemplate = subject,
                BodyTemplate = body,
                UnitId = unitId,
                CreatedAt = OraRomaniei(),
                AttachCategoryIdsJson = ToJson(req.AttachCategoryIds)
            };

            _dmsDB.DmsFlowStepEmailAlerts.Add(row);
            await _dmsDB.Instance.SaveChangesAsync();
            return row.Id;
        }
        /// <summary>
        /// Returns false when no alert with this Id exists in the unit. The guard is checked
        /// against the step stored on the row, and it can throw before anything is removed.
        /// </summary>
        public async Task<bool> DeleteStepEmailAlertAsync(int id, int unitId)
        {
            var row = await _dmsDB.DmsFlowStepEmailAlerts.FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);

            if (row == null) return false;
            await WorkflowVersionConfigurationGuard.EnsureStandaloneEditAllowedAsync(_dmsDB, row.FlowTemplateStepId, unitId);

            _dmsDB.DmsFlowStepEmailAlerts.Remove(row);
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }

        // -----------------------------
        // SEND
        // -----------------------------
        public async Task SendAlertsOnStepCompletedAsync(DmsFilesStep completedStep, int actionUserId)
        {
            // The folder's unit and display name come from GetUnitAndNameAsync. A missing folder,
            // or one with no unit, yields unit 0, which ends sending here.
            var (unitId, fileName) = await GetUnitAndNameAsync(completedStep.FileFolderId);

            if (unitId <= 0) return;

            // These are the alerts configured for the completed step's template step within the
            // folder's unit.
            var alerts = await _dmsDB.DmsFlowStepEmailAlerts
                .Where(a => a.UnitId == unitId && a.FlowTemplateStepId == completedStep.FlowTamplateStepId)
                .ToListAsync();

            if (alerts.Count == 0) return;

            // A missing template step name or user name falls back to "-", so no token value is
            // null.
            var stepName = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.Id == completedStep.FlowTamplateStepId)
                .Select(s => s.Name)
                .FirstOrDefaultAsync() ?? "-";

            var completedByName = await _dmsDB.UsersViews
                .Where(u => u.Id == actionUserId)
                .Select(u => u.UserName)
                .FirstOrDefaultAsync() ?? "-";

            // The link is built once and shared by every alert and recipient. When it is blank, no
            // button is passed to the email.
            var link = BuildWorkflowRespondLink(completedStep.FileFolderId);

            // Token keys are matched case-insensitively, because RenderTemplate replaces them with
            // OrdinalIgnoreCase. Now is formatted as day.month.year hours:minutes in Bucharest
            // time.
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["FileName"] = fileName,
                ["StepName"] = stepName,
                ["CompletedBy"] = completedByName,
                ["Comments"] = completedStep.Comments ?? "",
                ["Now"] = OraRomaniei().ToString("dd.MM.yyyy HH:mm"),
                ["FileFolderId"] = completedStep.FileFolderId.ToString(),
                ["Link"] = link
            };

            foreach (var alert in alerts)
            {
                // 1) Recipient resolve
                var emails = await ResolveRecipientsEmailsAsync(alert, completedStep);
                // An alert with no resolvable address is skipped entirely, before any template
                // rendering or blob reads.
                if (emails.Count == 0) continue;

                // 2) Subject + text body (plain)
                var subject = RenderTemplate(alert.SubjectTemplate ?? "", tokens);
                // If the body template renders to blank text, a fixed plain summary built from the
                // same tokens takes its place.
                var bodyText = RenderTemplate(alert.BodyTemplate ?? "", tokens);

                if (string.IsNullOrWhiteSpace(bodyText))
                    bodyText = BuildDefaultPlainBody(tokens);

                // 3) HTML body (wrapper DMS + footer standard)
                var bodyHtml = BuildDefaultBodyHtml(tokens, bodyText);

                // 4) attachments (Azure blob) — max 15 fișiere, 20MB total
                var attachCategoryIds = ParseIds(alert.AttachCategoryIdsJson);

                // Running byte total of attachments for this alert only; the counters and lists
                // are fresh for each alert.
                long total = 0;
                var att = new List<(string fileName, string contentType, byte[] bytes)>();
                // Within one alert, a storage key that appears more than once is read from blob
                // storage only once.
                var blobCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

                if (attachCategoryIds.Count > 0)
                {
                    var files = await GetFilesToAttachAsync(
                        completedStep.FileFolderId,
                        attachCategoryIds,
                        unitId
                    );

                    foreach (var f in files)
                    {
                        // At most 15 files are attached; once 15 are in the list, the remaining
                        // files are not looked at.
                        if (att.Count >= 15) break;

                        if (!blobCache.TryGetValue(f.StorageKey, out var bytes))
                        {
                            // A null read is turned into an empty array. Empty files are then
                            // skipped without counting against either limit.
                            bytes = await _azureBlobService.ReadBlobInByteArray(f.StorageKey) ?? Array.Empty<byte>();
                            blobCache[f.StorageKey] = bytes;
                        }

                        if (bytes.Length == 0) continue;
                        // 20_971_520 is 20 × 1024 × 1024 bytes. The first file that would go over
                        // this total stops the loop, so smaller files after it are not tried. For
                        // example, with 19 MiB already attached, a 2 MiB file ends attaching.
                        if (total + bytes.Length > 20_971_520) break;

                        total += bytes.Length;

                        // The stored file name is sanitized first, and the content type is guessed
                        // from that sanitized name together with the stored type.
                        var safeName = SafeFileName(f.FileName);
                        var ct = GuessContentType(safeName, f.ContentType);

                        att.Add((safeName, ct, bytes));

                        bytes = null;
                    }

                    // Sumarul atașamentelor apare doar dacă există fișiere de atașat
                    if (files.Count > 0)
                    {
                        // Omitted files include those cut by the size or count limits and also
                        // empty blobs. For example, 18 files with 15 attached reports 3 omitted.
                        var attachedCount = att.Count;
                        var omittedCount = Math.Max(0, files.Count - attachedCount);

                        // injectăm o notă în HTML (wrapper-ul DMS afișează bodyHtml ca "container")
                        bodyHtml += $@"<hr/>
                        <p><b>Atașamente:</b> {attachedCount} fișier(e) atașat(e).{(omittedCount > 0 ? $" Alte {omittedCount} nu au fost atașate din cauza limitelor (mărime/număr)." : "")}</p>";
                    }
                }

                // 5) Trimite la fiecare email
                foreach (var to in emails)
                {
                    // Each recipient gets a separate message with the same subject, body and
                    // attachment list. A failure is only written to the console, and sending
                    // continues with the next address.
                    try
                    {
                        // NOTĂ: deliberat NU propagăm exceptions aici — un email eșuat nu trebuie să rupă finalizarea pasului.
                        await SendEmailLikeDmsAsync(
                            unitId,
                            to,
                            subject,
                            bodyHtml,
                            string.IsNullOrWhiteSpace(link) ? null : "Deschide documentul",
                            string.IsNullOrWhiteSpace(link) ? null : link,
                            att
                        );
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WF_EMAIL_ALERT] failed to {to}: {ex}");
                    }
                }
            }
        }
        /// <summary>
        /// Dispatches on the lower-cased, trimmed recipient type. An unknown type yields an empty
        /// list, and so does every branch that cannot find its data.
        /// </summary>
        private async Task<List<string>> ResolveRecipientsEmailsAsync(DmsFlowStepEmailAlert alert, DmsFilesStep stepInstance)
        {
            var type = (alert.RecipientType ?? "").Trim().ToLowerInvariant();

            // 1) Toți participanții din flux
            if (type == "all_in_flow")
            {
                // all_in_flow collects the assignees of every step in every folder that shares
                // this folder's flow template.
                return await ResolveAllInFlowEmailsAsync(stepInstance.FileFolderId);
            }

            if (type == "next_step")
            {
                return await ResolveNextStepAssigneesEmailsAsync(stepInstance);
            }

            if (type == "initiator")
            {
                // initiator: the user id found for the folder is resolved to that user's address;
                // no initiator gives an empty list.
                var initiatorUserId = await GetInitiatorUserIdAsync(stepInstance.FileFolderId);
                return initiatorUserId.HasValue ? await GetUserEmailsAsync(new[] { initiatorUserId.Value }) : new List<string>();
            }

            if (type == "registratura_petent")
            {
                // registratura_petent: the newest register entry (highest Id) of the folder's
                // registered root is used. The petent's address is looked up in the directory of
                // the register's unit, and a null address is dropped by NormalizeEmails.
                var rootId = await GetRegisteredSystemRootAsync(stepInstance.FileFolderId);
                var register = await _dmsDB.DmsRegisters.Where(r => r.FileFolderId == rootId).OrderByDescending(r => r.Id).FirstOrDefaultAsync();
                if (register == null) return new List<string>();
                var directory = await PetentDirectory.LoadAsync(_authDirectory, register.UnitId);
                return NormalizeEmails(new[] { directory.Recipient(register.PetentType, register.PetentId, register.PetentRepresentativeId)?.Email });
            }

            // 2) From a specific pos_index
            if (type == "pos_index")
            {
                // The unit is only checked here to stop early when the folder has none; the value
                // itself is not used further.
                var (unitId, _) = await GetUnitAndNameAsync(stepInstance.FileFolderId);

                if (unitId <= 0) return new List<string>();

                // pos_index: takes the step instance of this folder whose template step OrderIndex
                // equals the alert's PosIndex. When several exist, the most recently created one
                // is used.
                var step = await _dmsDB.DmsFilesSteps
                    .Where(x => x.FileFolderId == stepInstance.FileFolderId &&
                                x.FlowTamplateStep.OrderIndex == alert.PosIndex)
                    .OrderByDescending(x => x.CreatedAt)
                    .Select(x => new { x.UserId })
                    .FirstOrDefaultAsync();

                // A step without a user becomes id 0, which GetUserEmailsAsync filters out, so the
                // result is empty.
                var emails = step != null ? await GetUserEmailsAsync(new[] { step.UserId ?? 0 }) : new List<string>();

                emails = emails
                    .Where(e => !string.IsNullOrWhiteSpace(e))
                    .Select(e => e.Trim())
                    .Where(e => e.Contains("@"))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return emails;
            }

            if (type == "next_pos_index")
            {
                var (unitId, _) = await GetUnitAndNameAsync(stepInstance.FileFolderId);

                if (unitId <= 0) return new List<string>();

                // If the completed step's template step is not loaded, OrderIndex counts as 0 and
                // the search starts at position 1. For example, completing position 3 searches
                // positions 4 and above.
                var fromIndex = (stepInstance.FlowTamplateStep?.OrderIndex ?? 0) + 1;

                // Picks the lowest pending ("In Progress") position at or after fromIndex, and the newest
                // instance among steps at that same position.
                var step = await _dmsDB.DmsFilesSteps
                    .Where(x => x.FileFolderId == stepInstance.FileFolderId &&
                                x.Status == "In Progress" &&
                                x.FlowTamplateStep.OrderIndex >= fromIndex)
                    .OrderBy(x => x.FlowTamplateStep.OrderIndex)
                    .ThenByDescending(x => x.CreatedAt)
                    .Select(x => new { x.UserId })
                    .FirstOrDefaultAsync();

                // Only the single step picked by the query above is resolved, so at most one user
                // is addressed here.
                var emails = step != null ? await GetUserEmailsAsync(new[] { step.UserId ?? 0 }) : new List<string>();

                emails = emails
                    .Where(e => !string.IsNullOrWhiteSpace(e))
                    .Select(e => e.Trim())
                    .Where(e => e.Contains("@"))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return emails;
            }

            return new List<string>();
        }

        // "Next steps" = pașii care NU sunt finalizați, i.e. status == "In Progress".
        // Rule:
        // - Dacă pas-FORK: UN singur email per parent (assignee-ul forkului).
        // - Dacă step normal: UN email per step (duplicatele exacte sunt eliminate la final).
        private async Task<List<string>> ResolveNextStepAssigneesEmailsAsync(DmsFilesStep completedStep)
        {
            // Every "In Progress" step of the same folder is included, whichever position in the
            // flow it holds.
            var pendingSteps = await _dmsDB.DmsFilesSteps
                .Where(x => x.FileFolderId == completedStep.FileFolderId && x.Status == "In Progress")
                .Select(x => new
                {
                    StepId = x.Id,
                    x.UserId,
                    ParentFileStepId = x.ParentFileStepId,
                    FlowAssigneeUnitId = (int?)null
                })
                .ToListAsync();

            // With no pending step, nothing is looked up and the list is empty.
            if (pendingSteps.Count == 0)
                return new List<string>();

            var result = new List<string>();
            var spawnedParentIds = new HashSet<int>();

            // Steps with no parent are resolved at most once per step id through spawnedParentIds.
            // Child steps are resolved one by one, and duplicate addresses are removed at the end.
            foreach (var p in pendingSteps)
            {
                if (p.ParentFileStepId == null)
                {
                    int parentId;
                    int forkingUserId;

                    var isGeneric = p.FlowAssigneeUnitId != null;

                    if (isGeneric)
                    {
                        parentId = p.StepId;
                        forkingUserId = p.UserId ?? 0;
                    }
                    else
                    {
                        parentId = p.StepId;
                        forkingUserId = p.UserId ?? 0;
                    }

                    if (!spawnedParentIds.Add(parentId))
                        continue;

                    // Asignatul pasului FORK.
                    result.AddRange(await GetUserEmailsAsync(new[] { forkingUserId }));
                }
                else
                {
                    // Normal step: UN email per step.
                    result.AddRange(await GetUserEmailsAsync(new[] { p.UserId ?? 0 }));
                }
            }

            // Output final DISTINCT email-uri (evită trimiteri identice).
            return NormalizeEmails(result);
        }

        /// <summary>
        /// The folder id passed in only serves to find the flow template id; the steps gathered
        /// later can belong to other folders.
        /// </summary>
        private async Task<List<string>> ResolveAllInFlowEmailsAsync(int anyFileFolderIdInFlow)
        {
            // Any step of this folder leads to the main flow id (the folder's FlowTemplateId, set
            // when the flow starts). All steps of all folders sharing that main flow are then gathered.
            var parentStep = await _dmsDB.DmsFilesSteps
                .Where(x => x.FileFolderId == anyFileFolderIdInFlow)
                .Select(x => new { x.FileFolder.FlowTemplateId })
                .FirstOrDefaultAsync();

            // If the folder has no steps, or its FlowTemplateId is null, no flow is known and the
            // result is empty.
            var mainId = parentStep?.FlowTemplateId;

            if (mainId == null)
                return new List<string>();

            var stepsForFlow = await _dmsDB.DmsFilesSteps
                .Where(x => x.FileFolder.FlowTemplateId == mainId.Value)
                .Select(x => new
                {
                    x.UserId,
                    StepName = x.FlowTamplateStep.Name,
                    StepDescription = x.FlowTamplateStep.Description
                })
                .ToListAsync();

            if (stepsForFlow.Count == 0)
                return new List<string>();

            // Caches the skip decision per step name and description pair, so an excluded pair is
            // skipped at once when it appears again.
            var SkippedStepCache = new Dictionary<string, bool>();
            var result = new List<string>();

            // Skipped steps are those named "Automatizare" (any case) or whose description starts
            // with "R|". Every other step adds its assignee's addresses.
            foreach (var s in stepsForFlow)
            {
                // Pași marcați deja ca excluși
                if (SkippedStepCache.TryGetValue($"{s.StepName}||{s.StepDescription}", out var skipped))
                {
                    if (skipped) continue;
                }

                // Se exclud pașii "Automatizare" și redirecționările ("R|...").
                if (SkippedStepCache[$"{s.StepName}||{s.StepDescription}"] =
                    (string.Equals(s.StepName, "Automatizare", StringComparison.OrdinalIgnoreCase)
                     || (!string.IsNullOrEmpty(s.StepDescription) && s.StepDescription!.StartsWith("R|", StringComparison.OrdinalIgnoreCase))))
                    continue;

                // A null UserId becomes 0 and yields no addresses.
                var emails = await GetUserEmailsAsync(new[] { s.UserId ?? 0 });
                result.AddRange(emails);
            }

            // Addresses shared by several steps appear once in the result.
            return NormalizeEmails(result);
        }

        // -----------------------------
        // USER EMAILS via Auth DB (CROSS DB, NO JOIN ON USERSVIEW)
        // -----------------------------
        private async Task<List<string>> GetUserEmailsAsync(IEnumerable<int> userIds)
        {
            // Ids of zero or below are dropped and duplicates removed. A null or empty input
            // returns an empty list without touching the database.
            var ids = userIds?.Where(x => x > 0).Distinct().ToList() ?? new List<int>();
            if (ids.Count == 0) return new List<string>();

            // Instead of joining UsersView + DirectoryPerson (cross-db join in SQL),
            // we:
            // 1) Load the unitIds for these userIds from UsersView (local DB)
            // 2) Fetch Users + Persons per unit from Auth DB
            // 3) Filter in memory by ids

            var unitIds = await _dmsDB.UsersViews
                .Where(u => u.Id.HasValue && ids.Contains(u.Id.Value))
                .Select(u => u.UnitId)
                .Where(id => id.HasValue)
                .Distinct()
                .ToListAsync();

            var emails = new List<string>();

            // The auth directory is queried twice per distinct unit, and the users are joined to
            // persons in memory on PersonId.
            foreach (var unitId in unitIds)
            {
                // Users and persons for the same tenant/unit
                var dtoUsers = await _authDirectory.GetUsersAsync(unitId);
                var dtoPersons = await _authDirectory.GetPersonsAsync(unitId);

                // Join in memory
                var query = from u in dtoUsers
                            join p in dtoPersons on u.PersonId equals (int?)p.Id
                            where ids.Contains(u.Id)
                            select p.EmailAddress;

                emails.AddRange(query);
            }

            // Keep output stable distinct
            return NormalizeEmails(emails);
        }

        /// <summary>
        /// Trims each address, drops blank ones and any without '@', and removes case-insensitive
        /// duplicates while keeping the first occurrence in its original order.
        /// </summary>
        private static List<string> NormalizeEmails(IEnumerable<string> emails)
        {
            return emails
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim())
                .Where(e => e.Contains("@"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // -----------------------------
        // Template & misc helpers
        // -----------------------------
        private static string RenderTemplate(string tpl, Dictionary<string, string> tokens)
        {
            if (string.IsNullOrEmpty(tpl)) return "";
            var res = tpl;

            foreach (var kv in tokens)
            {
                // The double-brace form must go first. Otherwise "{{FileName}}" would first become
                // "{x}" through the single-brace replacement, leaving stray braces around the
                // value.
                res = res.Replace($"{{{{{kv.Key}}}}}", kv.Value ?? "", StringComparison.OrdinalIgnoreCase);
                res = res.Replace($"{{{kv.Key}}}", kv.Value ?? "", StringComparison.OrdinalIgnoreCase);
            }

            return res;
        }

        /// <summary>
        /// Builds the fallback body from the same tokens, using "-" for any that are missing; lines
        /// are separated by "\n" so the HTML wrapper can turn them into breaks.
        /// </summary>
        private static string BuildDefaultPlainBody(Dictionary<string, string> tokens)
        {
            var stepName = tokens.TryGetValue("StepName", out var sn) ? sn : "-";
            var fileName = tokens.TryGetValue("FileName", out var fn) ? fn : "-";
            var completedBy = tokens.TryGetValue("CompletedBy", out var cb) ? cb : "-";
            var now = tokens.TryGetValue("Now", out var nw) ? nw : "-";

            return $"Pasul \"{stepName}\" a fost finalizat pentru documentul \"{fileName}\".\nFinalizat de: {completedBy}\nData: {now}";
        }

        /// <summary>
        /// Converts the current UTC time to Europe/Bucharest local time, resolving the zone by its
        /// IANA id through TimeZoneConverter.
        /// </summary>
        private DateTime OraRomaniei()
        {
            var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }

        /// <summary>
        /// Chooses a public base URL from the request host. Without a request, it uses the
        /// configured Workflow:ClientPublicBaseUrl with any trailing '/' removed, or a built-in
        /// default when that is blank.
        /// </summary>
        private string ResolveClientPublicBaseUrl()
        {
            try
            {
                var req = _httpContextAccessor?.HttpContext?.Request;
                var host = req?.Host.Host?.ToLowerInvariant();

                if (string.IsNullOrWhiteSpace(host))
                {
                    var cfg = _configuration["Workflow:ClientPublicBaseUrl"];
                    return string.IsNullOrWhiteSpace(cfg) ? "https://app.records-portal.example/dms" : cfg.Trim().TrimEnd('/');
                }

                // Hosts are compared lower-cased and by substring, so any host containing one of
                // these names maps to its fixed base URL.
                if (host == "localhost" || host.Contains("localhost"))
                    return "http://localhost:4200";

                if (host.Contains("dev.hub-portal.example"))
                    return "https://dev.hub-portal.example/dms";

                if (host.Contains("live.hub-portal.example"))
                    return "https://live.hub-portal.example/dms";

                if (host.Contains("app.records-portal.example"))
                    return "https://app.records-portal.example/dms";

                // An unrecognized host is echoed back with the request scheme, or https when none
                // is available; the port is not included.
                var scheme = req?.Scheme ?? "https";
                return $"{scheme}://{host}";
            }
            catch
            {
                // Any exception while reading the request gives null instead of a URL.
                return null;
            }
        }

        // -----------------------------
        // HTML wrapper DMS (bodyHtml = container)
        // -----------------------------
        private string BuildDefaultBodyHtml(Dictionary<string, string> tokens, string bodyText)
        {
            var safeBodyText = System.Net.WebUtility.HtmlEncode(bodyText)
                .Replace("\n", "<br/>");

            var fileName = System.Net.WebUtility.HtmlEncode(tokens.TryGetValue("FileName", out var fn) ? fn : "-");
            var stepName = System.Net.WebUtility.HtmlEncode(tokens.TryGetValue("StepName", out var sn) ? sn : "-");
            var completedBy = System.Net.WebUtility.HtmlEncode(tokens.TryGetValue("CompletedBy", out var cb) ? cb : "-");
            var now = System.Net.WebUtility.HtmlEncode(tokens.TryGetValue("Now", out var nw) ? nw : "-");

            var comments = tokens.TryGetValue("Comments", out var c) ? c : "";
            var commentsHtml = "";
            if (!string.IsNullOrWhiteSpace(comments))
            {
                commentsHtml = $"<p><b>Comentarii:</b><br/>{System.Net.WebUtility.HtmlEncode(comments).Replace("\n", "<br/>")}</p>";
            }

            return $@"
            <p>{safeBodyText}</p>
            <hr/>
            <ul>
              <li><b>Document:</b> {fileName}</li>
              <li><b>Pas:</b> {stepName}</li>
              <li><b>Finalizat de:</b> {completedBy}</li>
              <li><b>Data:</b> {now}</li>
            </ul>
            {commentsHtml}
            ";
        }

        /// <summary>
        /// Returns the folder's unit and a display name. The name is the last '/' segment of the
        /// folder Name; for example "a/b/raport.pdf" gives "raport.pdf".
        /// </summary>
        private async Task<(int unitId, string fileName)> GetUnitAndNameAsync(int fileFolderId)
        {
            var doc = await _dmsDB.DmsFilesFolders
                .Where(x => x.Id == fileFolderId)
                .Select(x => new
                {
                    UnitId = x.UnitId,
                    BlobPath = x.Name,
                    FilterName = (string?)null,
                })
                .FirstOrDefaultAsync();

            // A missing folder or one without a unit yields unit 0, which callers treat as "stop".
            if (doc?.UnitId == null) return (0, "-");

            // BlobPath poate fi sub-arbore (parent/child path) — extragem ultimul segment după '/'.
            var blobFileName = doc.BlobPath;
            if (!string.IsNullOrWhiteSpace(blobFileName) && blobFileName.Contains('/'))
                blobFileName = blobFileName.Substring(blobFileName.LastIndexOf('/') + 1);
            // A blank name falls back to "Document #" plus the folder id, because FilterName is
            // always null in the query above.
            blobFileName = string.IsNullOrWhiteSpace(blobFileName)
                ? (doc.FilterName ?? $"Document #{fileFolderId}")
                : blobFileName.Trim();

            return ((int)doc.UnitId, blobFileName);
        }

        // -----------------------------
        // Direct send via SendGrid
        // -----------------------------
        private async Task SendEmailLikeDmsAsync(
            int unitId,
            string toEmail,
            string subject,
            string bodyHtml,
            string primaryButtonText = null,
            string primaryButtonUrl = null,
            List<(string fileName, string contentType, byte[] bytes)> attachments = null)
        {
            // A blank address returns without sending or throwing.
            if (string.IsNullOrWhiteSpace(toEmail)) return;

            // From from config
            var fromEmail =
                _configuration["AppSettings:Email:FromAddress"]
                ?? "no-reply@dms.local";

            // Sender address and name come from configuration, with fixed fallbacks when the keys
            // are absent.
            var fromName = _configuration["AppSettings:Email:FromName"] ?? "DMS";

            // wrapper DMS
            var html = BuildModernEmailHtml(
                title: subject,
                bodyHtml: bodyHtml,
                primaryButtonText: primaryButtonText,
                primaryButtonUrl: primaryButtonUrl
            );

            // The plain-text part is the subject followed by bodyHtml with each tag replaced by a
            // space. It is built from bodyHtml and not from the full wrapper, so it omits the
            // button and layout.
            var text = subject + "\n\n" + Regex.Replace(bodyHtml, "<.*?>", " ");

            var msg = new SendGridMessage();
            msg.SetFrom(new EmailAddress(fromEmail, fromName));
            msg.AddTo(toEmail.Trim());
            msg.SetSubject(subject);

            msg.AddContent("text/plain", text);
            msg.AddContent("text/html", html);

            // attachments (base64 string)
            if (attachments != null)
            {
                // Each non-empty attachment is base64-encoded as SendGrid expects; empty or null
                // contents are left out.
                foreach (var a in attachments)
                {
                    if (a.bytes == null || a.bytes.Length == 0) continue;

                    var b64 = Convert.ToBase64String(a.bytes);
                    msg.AddAttachment(a.fileName, b64, a.contentType);
                }
            }

            // Delivery goes through the shared messaging service, and any exception it throws
            // reaches the caller, which catches it per recipient.
            await _messagingService.SendEmail(msg);
        }

        /// <summary>
        /// Returns the configured logo URL, or an empty string when the key is absent.
        /// </summary>
        private string GetEmailLogoUrl() => _configuration["AppSettings:Email:LogoUrl"] ?? "";
    }
}
