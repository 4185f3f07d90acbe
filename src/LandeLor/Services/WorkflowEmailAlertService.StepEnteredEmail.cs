/*
 * Sends the e-mail notice raised when a workflow step is entered, together with the helpers that
 * notice needs. SendEmailOnStepEnteredAsync first checks that the unit's "SendEmailOnStepEntered"
 * module setup is active, then saves a Pending SysNotification row. That row's Details text
 * collects a trace of the run, and every return inside the try block saves it again with a reason.
 * The method rejects closed folders, steps already completed or opened, and steps with no usable
 * group or user. It then resolves the recipients, the template and the files found under the
 * registered root folder. When files exist, it either mails each recipient at once, adding a
 * one-use public action token and link for non-initiators, or schedules a job when the step
 * group's notification setting has a positive delay. Any exception marks the row Error, saves it
 * and rethrows.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using LandeLor.Authenticator;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;


using System.IO;
using System.IO.Compression;
using System.Net.Mail;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Wraps a body fragment in a fixed 600-pixel table layout: a dark header with a logo or a
        /// text fallback, the title, the body, an optional button and a fixed footer. Only the
        /// title and the button text are HTML-encoded, while bodyHtml, the logo URL and the button
        /// URL are inserted as given, so callers must pass markup that is ready to embed.
        /// </summary>
        private string BuildModernEmailHtml(string title, string bodyHtml, string primaryButtonText, string primaryButtonUrl)
        {
            string logoUrl = GetEmailLogoUrl();

            // A null title becomes an empty string, so the <title> tag and the <h2> heading render
            // empty instead of throwing.
            string safeTitle = System.Net.WebUtility.HtmlEncode(title ?? "");

            // With no logo URL (null, empty or whitespace), the header shows a bold white text
            // label instead of an image.
            string headerHtml = !string.IsNullOrWhiteSpace(logoUrl)
                ? $"<img src=\"{logoUrl}\" alt=\"DMS\" style=\"max-width:220px; height:auto; display:block; margin:0 auto;\" />"
                : "<div style=\"color:#ffffff; font-weight:700; font-size:18px;\">DMS</div>";

            string buttonHtml = "";
            // The button appears only when both its text and its URL are non-blank; supplying only
            // one of them gives no button at all.
            if (!string.IsNullOrWhiteSpace(primaryButtonText) && !string.IsNullOrWhiteSpace(primaryButtonUrl))
            {
                buttonHtml = $@"
        <div style=""text-align:center; margin:24px 0 8px 0;"">
          <a href=""{primaryButtonUrl}""
             style=""background:#2563eb; color:#ffffff; padding:12px 22px; text-decoration:none; border-radius:8px; font-weight:700; display:inline-block;"">
            {System.Net.WebUtility.HtmlEncode(primaryButtonText)}
          </a>
        </div>";
            }

            // In this verbatim interpolated string, doubled quotes produce single quote characters
            // in the output, and only the title, header, body and button fragments change between
            // calls.
            return $@"
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset=""UTF-8"" />
        <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
        <title>{safeTitle}</title>
        </head>
        <body style=""margin:0; padding:0; background-color:#f4f6f8; font-family: Arial, Helvetica, sans-serif;"">
        <table width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background-color:#f4f6f8; padding:28px 0;"">
        <tr><td align=""center"">
          <table width=""600"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff; border-radius:12px; overflow:hidden; box-shadow:0 6px 18px rgba(0,0,0,0.08);"">
            <tr><td style=""padding:22px; background:#111827; text-align:center;"">{headerHtml}</td></tr>
            <tr><td style=""padding:28px 30px; color:#111827; font-size:15px; line-height:1.65;"">
              <h2 style=""margin:0 0 12px 0; font-size:18px; line-height:1.3;"">{safeTitle}</h2>
              {bodyHtml}
              {buttonHtml}
            </td></tr>
            <tr><td style=""padding:16px 22px; background:#f9fafb; color:#6b7280; font-size:12px; text-align:center;"">
              Acest mesaj a fost trimis automat din sistemul DMS.<br/>Vă rugăm să nu răspundeți la acest email.
            </td></tr>
          </table>
        </td></tr>
        </table>
        </body>
        </html>";
        }

        /// <summary>
        /// Produces a two-digit day and month, a four-digit year and a 24-hour time without
        /// seconds. The dots are literal, but ':' in a .NET custom format is the current culture's
        /// time separator.
        /// </summary>
        internal static string FormatDtForEmail(DateTime dt)
    => dt.ToString("dd.MM.yyyy HH:mm");
        /// <summary>
        /// Returns the user of the earliest-entered step across the whole folder chain, which this
        /// code treats as the flow's initiator. It returns null when the chain has no steps or when
        /// that earliest step has no user.
        /// </summary>
        private async Task<int?> GetInitiatorUserIdAsync(int fileFolderIdOrAnyInChain)
        {
            // considerăm chain-ul curent (același mecanism ca la bbox)
            var chainIds = await GetChainFolderIdsAsync(fileFolderIdOrAnyInChain);
            if (chainIds.Count == 0)
                chainIds.Add(fileFolderIdOrAnyInChain);

            // primul pas din flux (sortat după EntryDate)
            var initiatorUserId = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId))
                .OrderBy(fs => fs.EntryDate)
                .Select(fs => (int?)fs.UserId)
                .FirstOrDefaultAsync();

            return initiatorUserId;
        }

        /// <summary>
        /// Climbs ParentId links to the top folder, then walks depth-first down from it and
        /// collects every descendant. It issues one query per level on the way up and one per
        /// folder on the way down. For example, if folder 7 has parent 3, folder 3 has ParentId 0,
        /// and the children query for 3 returns 7 and 9, the result is 3, 9, 7.
        /// </summary>
        private async Task<List<int>> GetChainFolderIdsAsync(int anyFileFolderId)
        {
            var ids = new List<int>();

            // 1) mergem în sus pe parent până la top (ParentId=0)
            var current = anyFileFolderId;
            // The climb has no step limit, so it relies on the parent links ending at 0, at null
            // or at a missing row.
            while (true)
            {
                var parent = await _dmsDB.DmsFilesFolders
                    .Where(f => f.Id == current)
                    .Select(f => f.ParentId)
                    .FirstOrDefaultAsync();

                // A top row (no parent) or a missing row stops the climb, and the walk downward
                // starts from that id.
                if (parent == null || parent == 0)
                    break;

                // The cast cannot fail here, because a null parent has already ended the loop.
                current = (int)parent;
            }

            // 2) acum `current` e „top-ul”; coborâm în jos pentru toate rocadele
            var stack = new List<int> { current };
            // An explicit list used as a stack replaces recursion. Popping the last element means
            // the children added last are visited first.
            while (stack.Count > 0)
            {
                var folderId = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);

                ids.Add(folderId);

                var children = await _dmsDB.DmsFilesFolders
                    .Where(f => f.ParentId == folderId)
                    .Select(f => f.Id)
                    .ToListAsync();

                foreach (var ch in children)
                    stack.Add(ch);
            }

            // Distinct only matters if the parent links revisit a folder; it keeps the first-seen
            // order.
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Builds a hash route to the respond screen; for example, base B and folder 42 give
        /// B/#/workflow/respond/42. It returns an empty string when no public base URL is resolved,
        /// so callers get nothing rather than a relative link.
        /// </summary>
        private string BuildWorkflowRespondLink(int fileFolderId)
        {
            var baseUrl = ResolveClientPublicBaseUrl();

            // template route: /workflow/respond/:id
            if (string.IsNullOrWhiteSpace(baseUrl))
                return ""; // dacă n-avem URL public, nu ducem userul într-un link rupt

            return $"{baseUrl}/#/workflow/respond/{fileFolderId}";
        }

        // ---------------------------
        // CC IDs JSON (list<int>)
        // ---------------------------
        private static List<int> ParseIds(string? json)
        {
            // A null or blank input gives an empty list without calling the serializer.
            if (string.IsNullOrWhiteSpace(json)) return new List<int>();
            try
            {
                // The JSON text "[3,5]" gives [3,5]. The literal "null" deserializes to null and
                // becomes an empty list, and malformed JSON or non-integer items land in the catch
                // and also give an empty list.
                return System.Text.Json.JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// Drops zero and negative ids as well as repeats. It returns null instead of "[]" when
        /// nothing is left, so [5,0,5,-2,7] becomes "[5,7]" and [0] becomes null. ParseIds turns
        /// both null and "[]" back into an empty list.
        /// </summary>
        private static string? ToJson(List<int> ids)
        {
            var clean = (ids ?? new List<int>()).Where(x => x > 0).Distinct().ToList();
            return clean.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(clean);
        }

        /// <summary>
        /// Replaces every character that the current platform forbids in file names with '_', for
        /// example "a/b.pdf" becomes "a_b.pdf". A blank name becomes "document". Trimming happens
        /// after the replacement, so a name left with surrounding spaces is trimmed as well.
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "document";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// A stored type is trusted only when it contains '/'. Otherwise the extension decides, and
        /// it is lower-cased so ".PDF" still maps to application/pdf. Only the last extension
        /// counts, so "x.tar.gz" yields ".gz" and falls to application/octet-stream.
        /// </summary>
        private static string GuessContentType(string fileName, string? storedType)
        {
            if (!string.IsNullOrWhiteSpace(storedType) && storedType.Contains("/")) return storedType;

            var ext = Path.GetExtension(fileName)?.ToLowerInvariant();
            return ext switch
            {
                ".pdf" => "application/pdf",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".xls" => "application/vnd.ms-excel",
                ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".ppt" => "application/vnd.ms-powerpoint",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".txt" => "text/plain",
                ".zip" => "application/zip",
                _ => "application/octet-stream",
            };
        }

        /// <summary>
        /// The entry point for the entered-step notice. actionUserId is the fallback actor when no
        /// earlier completed step names one, and clientPublicBaseUrl overrides the base URL used in
        /// personal action links.
        /// </summary>
        public async Task SendEmailOnStepEnteredAsync(
    DmsFilesStep enteredStep,
    int? actionUserId = null,
    string? clientPublicBaseUrl = null)
        {
            // The unit comes from the step's folder and selects which unit's settings, templates
            // and logs are used from here on.
            var (unitId, _) = await GetUnitAndNameAsync(enteredStep.FileFolderId);

            // This settings client is bound to the folder's unit by SetDB before any module setup,
            // template, group or notification setting is read through it.
            DirectApiClient dmsSettings = new(DirectApiClientName.PELVAVIOKronosysDMS);
            await dmsSettings.SetDB(unitId);

            // The module lookup is case-insensitive. A missing or inactive setup returns before
            // any log row is written, so nothing records that the notice was skipped.
            var moduleSetup = dmsSettings.ModuleSetups.FirstOrDefault(x =>
                string.Equals(x.CodeName, "SendEmailOnStepEntered", StringComparison.OrdinalIgnoreCase));

            if (moduleSetup == null || moduleSetup.Status != StatusEnum.Activ)
                return;

            // The log row is created and saved before any check, so a later crash still leaves a
            // Pending or Error trace tied to this step and folder.
            var notification = new SysNotification
            {
                UnitId = unitId,
                Details =
                    $"[{OraRomaniei():dd.MM.yyyy HH:mm:ss.ffffff zzz}] " +
                    $"Execuția pentru StepId={enteredStep.Id}, FileFolderId={enteredStep.FileFolderId}",
                Location = "WorkflowEmailAlert -> SendEmailOnStepEnteredAsync",
                Status = StatusEnum.Pending,
                CreateDate = OraRomaniei()
            };
            await notification.SaveAsync(dmsSettings);

            // Inside this block, normal exits set the row to Revised and failures reach the catch,
            // which marks it Error.
            try
            {
                // SingleAsync throws when the folder row is missing, which sends the run to the
                // catch block as an Error.
                var folder = await _dmsDB.DmsFilesFolders
                    .AsNoTracking()
                    .Where(f => f.Id == enteredStep.FileFolderId)
                    .Select(f => new
                    {
                        f.IsClosed,
                        f.CompletionDate,
                        f.Subject,
                        f.Name,
                        f.RegisterNumber,
                        f.OutgoingNumber,
                        f.Deadline
                    })
                    .SingleAsync();

                // Appends the folder's metadata to the trace, printing empty strings or the word
                // null for missing values, so a skipped run can be explained from the log alone.
                notification.Details +=
                    $"\n[FOLDER BXMETA] Id={enteredStep.FileFolderId}" +
                    $" | Subject='{folder.Subject ?? ""}'" +
                    $" | Name='{folder.Name ?? ""}'" +
                    $" | Register='{folder.RegisterNumber ?? ""}'" +
                    $" | OutgoingNumber='{folder.OutgoingNumber ?? ""}'" +
                    $" | IsClosed={folder.IsClosed?.ToString() ?? "null"}" +
                    $" | CompletionDate={(folder.CompletionDate.HasValue ? folder.CompletionDate.Value.ToString("dd.MM.yyyy HH:mm:ss zzz") : "null")}" +
                    $" | Deadline={(folder.Deadline.HasValue ? folder.Deadline.Value.ToString("dd.MM.yyyy HH:mm:ss zzz") : "null")}";

                // A folder counts as finished when either IsClosed is true or a CompletionDate is
                // set; either condition alone stops the notice.
                if (folder.IsClosed == true || folder.CompletionDate != null)
                {
                    notification.Details += "\n[SKIP] Fluxul este marcat ca închis/finalizat.";
                    notification.Status = StatusEnum.Revised;
                    notification.UpdateDate = OraRomaniei();
                    await notification.SaveAsync(dmsSettings);
                    return;
                }

                // Together with the OpenDate check below, this limits the notice to a step that is
                // neither completed nor opened yet.
                if (enteredStep.CompletionDate != null)
                {
                    notification.Details += "\n[SKIP] Pasul curent are deja CompletionDate.";
                    notification.Status = StatusEnum.Revised;
                    notification.UpdateDate = OraRomaniei();
                    await notification.SaveAsync(dmsSettings);
                    return;
                }

                if (enteredStep.OpenDate != null)
                {
                    notification.Details += "\n[SKIP] Pasul curent are OpenDate, deci a fost deja deschis.";
                    notification.Status = StatusEnum.Revised;
                    notification.UpdateDate = OraRomaniei();
                    await notification.SaveAsync(dmsSettings);
                    return;
                }

                // la transfer forward, actorul este user-ul care a validat pasul imediat anterior.
                var previousStep = await _dmsDB.DmsFilesSteps
                    .AsNoTracking()
                    .Where(fs => fs.FileFolderId == enteredStep.FileFolderId)
                    .Where(fs => !fs.IsMajor || fs.IsClosed == true)
                    .Where(fs => fs.CompletionDate != null)
                    .Where(fs => fs.CompletionDate <= OraRomaniei())
                    .Where(fs => fs.Id != enteredStep.Id)
                    .Where(fs => (fs.UserId != null && fs.UserId > 0) || (fs.StepGroupId != null && fs.StepGroupId > 0))
                    .OrderByDescending(fs => fs.FlowNumber)
                    .ThenByDescending(fs => fs.CompletionDate)
                    .ThenByDescending(fs => fs.ModifyDate ?? fs.EntryDate ?? fs.Date)
                    .ThenByDescending(fs => fs.Id)
                    .Select(fs => new
                    {
                        fs.Id,
                        fs.Name,
                        fs.FlowNumber,
                        fs.StepGroupId,
                        fs.UserId,
                        fs.Decision,
                        fs.CompletionDate,
                        fs.ModifyByUserId,
                        fs.AddByUserId
                    })
                    .FirstOrDefaultAsync();

                // The previous step is the latest completed step of the same folder other than
                // this one. It must be non-major or closed, completed no later than now, and carry
                // a user or a group. It is ordered by FlowNumber, then CompletionDate, then its
                // modify, entry or base date, then Id. The actor is that step's modifier, else its
                // creator, else actionUserId; for example, ModifyByUserId null and AddByUserId 12
                // give 12.
                var actorUserId =
                    previousStep?.ModifyByUserId
                    ?? previousStep?.AddByUserId
                    ?? actionUserId;

                // This blank entity only carries StepGroup for the checks below; it is not the
                // step being notified.
                var step = new DmsFilesStep();

                // IMPORTANT: populează grupul pe entity, fiindcă extracția email-ului citește mai jos din step.StepGroup
                step.StepGroup = await DmsActStepGroup.GetAsync(dmsSettings, unitId, enteredStep.StepGroupId);

                string stepName;

                // A step with a group needs a found group that has assignees, while a step without
                // a group needs a UserId; each failure is logged and skipped.
                if (enteredStep.StepGroupId != null)
                {
                    if (step.StepGroup is null)
                    {
                        notification.Details += "\n[SKIP] StepGroupId există, dar grupul nu a fost găsit.";
                        notification.Status = StatusEnum.Revised;
                        notification.UpdateDate = OraRomaniei();
                        await notification.SaveAsync(dmsSettings);
                        return;
                    }

                    stepName = step.StepGroup.Name;

                    if (!step.StepGroup.Assignees.Any())
                    {
                        notification.Details += "\n[SKIP] Asignatul pe grup lipsește.";
                        notification.Status = StatusEnum.Revised;
                        notification.UpdateDate = OraRomaniei();
                        await notification.SaveAsync(dmsSettings);
                        return;
                    }
                }
                else
                {
                    // Looks up the step definition in the unit first and then under unit 0. The
                    // display name falls back to the raw step name when neither lookup finds it.
                    var stepDef = await DmsAdmDefStep.GetNameAsync(dmsSettings, unitId, enteredStep.Name);
                    if (stepDef == null)
                    {
                        stepDef = await DmsAdmDefStep.GetNameAsync(dmsSettings, 0, enteredStep.Name);
                    }

                    stepName = stepDef?.Name ?? enteredStep.Name;

                    if (enteredStep.UserId == null)
                    {
                        notification.Details += "\n[SKIP] Pas simplu fără UserId.";
                        notification.Status = StatusEnum.Revised;
                        notification.UpdateDate = OraRomaniei();
                        await notification.SaveAsync(dmsSettings);
                        return;
                    }
                }

                // For SQL-scope groups, the notification-setting lookup below is skipped and
                // stepSetting stays null, so the notice for them is always sent at once.
                bool isSqlScope = step.StepGroup is not null && step.StepGroup.Scope == DmsRootGroupScopeEnum.SQL;

                // The ids gathered here reach only the scheduled job's CcEmails, where Distinct
                // removes repeats.
                var ccIds = new List<int>() { 1 };

                DmsNotificationSetting? stepSetting = null;
                var settingsList = new List<DmsNotificationSetting>();

                // The initiator is used in the scheduled job's CC ids and to decide which
                // recipients get a personal action link.
                var initiatorUserId = await GetInitiatorUserIdAsync(enteredStep.FileFolderId);
                bool useInitiatorInCC = false;

                if (!isSqlScope)
                {
                    // For a step without a group, StepGroup is null, so the lookup runs with a
                    // null group id.
                    settingsList = await DmsNotificationSetting.GetByIdAsync(
                        dmsSettings,
                        unitId,
                        null,
                        step.StepGroup?.Id
                    );

                    if (settingsList.Count == 0)
                    {
                        notification.Details += "\n[ACTION-REQUIRED] StepGroup fără configurare notificări.";
                        notification.Status = StatusEnum.Revised;
                        notification.UpdateDate = OraRomaniei();
                        await notification.SaveAsync(dmsSettings);
                        return;
                    }

                    // Only the first setting is used, and its Delay later chooses between sending
                    // now and scheduling. A null initiator adds 0 to the CC ids.
                    stepSetting = settingsList[0];
                    // notif tip 2 -> CC cerut separat: mereu inițiator (no delay)
                    ccIds.Add((int)(initiatorUserId ?? 0));
                }

                // Both resolvers read the assignees (user or step group) of the entered step.
                var listAssignees = await ResolveStepEmailRecipientsAsync(enteredStep);
                // This list only decides whether anything is sent, while the per-recipient
                // addresses come from listAssignees. The two can differ, because this one counts
                // every group assignee whereas listAssignees keeps only those without a Decision.
                var listEmails = await ResolveCurrentStepAssigneesEmailsAsync(enteredStep);

                // In development, both lists are replaced by a single test recipient, so real
                // assignees never receive the notice.
                if (OnDevelopment)
                {
                    listAssignees = new List<StepEmailRecipient>
            {
                new StepEmailRecipient(1, "dev.recipient@example.com")
            };
                    listEmails = new List<string> { "dev.recipient@example.com" };
                }

                // An empty list stops the run before the template lookup.
                if (listEmails.Count == 0)
                {
                    notification.Details += "\n[SKIP] Lista de email-uri este goală.";
                    notification.Status = StatusEnum.Revised;
                    notification.UpdateDate = OraRomaniei();
                    await notification.SaveAsync(dmsSettings);
                    return;
                }

                // The template is found by the unit and the module setup id; without one, the run
                // is logged as needing action and stops.
                DmsNotification notif = await DmsNotification.GetIdAsync(dmsSettings, unitId, moduleSetup.Id);
                if (notif == null)
                {
                    notification.Details += "\n[ACTION-REQUIRED] Template-ul lipsește.";
                    notification.Status = StatusEnum.Revised;
                    notification.UpdateDate = OraRomaniei();
                    await notification.SaveAsync(dmsSettings);
                    return;
                }

                // The register number comes from the step itself, else from its folder, else from
                // an empty string. SingleAsync throws when the folder is missing.
                string registerNumber = enteredStep.RegisterNumber
                    ?? (await _dmsDB.DmsFilesFolders
                        .AsNoTracking()
                        .Where(f => f.Id == enteredStep.FileFolderId)
                        .Select(f => f.RegisterNumber)
                        .SingleAsync())
                    ?? "";

                string? stepOutgoingNumber = null;

                // Fills the placeholders of the general body, which is used only in the scheduled
                // job payload. The outgoing-number placeholder is replaced with an empty string,
                // because stepOutgoingNumber is null here.
                string strBody = notif.Body;
                strBody = strBody.Replace("##FIELD:RegisterNumber##", registerNumber);
                strBody = strBody.Replace("##FIELD:OutgoingNumber##", stepOutgoingNumber ?? "");

                // Collects every file with a storage URL under the registered root, with no
                // category filter; this list decides only whether the notice goes out.
                var filesToAttach = await GetAllFilesToAttachAsync(enteredStep.FileFolderId, unitId);

                string? folderName = null;

                // The notice goes out only when the dossier has files to attach.
                switch (filesToAttach)
                {
                    // The property pattern matches only a list with at least one item; an empty
                    // list goes to default.
                    case { Count: > 0 }:
                        folderName = await DmsFilesFolder.NameFolderAsync(dmsSettings, unitId, enteredStep.FileFolderId);

                        // The step name and folder name are inserted into the subject as they are,
                        // without encoding.
                        string subjectLine = $"Ați primit pas \"{stepName}\" pentru dosar: {folderName}";
                        string subjectLineCC = $"S-a trimis pas \"{stepName}\" pentru dosar: {folderName}";

                        // attachments (chain + bbox)
                        var filesToAttach2 = await GetFilesToAttachAsync(
                            enteredStep.FileFolderId,
                            notif.NotificationAttachmentCategories.Select(c => c.CategoryId).ToList(),
                            unitId);

                        // The attachments use the template's categories, or all files when the
                        // template lists none. BuildAttachmentsAsync then applies its count and
                        // size caps.
                        var attachments = await BuildAttachmentsAsync(filesToAttach2);
                        var includesAttachments = attachments.Count > 0;

                        // -------- LINK UI: direct spre revizie condițională
                        string reviewLink = BuildWorkflowRespondLink(enteredStep.FileFolderId);

                        // Only the register-number placeholder is filled in the body for
                        // assignees.
                        string strBodyA = notif.BodyAssigned;
                        strBodyA = strBodyA.Replace("##FIELD:RegisterNumber##", registerNumber);

                        // Scheduling needs a setting whose Delay is greater than 0. A null setting
                        // (SQL scope), a null Delay or a Delay of 0 all send at once.
                        bool shouldSchedule = stepSetting?.Delay != null && stepSetting.Delay.Value > 0;

                        // No-delay: trimite ACUM
                        if (!shouldSchedule)
                        {
                            // Each recipient receives a separate message carrying the same
                            // attachment byte arrays.
                            foreach (var recp in listAssignees)
                            {
                                var email = recp.Email?.Trim();
                                // Blank addresses and addresses without '@' are skipped silently,
                                // without a trace entry.
                                if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
                                    continue;

                                // destinatar != inițiator => token/link marca replyAllowed=true
                                bool recipientIsNotInitiator =
                                    !recp.UserId.HasValue ||
                                    !initiatorUserId.HasValue ||
                                    recp.UserId.Value != initiatorUserId.Value;

                                string recipientBodyHtml = strBodyA;

                                // Only recipients with a user id who are not the initiator get a
                                // personal link. Each such recipient gets a new single-use token
                                // row, and the actor is recorded as 0 when unknown. The token row
                                // is saved even when no base URL is available and the link comes
                                // back empty.
                                if (recipientIsNotInitiator && recp.UserId.HasValue)
                                {
                                    string personalActionLink = BuildPublicWorkflowActionLink(await CreatePublicWorkflowTokenAsync(
                                        unitId,
                                        enteredStep.FileFolderId,
                                        enteredStep.Id,
                                        actorUserId ?? 0,
                                        recp.UserId.Value
                                    ), clientPublicBaseUrl);

                                    if (!string.IsNullOrWhiteSpace(personalActionLink))
                                    {
                                        recipientBodyHtml += $@"
<hr />
<p style=""margin:12px 0 8px 0;"">
  <a href=""{personalActionLink}"" style=""color:white;background-color:#206BCB;padding:6px 12px;border-radius:6px;font-weight:700;font-size:14px;font-family:'Segoe UI',sans-serif"">
                        Acţiuni personale
                    </a>
</p>";
                                    }
                                }

                                // Empty button text and URL mean the layout has no button; the
                                // personal link, when present, is already inside the body.
                                string assignedBody = BuildModernEmailHtml(
                                    $"Ați primit pasul „{stepName}”",
                                    recipientBodyHtml,
                                    "",
                                    ""
                                );

                                // CC recomandat: inițiatorul (opțional)
                                var ccAssigned = new List<string>();

                                var initiatorEmail = await _dmsDB.DmsUsers
                                    .AsNoTracking()
                                    .Where(u => u.Id == initiatorUserId)
                                    .Select(u => u.Email)
                                    .FirstOrDefaultAsync();

                                if (!string.IsNullOrWhiteSpace(initiatorEmail))
                                {
                                    var ic = initiatorEmail.Trim();
                                    if (ic.Contains("@")) ccAssigned.Add(ic);
                                }

                                // A send failure throws into the catch block, so recipients after
                                // the failing one get no message and the run is logged as Error.
                                await SendEmailLikeDmsAsync(
                                    unitId,
                                    email,
                                    subjectLine,
                                    assignedBody,
                                    attachments: attachments
                                );
                            }
                        }
                        else
                        {
                            // Dacă pasul (sau configul) are delay > 0 -> programăm job
                            var runAt = OraRomaniei().AddMinutes(stepSetting.Delay.Value);

                            // The run time is now plus Delay minutes, so a Delay of 30 runs half
                            // an hour later. The payload carries the raw, unwrapped bodies, the
                            // recipient list and the CC ids, not the attachment bytes.
                            var jobPayload = new EmailJobPayload
                            {
                                UnitId = unitId,
                                NotificationCode = "InstantiereWorkflow",
                                EntityName = "DmsFilesSteps",
                                StepId = enteredStep.Id,
                                FileFolderId = enteredStep.FileFolderId,

                                Subject = subjectLine,
                                BodyHtml = strBody,
                                BodyAssignedHtml = strBodyA,

                                Recipients = listAssignees,

                                CcEmails = ccIds.Distinct().ToList(),
                                ExtraCcEmails = null,

                                ActionUserId = actorUserId,

                                SkipIfLastTriggerDateNotNull = true,

                                UseBbox = false,
                                BboxCategoryIds = null,

                                UseRegistratura = true,
                                RegistraturaFirstFileFolderId = enteredStep.FileFolderId
                            };

                            // The returned job id is written to the trace so the scheduled send
                            // can be matched to this run.
                            var jobId = await DmsNotification.ScheduleEmailJobAsync(
                                dmsSettings,
                                unitId,
                                runAt,
                                jobPayload
                            );

                            // LastTriggerDate is set only on this scheduled path; the payload's
                            // SkipIfLastTriggerDateNotNull flag is sent along with the job.
                            notification.LastTriggerDate = OraRomaniei();
                            notification.UpdateDate = OraRomaniei();
                            notification.Details += $"\n[JOB] EmailJobAsync programat. (JobId={jobId}, RunAt={runAt:dd.MM.yyyy HH:mm:ss zzz}, StepId={enteredStep.Id}, FileFolderId={enteredStep.FileFolderId}, DelayMinutes={stepSetting.Delay.Value})";
                            notification.Status = StatusEnum.Revised;
                            await notification.SaveAsync(dmsSettings);
                        }

                        // Leaving the switch reaches the common save below, so the scheduled path
                        // saves the row twice.
                        break;

                    // With no files under the root folder, no message is sent and no job is
                    // scheduled; the row is saved by the common save below.
                    default:
                        notification.Details += "\nNu am găsit fișiere pentru atașamente.";
                        notification.Status = StatusEnum.Revised;
                        notification.UpdateDate = OraRomaniei();
                        break;
                }

                // A successful send also ends as Revised, the same status as a skip, so only the
                // Details text tells the two apart.
                notification.UpdateDate = OraRomaniei();
                notification.Status = StatusEnum.Revised;
                await notification.SaveAsync(dmsSettings);
            }
            catch (Exception ex)
            {
                // The error text is appended without a leading newline, unlike the other trace
                // entries.
                notification.Status = StatusEnum.Error;
                notification.Details += $"Eroare la SendEmailOnStepEntered: {ex.Message}";
                notification.UpdateDate = OraRomaniei();
                await notification.SaveAsync(dmsSettings);

                // A bare throw keeps the original stack trace, so the caller still sees the
                // failure after it has been logged.
                throw;
            }
        }

        /// <summary>
        /// Fills the email data from the step first and the folder second. The entry date falls
        /// back to the current Romanian time, while fields not set here keep their "-" defaults and
        /// an empty attachment list. SingleAsync throws when the folder is missing.
        /// </summary>
        private async Task<EnterStepEmailData> BuildEnterStepEmailDataAsync(int unitId, DmsFilesStep step, string folderName)
        {
            var folder = await _dmsDB.DmsFilesFolders.AsNoTracking().Where(a => a.Id == step.FileFolderId).SingleAsync();
            return new EnterStepEmailData
            {
                UnitId = unitId,
                FileFolderId = step.FileFolderId,

                OutgoingNumber = folder.OutgoingNumber,
                EntryDate = step.EntryDate ?? folder.EntryDate ?? OraRomaniei(),
                DeadlineDate = step.DeadlineDate ?? folder.Deadline,
                Indications = step.Indications ?? folder.Indications,
                Observations = step.Observations ?? folder.Observations,
                PreviousStepComment = null,
            };
        }
        /// <summary>
        /// Renders the entered-step details as an HTML fragment. Every free-text field is
        /// HTML-encoded, and blank optional values show a dash. The attachment section lists file
        /// names only.
        /// </summary>
        private string BuildEnterStepBodyHtml(EnterStepEmailData d, string stepName, string replyLink)
        {
            // A missing deadline shows "-" instead of a formatted date.
            string deadlineStr = d.DeadlineDate.HasValue ? FormatDtForEmail(d.DeadlineDate.Value) : "-";
            string attachBlock = d.AttachFiles.Count > 0
                ? "<ul>" + string.Join("", d.AttachFiles.Select(f => $"<li>{System.Net.WebUtility.HtmlEncode(f.FileName)}</li>")) + "</ul>"
                : "<i>Nu există fișiere de atașat.</i>";

            // Encoding happens before "\n" becomes "<br/>", so the inserted tags are not
            // themselves escaped. A "\r\n" line ending keeps its '\r'.
            string prevCommentBlock = string.IsNullOrWhiteSpace(d.PreviousStepComment)
                ? "<i>-</i>"
                : System.Net.WebUtility.HtmlEncode(d.PreviousStepComment).Replace("\n", "<br/>");

            string indicationsHtml = string.IsNullOrWhiteSpace(d.Indications)
                ? "<i>-</i>"
                : System.Net.WebUtility.HtmlEncode(d.Indications).Replace("\n", "<br/>");

            string observationsHtml = string.IsNullOrWhiteSpace(d.Observations)
                ? "<i>-</i>"
                : System.Net.WebUtility.HtmlEncode(d.Observations).Replace("\n", "<br/>");

            // The outgoing number shows a plain dash when blank, unlike the italic dash used for
            // the text blocks.
            string outgoingNumberHtml = string.IsNullOrWhiteSpace(d.OutgoingNumber)
                ? "-"
                : System.Net.WebUtility.HtmlEncode(d.OutgoingNumber);

            // The dates go through FormatDtForEmail and need no encoding; all other interpolated
            // values are encoded.
            string bodyHtml = $@"
            <p>Ați primit un pas nou în fluxul de lucru.</p>

            <table cellpadding=""0"" cellspacing=""0"" style=""width:100%; border-collapse:collapse;"">
              <tr>
                <td style=""padding:6px 0; width:220px;"">📁 <b>Dosar:</b></td>
                <td style=""padding:6px 0;"">{System.Net.WebUtility.HtmlEncode(d.FolderName)}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">➡️ <b>Pas:</b></td>
                <td style=""padding:6px 0;"">{System.Net.WebUtility.HtmlEncode(stepName)}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">🧾 <b>Nr. înregistrare:</b></td>
                <td style=""padding:6px 0;"">{System.Net.WebUtility.HtmlEncode(d.RegisterNumber)}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">👤 <b>Inițiator flux:</b></td>
                <td style=""padding:6px 0;"">{System.Net.WebUtility.HtmlEncode(d.Initiator ?? "-")}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">🧑‍💼 <b>Petent:</b></td>
                <td style=""padding:6px 0;"">{System.Net.WebUtility.HtmlEncode(d.Petent)}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">📅 <b>Data intrării:</b></td>
                <td style=""padding:6px 0;"">{FormatDtForEmail(d.EntryDate)}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">⏰ <b>Termen limită:</b></td>
                <td style=""padding:6px 0;"">{deadlineStr}</td>
              </tr>

              <tr>
                <td style=""padding:6px 0;"">📤 <b>Nr. ieșire petent:</b></td>
                <td style=""padding:6px 0;"">{outgoingNumberHtml}</td>
              </tr>
            </table>

            <hr/>
            <p>📝 <b>Indicații:</b>{indicationsHtml}</p>
            <p>🗒️ <b>Observații:</b>{observationsHtml}</p>

            <hr/>
            <p>💬 <b>Comentariu pas anterior:</b>{prevCommentBlock}</p>

            <hr/>
            <p>📎 <b>Fișiere atașate:</b></p>
            {attachBlock}
            ";

            return bodyHtml;
        }

        // ---------------------------
        // Asignatari (utilizatori)
        // ---------------------------
        private async Task<List<string>> ResolveCurrentStepAssigneesEmailsAsync(DmsFilesStep step)
        {
            // The set merges the step's own user with every assignee of its group, whatever their
            // Decision. For example, UserId 5 and group members 5 and 8 give {5, 8}. Ids of 0 or
            // below are ignored.
            var userIds = new HashSet<int>();

            if (step.UserId.HasValue && step.UserId.Value > 0)
                userIds.Add(step.UserId.Value);

            if (step.StepGroupId.HasValue && step.StepGroupId.Value > 0)
            {
                var ids = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => a.StepGroupId == step.StepGroupId.Value)
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToListAsync();

                foreach (var id in ids)
                    if (id > 0) userIds.Add(id);
            }

            // With no ids, the address lookup is not run.
            if (userIds.Count == 0)
                return new List<string>();

            return await GetUserEmailsAsync(userIds);
        }

        /// <summary>
        /// Finds the registered root of the flow, gathers every current folder under it, and
        /// collects the distinct file ids linked to those folders. The file's Url serves as its
        /// storage key, and a missing name becomes "file_&lt;id&gt;", so file 17 with no name gives
        /// "file_17". Files with a blank Url are dropped.
        /// </summary>
        private async Task<List<(string FileName, string StorageKey, string? ContentType)>> GetAllFilesToAttachAsync(int anyFileFolderIdInFlow, int unitId)
        {
            // BBOX
            var registeredRootId = await GetRegisteredSystemRootAsync(anyFileFolderIdInFlow);

            var folderIds = await GetAllCurrentFileFolderIdsUnderFolderAsync(registeredRootId);

            var fileIds = await (from fff in _dmsDB.DmsFilesFolders
                                 join link in _dmsDB.DmsFilesFolderFiles on fff.Id equals link.FileFolderId
                                 where folderIds.Contains(fff.Id)
                                 select link.FileId)
                .Distinct()
                .ToListAsync();

            var filesMeta = await _dmsDB.DmsFiles
                .Where(f => fileIds.Contains(f.Id))
                .Select(f => new { f.Id, f.Name, f.Url, f.Type })
                .ToListAsync();

            return filesMeta.Select(x => (x.Name ?? $"file_{x.Id}", x.Url ?? "", (string?)x.Type))
                            .Where(x => !string.IsNullOrWhiteSpace(x.Item2))
                            .ToList();
        }

        /// <summary>
        /// Reads each blob and keeps at most 15 attachments and at most 20 MiB (20,971,520 bytes)
        /// in total. The loop stops at the first file that would exceed the total, without trying
        /// smaller files after it. For example, files of 8, 10 and 5 MiB keep the first two (18
        /// MiB), and the third would make 23 MiB. Empty or unreadable blobs are skipped and count
        /// toward neither limit.
        /// </summary>
        private async Task<List<(string FileName, string ContentType, byte[] Content)>> BuildAttachmentsAsync(
            List<(string FileName, string StorageKey, string? ContentType)> files)
        {
            const int maxAttachments = 15;
            const long maxTotalBytes = 20L * 1024 * 1024;

            long total = 0;
            var attachments = new List<(string FileName, string ContentType, byte[] Content)>();
            // Storage keys are compared case-insensitively, so keys that differ only in case are
            // read once. Every list entry that uses a key is still attached again, up to the caps.
            var blobCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                // The count cap is checked before reading, so no blob is downloaded once 15
                // attachments are held.
                if (attachments.Count >= maxAttachments)
                    break;

                if (!blobCache.TryGetValue(file.StorageKey, out var bytes))
                {
                    // A null read becomes an empty array and is cached, so a missing blob is not
                    // fetched a second time.
                    bytes = await _azureBlobService.ReadBlobInByteArray(file.StorageKey) ?? Array.Empty<byte>();
                    blobCache[file.StorageKey] = bytes;
                }

                if (bytes.Length == 0)
                    continue;

                if (total + bytes.Length > maxTotalBytes)
                    break;

                total += bytes.Length;
                var safeName = SafeFileName(file.FileName);
                var contentType = GuessContentType(safeName, file.ContentType);
                // The sanitized name picks the content type when no usable stored type exists.
                attachments.Add((safeName, contentType, bytes));
            }

            return attachments;
        }

        /// <summary>
        /// Returns the user ids and addresses to mail. For a group step, these are the group
        /// assignees that have no Decision yet; otherwise, the step's own user. Unlike the other
        /// resolver, any group id that has a value takes the group path, including 0.
        /// </summary>
        private async Task<List<StepEmailRecipient>> ResolveStepEmailRecipientsAsync(DmsFilesStep step)
        {
            List<int> userIds;

            if (step.StepGroupId.HasValue)
            {
                userIds = await _dmsDB.DmsStepGroupAssignees
                    .Where(a => a.StepGroupId == step.StepGroupId.Value && a.Decision == null)
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToListAsync();
            }
            else
            {
                userIds = step.UserId.HasValue
                    ? new List<int> { step.UserId.Value }
                    : new List<int>();
            }

            // The folder's unit selects which directory users and persons are loaded; SingleAsync
            // throws when the folder is missing.
            var folder = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == step.FileFolderId)
                .Select(f => f.UnitId)
                .SingleAsync();

            var users = await _authDirectory.GetUsersAsync(folder);
            var persons = await _authDirectory.GetPersonsAsync(folder);

            // Users are matched to persons in memory by PersonId, so a user without a person
            // record drops out. Addresses must contain '@' and are trimmed.
            return users
                .Join(persons,
                      user => user.PersonId,
                      person => (int?)person.Id,
                      (user, person) => new { user, person })
                .Where(a => userIds.Contains(a.user.Id))
                .Select(a => new { a.user.Id, a.person.EmailAddress })
                .Where(r => !string.IsNullOrWhiteSpace(r.EmailAddress) && r.EmailAddress.Contains("@"))
                .Select(r => new StepEmailRecipient(r.Id, r.EmailAddress.Trim()))
                .ToList();
        }

        // ---------------------------
        // Attachments: BBOX + Registratura chain
        // ---------------------------
        private async Task<List<(string FileName, string StorageKey, string? ContentType)>> GetFilesToAttachAsync(
    int anyFileFolderIdInFlow,
    List<int> categoryIds,
    int unitId)
        {
            // Găsim rocada EXACTĂ a dosarului registru (cum e în DB).
            var registeredRootId = await GetRegisteredSystemRootAsync(anyFileFolderIdInFlow);

            // Uses the same root and folder set as GetAllFilesToAttachAsync, but filters in the
            // query for a non-empty Url. With a null or empty category list, every file is
            // returned; otherwise a file must have at least one matching category row.
            var folderIds = await GetAllCurrentFileFolderIdsUnderFolderAsync(registeredRootId);

            var q =
                from f in _dmsDB.DmsFiles
                join link in _dmsDB.DmsFilesFolderFiles on f.Id equals link.FileId
                where folderIds.Contains(link.FileFolderId)
                      && f.Url != null
                      && f.Url != ""
                select new { f.Id, f.Name, f.Url, f.Type };

            if (categoryIds != null && categoryIds.Count > 0)
            {
                q =
                    from f in q
                    let hasCat = _dmsDB.DmsFileInfoCategories.Any(c => c.FileId == f.Id && categoryIds.Contains(c.CategoryId))
                    where hasCat
                    select f;
            }

            // Distinct runs over id, name, Url and type, so a file linked from several folders is
            // returned once.
            var res = await q.Distinct().ToListAsync();

            // The null-forgiving operator rests on the query's Url filter above.
            return res.Select(x => (x.Name ?? $"file_{x.Id}", x.Url!, (string?)x.Type)).ToList();
        }

        /// <summary>
        /// Creates a random raw token and stores only its SHA-256 hex hash. The raw token is
        /// returned for the link and is not kept by this code. Each row allows a single use and
        /// both action types.
        /// </summary>
        private async Task<string> CreatePublicWorkflowTokenAsync(
            int unitId,
            int fileFolderId,
            int filesStepId,
            int createdByUserId,
            int? recipientUserId = null)
        {
            string rawToken = PublicToken.GenerateRawToken(32);
            string tokenHash = PublicToken.Sha256Hex(rawToken);

            var action = new DmsPublicWorkflowAction
            {
                UnitId = unitId,
                TokenHash = tokenHash,
                FileFolderId = fileFolderId,
                FilesStepId = filesStepId,
                AllowedActions = "both",
                MaxUses = 1,
                UsedCount = 0,
                CreatedByUserId = createdByUserId,
                RecipientUserId = recipientUserId,
                CreatedAt = OraRomaniei()
            };

            _dmsDB.DmsPublicWorkflowActions.Add(action);
            // This saves every pending change tracked by the shared context, not only the new
            // token row, and runs once for each token created.
            await ((IDbContext)_dmsDB).Instance.SaveChangesAsync();

            return rawToken;
        }

        private string BuildPublicWorkflowActionLink(string rawToken, string? clientPublicBaseUrl = null)
        {
            // A caller-supplied base URL wins after trimming spaces and trailing slashes;
            // otherwise the configured public base URL is resolved.
            var baseUrl = string.IsNullOrWhiteSpace(clientPublicBaseUrl)
                ? ResolveClientPublicBaseUrl()
                : clientPublicBaseUrl.Trim().TrimEnd('/');

            if (string.IsNullOrWhiteSpace(baseUrl))
                return "";

            // The token is percent-escaped, and an empty string is returned when there is no base
            // URL, so the caller can leave out the button.
            return $"{baseUrl}/#/public/workflow/{Uri.EscapeDataString(rawToken)}";
        }

        private static readonly HashSet<string> AllowedRecipientTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "initiator",
            "registratura_petent",
            "all_in_flow",
            "next_step",
        };

        /// <summary>In development every notice goes to one test address (AppSettings:OnDevelopment).</summary>
        private bool OnDevelopment => _configuration.GetValue<bool>("AppSettings:OnDevelopment");

        /// <summary>
        /// UserId may be null, and such a recipient never receives a personal action link.
        /// </summary>
        private sealed record StepEmailRecipient(int? UserId, string Email);

        private sealed partial class EnterStepEmailData
        {
            /// <summary>
            /// The "-" defaults let the body show a dash for any field that is never filled in.
            /// </summary>
            public string FolderName { get; set; } = "-";
            public string RegisterNumber { get; set; } = "-";
            public string Initiator { get; set; } = "-";
            public string Petent { get; set; } = "-";
            /// <summary>
            /// Starts as an empty list, so the attachment count is zero unless files are assigned.
            /// </summary>
            public List<(string FileName, string StorageKey, string? ContentType)> AttachFiles { get; set; } = new();
            public int UnitId { get; set; }
            public int FileFolderId { get; set; }

            public string? OutgoingNumber { get; set; }
            public DateTime EntryDate { get; set; }
            public DateTime? DeadlineDate { get; set; }
            public string? Indications { get; set; }
            public string? Observations { get; set; }
            public string? PreviousStepComment { get; set; }
        }
    }
}
