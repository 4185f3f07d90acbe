/*
 * Sends an "entered step" notification e-mail to each active cartable user of a workflow step and
 * logs every send attempt. SendEmailToCartableUsersAsync first resolves recipients through
 * GetStepEmailRecipientsAsync, which goes from cartable user to person to directory work e-mail.
 * It then gathers the message values through BuildEnterStepEmailDataAsync: register number,
 * initiator name, petent names and the folder's attachment links. Both lookups share _context and
 * finish before any send starts. Sends then run concurrently, one per address, and share a lock
 * guarding the change tracker while log rows are added; all rows are saved together at the end.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        private sealed partial class EnterStepEmailData
        {
            /// <summary>
            /// Each text field starts as "-", and the builder falls back to "-" in several places,
            /// so a missing value shows as a dash.
            /// </summary>
            public string FolderName { get; set; } = "-";
            public string RegisterNumber { get; set; } = "-";
            public string Initiator { get; set; } = "-";
            public string Petent { get; set; } = "-";
            /// <summary>
            /// Each tuple holds a display name, a download URL and a content type, with at most one
            /// entry per display name.
            /// </summary>
            public List<(string FileName, string FileUrl, string ContentType)> AttachFiles { get; set; } = new();
        }

        /// <summary>
        /// UserId receives the person id looked up in GetStepEmailRecipientsAsync, and that value
        /// ends up in RecipientUserId of the e-mail log.
        /// </summary>
        private sealed record StepEmailRecipient(int? UserId, string Email);

        /// <summary>
        /// Builds the values the enter-step message shows; most missing rows lead to "-", "—" or a
        /// placeholder text rather than an exception.
        /// </summary>
        private async Task<EnterStepEmailData> BuildEnterStepEmailDataAsync(int unitId, DmsFilesStep step, string folderName)
        {
            //  ========= register_number =========
            var register_number = await (from w in _context.TblWorkflowHistories.AsNoTracking()
                                         where w.RootDmsFilesStepId == step.DmsFilesStepId && w.DmsFilesStepId == step.DmsFilesStepId
                                         select w.RegisterNumber ?? "-"
                                        ).FirstOrDefaultAsync();

            // ========= initiator (نام،  ایمیل) =========

            var initiatorUserId =
                    await _context.TblWorkflowProcesses
                    .Where(wp => wp.DmsFilesStepId == step.DmsFilesStepId)
                    .Select(wp => (int?)wp.DmsFilesStepInitiatorUserId)
                    .FirstOrDefaultAsync();
            // initiatorRes stays null when there is no process row, and later becomes "-". When a
            // process row exists but no name is found, a Persian not-found text is used instead.
            string? initiatorRes = null;
            if (initiatorUserId != null)
            {
                // Loads the whole directory user and person lists and joins them in memory,
                // matching user.PersonId to person Id. The name is the first and last name, each
                // trimmed, with the result trimmed again. A person with only a last name therefore
                // yields just that name.
                var directoryUsers = await GetAllDirectoryUsersAsync();
                var initiatorUsers = directoryUsers.Where(u => u.Id == initiatorUserId.Value);
                var directoryPersons = await GetAllDirectoryPersonsAsync();

                var initiatorName = initiatorUsers
                                        .Join(directoryPersons,
                                              u => u.PersonId,
                                              p => (int?)p.Id,
                                              (u, p) => ((p.FirstName ?? "").Trim() + " " + (p.LastName ?? "").Trim()).Trim())
                                        .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(initiatorName)) 
                    initiatorRes = initiatorName;
                else
                    initiatorRes =  "نام پیدا نشد یا ایمیل در دسترس نبود.";
            }



            //  ========= petent =========

            var new_file_name = $"{register_number}.pdf"; 
            // register_number is null when no history row matched; new_file_name is then ".pdf".
            // parsed.first becomes the RegisterNumber shown in the mail.
            var parsed = new Util().ParseRegisterNumberParts(register_number);
            var roleSignatory = await _context.TblCartableUsers
                                              .AsNoTracking()
                                              .Where(x => x.DmsFilesStepId == step.DmsFilesStepId
                                                       && (x.WfTypeParam ?? "") == DmsConstants.wfTypeParam35
                                                       && x.IsActive != false)
                                              .Select(x => (int?)x.FlowTypeRoleId)
                                              .FirstOrDefaultAsync();

              // Takes the single file of the step's folder with the highest SortOrder among rows
              // of the blob-storage table with the given file type and status. The same filter is
              // reused below for the attachments.
              var petentModel = await _context.TblFiles
                                     .Join(_context.CommonFilesTypes, f => f.CommonFilesTypeId, g => g.CommonFilesTypeId, (f, g) => new { f, g })
                                     .Where(x => x.f.TableName == DmsConstants.BlobStorageTable35
                                                  && x.f.FileFolderId == step.FileFolderId
                                                  && x.g.FileType == DmsConstants.c
                                                  && x.f.Status == DmsConstants.m)
                                     .OrderByDescending(x => x.f.SortOrder)
                                     .Select(x => new { fileName = x.f.FileName, persianName = x.f.FilePersianName, filePath = x.f.FilePath })
                                     .FirstOrDefaultAsync();

            var fileName = petentModel?.fileName ?? "";
            var filePersianNameRaw = (petentModel?.persianName ?? "").ToString();
            // When the Persian name contains "-", the register-number part from
            // splitNumberPersianDate is used. Otherwise Split returns the whole string, so the raw
            // name is kept unchanged.
            var filePersianName = filePersianNameRaw.Contains("-")
                                                ? LandeLor.Utilities.Tools.splitNumberPersianDate(filePersianNameRaw).register_number
                                                : filePersianNameRaw.Split("-")[0];

            var filePath = petentModel?.filePath;

            // fileName is never null here, so the branch depends on filePath and on what
            // splitNumberPersianDate returned. With no petent file an empty PetentDirectory is
            // built, and its default RegisterNumber drives the lookup below.
            var filePetent = (filePath != null && fileName != null && filePersianName != null) ?
                                new PetentDirectory
                                {
                                    RegisterNumber = filePersianName,
                                    File = "",
                                    FileName = fileName,
                                    FilePath = filePath
                                }
                                : new PetentDirectory()
                            ;


            if (filePetent != null)
            {
                    // Collects every petent row with that register number and joins the trimmed
                    // names with " و ". For example, "A" and "B" give "A و B", and no rows give
                    // "—".
                    var list = await _petentDirectory
                                      .AsNoTracking()
                                      .Where(x => x.RegisterNumber == filePetent.RegisterNumber)
                                      .Select(x => x.Petent)
                                      .ToListAsync();
                    var petent = list.Count > 0 ? string.Join(" و ", list.Select(x => x.Trim())) : "—";


                    // ========= لیست فایل‌های پیوست (بدون نام فایل تکراری) =========
                    var attachRows = await _context.TblFiles
                                           .Join(_context.CommonFilesTypes, f => f.CommonFilesTypeId, g => g.CommonFilesTypeId, (f, g) => new { f, g })
                                           .Where(x =>
                                                x.f.TableName == DmsConstants.BlobStorageTable35
                                                && x.f.FileFolderId == step.FileFolderId
                                                && x.g.FileType == DmsConstants.c
                                                && x.f.Status == DmsConstants.m
                                                && x.f.FileName != new_file_name)
                                           .OrderByDescending(x => x.f.FileRegDate)
                                           .Select(x => new { name = x.f.FileName, persianName = x.f.FilePersianName, path = x.f.FilePath, type = x.g.FileTitle })
                                           .ToListAsync();

                    // Rows arrive newest first by FileRegDate, so when display names collide
                    // case-insensitively only the newest file is kept. For example, two files both
                    // shown as "123" keep the later one. This relies on the Where running in order
                    // over the materialised list.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // جلوگیری از تکرار نام فایل
                    var filesList = attachRows
                                    .Select(x =>
                                    {
                                        var persianName = x.persianName ?? "";
                                        var displayName = persianName.Contains("-")
                                                            ? LandeLor.Utilities.Tools.splitNumberPersianDate(persianName).register_number
                                                            : persianName;

                                        // A trailing '/' is trimmed so the joined URL has a single
                                        // slash. If MainUrl is null, the URL starts directly with
                                        // "/DmsConfig".
                                        var baseUrl = _docxSettings.MainUrl?.TrimEnd('/');  
                                        var url = $"{baseUrl}/DmsConfig/OpenBlobStorageFilePath?filePath={x.path}";

                                        return new { Name = displayName, Url = url, Type = x.type };
                                    })
                                    .Where(f => seen.Add(f.Name ?? ""))
                                    .ToList();

                    // RegisterNumber comes from parsed.first, not from the petent file name. The
                    // content type falls back to application/octet-stream when the file type title
                    // is blank.
                    return new EnterStepEmailData
                    {
                        FolderName = folderName ?? "-",
                        RegisterNumber = parsed.first,
                        Initiator = initiatorRes ?? "-",
                        Petent = petent,
                        AttachFiles = filesList
                                  .Where(u => !string.IsNullOrWhiteSpace(u.Url))
                                  .Select(u => (u.Name, u.Url, string.IsNullOrWhiteSpace(u.Type) ? "application/octet-stream" : u.Type))
                                  .ToList()
                    };
                }
            else
                {
                        return new EnterStepEmailData
                        {
                            FolderName = folderName ?? "-",
                            RegisterNumber = parsed.first,
                            Initiator = initiatorRes ?? "-",
                            Petent = "-",
                            AttachFiles = new()
                        };
            }
        }
        /// <summary>
        /// Collects the e-mail addresses of the active cartable users of this step.
        /// </summary>
        private async Task<List<StepEmailRecipient>> GetStepEmailRecipientsAsync(int unitId, DmsFilesStep step)
        {
            // IsActive != false treats null as active. This query runs synchronously, unlike the
            // others.
            var user = _context.TblCartableUsers
                               .AsNoTracking()
                               .Where(tcu => tcu.DmsFilesStepId == step.DmsFilesStepId && tcu.IsActive != false
                                       )
                               .Select(tcu => tcu.UserId)
                               .ToList();
                
            var result = new List<StepEmailRecipient>();

            if (user == null || user.Count == 0)
                return result;

            // Distinct makes a user with several cartable rows for the step yield only one
            // recipient.
            var distinctIds = user.Distinct().ToList();

            foreach (var uid in distinctIds)
            {
                // Runs one TblUsers query per id. An id with no user row gives PersonId 0, which
                // is passed to GetDirectoryUser unchanged.
                var users = await _context.TblUsers
                    .AsNoTracking()
                    .Where(ur => ur.UserId == uid)
                    .Select(ur => (int)ur.PersonId)
                    .FirstOrDefaultAsync();

                var personUser = await GetDirectoryUser(users);
                var addres = personUser?.WorkEmailAddress;
                // Users with no directory entry or a blank work address are dropped silently.
                if (personUser != null && !string.IsNullOrWhiteSpace(addres))
                {
                    result.Add(new StepEmailRecipient(users, addres));
                }

            }

            return result;
        }

        /// <summary>
        /// Sends the enter-step mail to every resolved address. The message data is built even when
        /// no recipient remains, and the method then returns without sending or saving anything.
        /// </summary>
        public async Task SendEmailToCartableUsersAsync(int unitId, DmsFilesStep step, string folderName)
        {
            // ===== 1) گیرنده‌ها از کارتابل =====
            var recipients = await GetStepEmailRecipientsAsync(unitId, step);
            var data = await BuildEnterStepEmailDataAsync(unitId, step, folderName);

            var targets = recipients
                    .Where(r => !string.IsNullOrWhiteSpace(r.Email))
                    .ToList();

            if (targets.Count == 0) return;

            // produce ordered pairs: (recipient, toAddress)
            var targetsWithAddress = targets
                .Where(r => !string.IsNullOrWhiteSpace(r.Email))
                .OrderBy(r => r.Email)
                .Select(r => new { Recipient = r, ToAddr = r.Email })
                .ToList();

            if (targetsWithAddress.Count == 0)
                return;

            // تعیین FromAddress
            var globalSendMailConfig = await _context.TblSendMailConfigs
                .AsNoTracking()
                .Where(x => x.IsActive == true)
                .OrderByDescending(x => x.Priority ?? int.MaxValue)
                .ThenByDescending(x => x.WfTypeId)
                .ThenByDescending(x => x.FileId)
                .FirstOrDefaultAsync();
            // Active configs are sorted by Priority descending, with null counted as int.MaxValue,
            // so a null-priority row beats any set priority. Ties go to the larger WfTypeId, then
            // the larger FileId. The chosen PersonalID is the sender, otherwise a fixed fallback
            // address.
            var fromAddress = globalSendMailConfig?.PersonalID ?? "workflow.alerts@mail.example";

            // The tasks below can resume on different threads, and the shared context's change
            // tracker is not thread-safe. All adds to TblEmailLogs therefore go through this lock.
            var logLock = new object();

            // ارسال هم‌زمان به‌همه‌ی گیرنده‌ها
            var tasks = targetsWithAddress.Select(async item =>
            {
                var recipient = item.Recipient;
                var toAddress = item.ToAddr;
                // 1) موضوع و متن
                string jjSubject = DmsConstants.jj;
                string jjBody = DmsConstants.jj;
                string cc = DmsConstants.jj;

                // BuildEmailsAsync receives the jj constant as both subject and body defaults. If
                // the subject comes back equal to jj, a Persian default subject containing
                // data.RegisterNumber replaces it; the body is never replaced.
                var (subject, body) = await BuildEmailsAsync(data, "Enter", jjSubject, jjBody);
                if (subject == DmsConstants.jj)
                    subject = $"گردش پرونده {data.RegisterNumber} به کارتابل شما ارسال شد";

                // Each send goes to one address with no attachment and no CC. Addresses are not
                // deduplicated, so two users sharing a work address each get a mail and a log row.
                bool ok = await _lPostMailSender.sendMail(
                    toAddress,       // فقط همین کاربر
                    subject,         // موضوع واحد برای همین کاربر
                    body,            // بدنه واحد برای همین کاربر
                    "-1",           // NotificationID
                    "-1",           // fileID
                    null,           // پیوست خاص هر کاربر نداریم
                    null,   //CC
                    fromAddress,     // فرستنده‌ی سیستم
                    0
                );

                // A false return is still logged, as SendFailed.
                var logStatus = ok ? "SendOK (Enter)" : "SendFailed (Enter)";

                lock (logLock)
                {
                    // The logged FromAddress is SystemAccount, not fromAddress. CreateDate keeps
                    // only the date part, and CcEmail stores the jj constant.
                    _context.TblEmailLogs.Add(new TblEmailLog
                    {
                        RecipientUserId = recipient.UserId,                 // در صورت وجود
                        FileFolderId = step.FileFolderId,
                        DmsFilesStepId = step.DmsFilesStepId,
                        HookType = DmsConstants.wfHookIdEnterStep.ToString(),
                        Status = logStatus,
                        CreateDate = DateTime.Now.Date,
                        FromAddress = _authenticatorOptions.SystemAccount,
                        ToAddress = toAddress,
                        Subject = subject,
                        Body = body,
                        CcEmail = cc
                    });
                }
            });

            // WhenAll rethrows if any send throws. In that case SaveChangesAsync is skipped, and
            // none of the log rows added in this call are written.
            await Task.WhenAll(tasks);
            await _context.SaveChangesAsync();



        }
    }
}
