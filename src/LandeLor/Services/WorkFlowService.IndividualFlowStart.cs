/*
 * Registers a file or folder and starts a manual "individual" workflow on a clone of it, all
 * inside one serializable transaction. RegisterAndStartIndividualFlowAsync validates the petent
 * data, settles the category, draws a main register number and, where the category has an active
 * secondary register, a secondary one. It then names and creates the clone, attaches grouped
 * files, records deliverable categories and resolves assignees before handing off to
 * StartIndividualFlowForFileInternal. That method writes a placeholder template step, a "Started"
 * step, a step group with its assignees and the "In Progress" step. Participant notifications are
 * collected as callbacks and run only after the commit, and further processing is queued through
 * Hangfire.
 */
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Hangfire;
using System.Data;
using System.Threading.Channels;
using LandeLor.Authenticator;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        // Helpers pentru normalizare
        private static string? SafeSegment(string? s)
        {
            // Null, empty or whitespace input yields null, so BuildUnderscoreName drops the
            // segment entirely instead of emitting an empty part.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();

            // elimina caractere invalide Windows
            var invalid = Path.GetInvalidFileNameChars();
            // Removes every character returned by Path.GetInvalidFileNameChars for the platform
            // the service runs on.
            s = new string(s.Where(c => !invalid.Contains(c)).ToArray());

            // colapseaza spatii (inclusiv \n, \r, spatii multiple)
            s = s.Replace("\r", " ").Replace("\n", " ");
            while (s.Contains("  ")) s = s.Replace("  ", " ");

            // ca sa nu ramana _ la capete dupa “goluri”
            s = s.Trim('_', ' ');

            // Stripping can leave nothing (for example an input of only invalid characters), in
            // which case the segment is again reported as null.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// Example: parts ("A/B", null, " x  y ") become "AB", dropped, and "x y", joined as "AB_x
        /// y".
        /// </summary>
        private static string BuildUnderscoreName(params string?[] parts)
        {
            var cleaned = parts.Select(SafeSegment).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!);
            var name = string.Join("_", cleaned);

            // limita lungimea (FS name)
            if (name.Length > 150) name = name.Substring(0, 150).Trim('_', ' ');
            // The 150-character cut is followed by trimming underscores and spaces at the cut end,
            // so the result can be shorter than 150.
            return name;
        }

        /// <summary>
        /// Clones the folder through CloneToSystemAsync, reloads the clone by its new id and
        /// overwrites only its Name. Throws if the clone cannot be read back.
        /// </summary>
        public async Task<int> CloneWithCustomNameAsync(DmsFilesFolder original, string customName)
        {
            int clonedId = await CloneToSystemAsync(original.Id);

            var clonedFolder = await _dmsDB.DmsFilesFolders
                .FirstOrDefaultAsync(f => f.Id == clonedId);

            if (clonedFolder == null)
                throw new Exception("Folderul clonat nu a fost găsit.");

            clonedFolder.Name = customName;  // DOAR aici îi suprascriem
            // Saves through the same context instance on which RegisterAndStartIndividualFlowAsync
            // opened its transaction, so the rename is rolled back with everything else if that
            // transaction is not committed.
            await _dmsDB.Instance.SaveChangesAsync();

            return clonedId;
        }

        #region Metoda propusa pentru start flux individual (cu rationament preluat si adaptat din Metoda pentru Start Flux normal)
        /// <summary>
        /// Call order matters: validation and SendToStepOpenFlow run before any register number is
        /// drawn. Every later write (clone, deliverables, flow steps, registration) targets the
        /// clone id, not fileFolderId. Any exception before the commit leaves nothing persisted.
        /// </summary>
        public async Task<RegisterAndStartFlowResult> RegisterAndStartIndividualFlowAsync(
        int fileFolderId,
        int userId,
        int? departmentId,
        int? personId,
        string? tags,
        string? comments,
        PetentDataDTO petentData,
        List<IndividualAssigneeDTO>? assignees = null,
        string? advancePolicy = "any",
        int? categoryId = default,
        bool? sendEmailOnEnter = default)
        {
            // Serializable isolation covers all reads and writes up to CommitAsync below.
            // Disposing an uncommitted EF Core transaction rolls it back.
            var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                // The petent directory is scoped to the starting user's unit. Validate runs before
                // any write, so invalid petent data aborts the call with nothing saved.
                var petentDirectory = await PetentDirectory.LoadAsync(_authDirectory, await DirectoryUnitForUserAsync(userId));
                petentDirectory.Validate(petentData);
                // The grouped files returned here are attached to the clone later, once it exists.
                var groupedFiles = await SendToStepOpenFlow(fileFolderId, userId, petentData);

                var fileFolder = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(f => f.Id == fileFolderId);

                if (fileFolder == null)
                    throw new Exception("Fișierul sau folderul nu există.");

                // A category is assigned only when the folder has none and categoryId is supplied.
                // An existing category is never overwritten. All three branches load the Category
                // navigation so its abbreviation and Id can be read below.
                if (fileFolder.CategoryId == null)
                {
                    if (categoryId != null)
                    {
                        fileFolder.CategoryId = categoryId.Value;
                        // Persists the new foreign key before the reference is loaded from the
                        // database.
                        await _dmsDB.Instance.SaveChangesAsync();

                        await _dmsDB.Instance.Entry(fileFolder)
                            .Reference(f => f.Category)
                        .LoadAsync();
                    } else
                    {
                        await _dmsDB.Instance.Entry(fileFolder)
                            .Reference(f => f.Category)
                        .LoadAsync();
                    }
                }
                else
                {
                    await _dmsDB.Instance.Entry(fileFolder)
                    .Reference(f => f.Category)
                    .LoadAsync();
                }

                // Without a category, "N/A" is the abbreviation passed to numbering and folder
                // naming.
                var categoryAbbr = fileFolder.Category?.Abbreviation ?? "N/A";

                // 1. INREGISTRARE PRINCIPALA
                var (mainNumber, mainFormatted) = await _registrationService.GetNextRegisterNumber(fileFolder.UnitId!.Value, null, categoryAbbr);

                // 2. INREGISTRARE SECUNDARĂ
                DmsSecondaryRegister secondaryRegister = fileFolder.Category == null ? null : await _dmsDB.DmsSecondaryRegisters.FirstOrDefaultAsync(r => r.CategoryId == fileFolder.Category.Id && r.IsActive == true);
                // These defaults (0 and an empty string) remain when the category has no active
                // secondary register. In that case the returned SecondaryRegisterNumber is an
                // empty string.
                int secondaryNumber = 0;
                string secondaryFormatted = "";
                if (secondaryRegister != null)
                {
                    (secondaryNumber, secondaryFormatted) = await _registrationService.GetNextRegisterNumber(fileFolder.UnitId!.Value, secondaryRegister.Id, categoryAbbr);
                }

                // 3. FOLDER NAME
                string fileFolderNameSaved = BuildRegisterFolderName(mainNumber, OraRomaniei(), categoryAbbr, secondaryRegister != null ? secondaryNumber : null);

                // Build minimal final:
                // baseName + flowName + petent (or representative)
                var baseName = fileFolderNameSaved;
                // Fixed middle segment of the clone name.
                var flowName = "Flux individual";
                // Falls back to the representative, looked up as a "person", when the petent
                // itself does not resolve. If both are missing, the null is dropped from the name.
                var petentOrRepName =
                      petentDirectory.Resolve(petentData?.PetentType, petentData?.PetentId)?.Name
                      ?? petentDirectory.Resolve("person", petentData?.PetentRepresentativeId)?.Name;

                // Example: a register folder name "R", the flow segment and no resolvable petent
                // produce "R_Flux individual".
                var customName = BuildUnderscoreName(
                    baseName,
                    flowName,
                    petentOrRepName
                );

                // From here on, systemFolderId (the clone) is the flow root.
                var systemFolderId = await CloneWithCustomNameAsync(fileFolder!, customName);

                await AttachGroupedFilesAsync(systemFolderId, userId, groupedFiles);

                // Deliverables for this flow (multi-categorii, M:N).
                if (petentData?.DeliverableCategoryIds != null && petentData.DeliverableCategoryIds.Length > 0)
                {
                    // Drops non-positive ids and duplicates. For example, [3, 0, 3, 5] yields rows
                    // for categories 3 and 5 only.
                    var rows = petentData.DeliverableCategoryIds
                        .Where(cid => cid > 0)
                        .Distinct()
                        .Select(cid => new DmsFlowDeliverable
                        {
                            FileFolderId = systemFolderId,
                            CategoryId   = cid,
                            CreatedAt    = OraRomaniei(),
                        })
                        .ToList();

                    // Skips the save when filtering removed every id.
                    if (rows.Count > 0)
                    {
                        _dmsDB.DmsFlowDeliverables.AddRange(rows);
                        await _dmsDB.Instance.SaveChangesAsync();
                    }
                }

                List<int> resolvedUserIds;
                // An explicit assignee list wins. Otherwise the flow goes to personId, or to the
                // starter when personId is null.
                if (assignees != null && assignees.Count > 0)
                {
                    // Resolution can throw when a chosen department has no leader, which aborts
                    // the whole registration.
                    resolvedUserIds = (await ResolveAssigneesForIndividualAsync(assignees, userId)).ToList();
                }
                else
                {
                    var single = personId ?? userId;
                    resolvedUserIds = new List<int> { single };
                }

                // Receives the notification callback from StartIndividualFlowForFileInternal so
                // that emails are not sent for rows that might still roll back.
                var postCommitActions = new List<Func<Task>>();

                // An explicit sendEmailOnEnter takes precedence. Null falls back to the unit's
                // configured default.
                await StartIndividualFlowForFileInternal(
                    systemFolderId,
                    userId,
                    resolvedUserIds,
                    tags,
                    comments,
                    advancePolicy!,
                    postCommitActions,
                    // Manuala: respecta override-ul per-apel, altfel default-ul per unitate (Config.ManualFlowEmailApprovalDefault).
                    sendEmailOnEnter ?? await GetManualFlowEmailApprovalDefaultAsync(fileFolder.UnitId!.Value));

                // Register in DmsRegistered
                await _registrationService.RegisterFileAsync(
                    systemFolderId, petentData, false, false);

                // Flushes any remaining tracked changes before the commit.
                await _dmsDB.Instance.SaveChangesAsync();

                // Callbacks run after the commit. The notification callback catches its own
                // exceptions, so a failure there does not affect the returned result.
                await transaction.CommitAsync();
                // The collected notifications run once the rows are committed.
                foreach (var action in postCommitActions)
                    await action();

                // The base URL is resolved here and passed as a job argument, so the queued job
                // receives the value instead of resolving it when it runs.
                var clientPublicBaseUrl = ResolveClientPublicBaseUrl();
                BackgroundJob.Enqueue<WorkFlowService>(service =>
                    service.ProcessStartedFlowPostCommitAsync(systemFolderId, userId, true, clientPublicBaseUrl));

                // The registration label is read after the commit, from the registered clone.
                return new RegisterAndStartFlowResult
                {
                    Success = true,

                    MainRegisterNumber = mainFormatted,           // compat UI vechi
                    SecondaryRegisterNumber = secondaryFormatted, // compat UI vechi

                    FlowRootFileFolderId = systemFolderId,
                    RegistrationLabel = await _registrationService.GetRegistrationLabelAsync(systemFolderId),
                };
            } finally {
                // Reached on both success and failure; without a prior commit this discards every
                // change made in the call.
                transaction.Dispose();
            }
        }
        #endregion

        #region StartIndividualFlowCirculatory
        /// <summary>
        /// Citeste din Config valoarea default pentru SendEmailOnEnter a fluxurilor manuale in unitatea data.
        /// Returneaza false daca unitatea nu are un rand in Config.
        /// </summary>
        public async Task<bool> GetManualFlowEmailApprovalDefaultAsync(int unitId)
        {
            // Returns false when the unit has no Config row (FirstOrDefault of bool) and also when
            // the column is null, because of the "== true" comparison.
            return await _dmsDB.DmsConfigs
                .AsNoTracking()
                .Where(c => c.UnitId == unitId)
                .Select(c => c.ManualFlowEmailApprovalDefault == true)
                .FirstOrDefaultAsync();
        }

        // start flux individual in parallel
        public async Task<bool> StartIndividualFlowForFileInternal(int fileFolderId, int starterUserId, List<int> userIds, string? tags, string? comments, string advancePolicy, List<Func<Task>>? postCommitActions = null, bool sendEmailOnEnter = false)
        {
            // One timestamp is shared by the group, the assignees and the active step so they line
            // up exactly.
            var now = OraRomaniei();

            // A null list is treated as empty, and non-positive and duplicate ids are removed. The
            // flow is marked parallel only when more than one distinct user remains.
            var distinct = (userIds ?? new List<int>()).Where(x => x > 0).Distinct().ToList();
            var isParallel = distinct.Count > 1;

            // 0) We use this dummy step to satisfy the non-null constraint
            var dummyStep = new DmsFlowTamplateStep
            {
                Name = "Flux individual",
                OrderIndex = 1,
                SendEmailOnEnter = sendEmailOnEnter,
                StepType = "Individual",
                DepartmentId = null,
                PersonId = null,
                Tags = tags,
                Observations = "-",
                FlowTamplateId = null,
                IsParallel = isParallel,
                AdvancePolicy = string.IsNullOrWhiteSpace(advancePolicy) ? "any" : advancePolicy.Trim().ToLowerInvariant(),
                ReturnPolicy = "any",
                WasPersonManuallySelected = true,
            };
            // The placeholder template step is saved first because its generated Id is required by
            // the step rows and the group below.
            _dmsDB.DmsFlowTamplateSteps.Add(dummyStep);
            await _dmsDB.Instance.SaveChangesAsync();

            // The same key links the "Started" entry and the "In Progress" entry of this manual
            // flow.
            var manualKey = Guid.NewGuid();

            // 1. Record initial "Started"
            var startedStep = new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = dummyStep.Id, // Use valid ID, not NULL
                UserId = starterUserId,
                EntryDate = now.AddSeconds(-1),
                CompletionDate = now.AddSeconds(-1),
                Status = "Started",
                Comments = "Inițiere flux individual",
                ManualStepKey = manualKey,
            };
            _dmsDB.DmsFilesSteps.Add(startedStep);

            // 2. Parallel step group (even for a single user, to keep behavior consistent)
            var group = new DmsStepGroup
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = dummyStep.Id,
                Name = dummyStep.Name,
                EntryDate = now,
                Status = "In Progress"
            };
            _dmsDB.DmsStepGroups.Add(group);
            // Saved here so group.Id is generated before the assignee rows and the active step
            // reference it.
            await _dmsDB.Instance.SaveChangesAsync();

            // 3. Assignees for the group
            var rows = distinct.Select(uid => new DmsStepGroupAssignee
            {
                StepGroupId = group.Id,
                UserId = uid,
                AssignedAt = now,
                Status = "Assigned",
            }).ToList();
            // One assignee row is added per distinct user, even when there is only one.
            _dmsDB.DmsStepGroupAssignees.AddRange(rows);

            // 4. Active step
            var inProgressStep = new DmsFilesStep
            {
                FileFolderId = fileFolderId,
                FlowTamplateStepId = dummyStep.Id,
                StepGroupId = group.Id,
                UserId = null,
                EntryDate = now,
                Status = "In Progress",
                Comments = comments,
                Tags = tags,
                ManualStepKey = manualKey,
            };
            // The active step has no single UserId; the users responsible for it are the group's
            // assignee rows.
            _dmsDB.DmsFilesSteps.Add(inProgressStep);
            // Tags are recorded before the final save of this method, so they are written together
            // with the active step.
            await AddTagsForStepAsync(fileFolderId, tags);
            await _dmsDB.Instance.SaveChangesAsync();

            // 5. Background Job: Email notifications for each participant (1:1 email policy)
            Func<Task> notifyParticipants = async () =>
            {
                try
                {
                    var unit = await DirectoryUnitForUserAsync(distinct[0]);

                    string? serverId = null;
                    try
                    {
                        // A failed mapping lookup is ignored and the email then carries the local
                        // folder id as text.
                        var mapping = await Common.EnsureMapping(fileFolderId, _dmsDB);
                        serverId = mapping.RemoteRootId;
                    }
                    catch
                    {
                        // Mapping is optional for the email; without it the local id is used
                    }

                    // Each selected user gets an email, with all other participants in CC
                    foreach (var selectedUserId in distinct)
                    {
                        // Single() expects exactly one user back for the id.
                        var changedUser = await _authDirectory.GetUsersByIdsAsync(selectedUserId);

                        // One email is sent per participant, with the others in CC. For example,
                        // with users [4, 7, 9], the email for 7 has CC [4, 9].
                        BackgroundJob.Enqueue<IEmailTextService>(email =>
                        email.NotifyFlowStartedIndividuallyAsync(
                                FolderOrDocId: serverId ?? fileFolderId.ToString(),
                                ChangedUserId: changedUser.Single().Id,
                                CcUserIds: distinct.Where(uid => uid != changedUser.Single().Id).ToList()
                            )
                        );
                    }

                    // A single sync notification is sent for the new active step, covering all
                    // participants.
                    BackgroundJob.Enqueue<IClientSyncService>(s =>
                        s.NotifyStepCreatedAsync(inProgressStep.Id, distinct, true)
                    );
                }
                catch
                {
                }
            };

            // With a collector, notification waits for the caller's commit. Without one, it runs
            // immediately.
            if (postCommitActions != null)
                postCommitActions.Add(notifyParticipants);
            else
                await notifyParticipants();

            // Returns true whenever the method completes. Failures surface as exceptions instead.
            return true;
        }
        #endregion

        #region ResolveAssigneesForIndividual
        /// <summary>
        /// Builds the error message for departments without a leader. Ids not found in the unit are
        /// named "Departament indisponibil". One name produces the singular sentence, several
        /// produce the plural with names joined by ", ".
        /// </summary>
        private async Task<string> MissingDepartmentLeaderMessageAsync(
            int? unitId,
            IEnumerable<int> departmentIds)
        {
            var departments = await _authDirectory.GetDepartmentsAsync(unitId);
            var names = departmentIds
                .Distinct()
                .Select(id => departments.FirstOrDefault(department => department.Id == id)?.Name ?? "Departament indisponibil")
                .Select(name => $"„{name}”")
                .ToList();

            return names.Count == 1
                ? $"Departamentul {names[0]} nu are un lider definit."
                : $"Departamentele {string.Join(", ", names)} nu au un lider definit.";
        }

        /// <summary>
        /// Turns the assignee entries into user ids. Explicit persons are always taken, and
        /// leader-type department entries add that department's leader. Whole department membership
        /// is added only when no explicit person was chosen. The HashSet removes overlaps between
        /// these sources.
        /// </summary>
        private async Task<HashSet<int>> ResolveAssigneesForIndividualAsync(List<IndividualAssigneeDTO> src, int starterUserId)
        {
            var result = new HashSet<int>();

            // No assignees → starter's user is responsible
            if (src == null || src.Count == 0)
            {
                // An empty or null list resolves to the starter.
                result.Add(starterUserId);
                return result;
            }

            // 1) Direct persons
            var explicitPersonIds = src.Where(a => a.PersonId != null).Select(a => a.PersonId!.Value).Distinct().ToList();
            foreach (var personId in explicitPersonIds)
                result.Add(personId);

            // 2) If a department is selected for its leader -> take the leaders (Optimized N+1)
            var depIdsLeader = src
                .Where(a => a.PersonId == null && a.DepartmentId != null && IsLeaderAssignee(a))
                .Select(a => a.DepartmentId!.Value)
                .Distinct()
                .ToList();
            // The directory is fetched once for the starter's unit and filtered in memory for all
            // leader departments together.
            if (depIdsLeader.Count > 0)
            {
                var leaders = (await _authDirectory.GetUserDepartmentsAsync(
                    await DirectoryUnitForUserAsync(starterUserId)))
                    .Where(ud => ud.DepartmentId != null && depIdsLeader.Contains(ud.DepartmentId.Value) && ud.IsLeader == true)
                    .Select(ud => new { ud.DepartmentId, ud.UserId })
                    .ToList();

                // When a department has several leaders, the one with the lowest UserId is chosen.
                var resolvedLeaders = leaders
                    .Where(x => x.DepartmentId != null && x.UserId != null)
                    .GroupBy(x => x.DepartmentId!.Value)
                    .ToDictionary(
                        grp => grp.Key,
                        grp => grp.OrderBy(x => x.UserId).First().UserId!.Value);

                foreach (var leaderUserId in resolvedLeaders.Values)
                    result.Add(leaderUserId);

                // Leaders already added are irrelevant here: any requested department without a
                // leader throws, failing the whole resolution.
                var depIdsWithoutLeader = depIdsLeader.Where(id => !resolvedLeaders.ContainsKey(id)).ToList();
                if (depIdsWithoutLeader.Count > 0)
                    throw new Exception(await MissingDepartmentLeaderMessageAsync(await DirectoryUnitForUserAsync(starterUserId), depIdsWithoutLeader));
            }

            // 3) If specific people were selected, department members are not added.
            bool hasExplicitPersons = src.Any(a => a.PersonId != null);

            // Departments resolved through their leaders - excluded from the next block to avoid duplicated ids
            var leaderDepartmentIds = depIdsLeader.ToHashSet();

            // 4) Department-only (not leader) and no explicit person: take ALL members from the department
            var depIdsMembers = hasExplicitPersons
                ? new List<int>()  // If there are explicit people, we do not route globally by Department
                : src.Where(a => a.PersonId == null && a.DepartmentId != null && !IsLeaderAssignee(a))
                    .Select(a => a.DepartmentId!.Value)
                    .Where(departmentId => !leaderDepartmentIds.Contains(departmentId))
                    .Distinct()
                    .ToList();

            // Department entries already resolved through their leader are excluded, so the same
            // department is never expanded to all of its members as well.
            if (depIdsMembers.Count > 0)
            {
                // Takes every user of the starter's unit who belongs to any selected department,
                // regardless of leader status.
                var members = (await _authDirectory.GetUserDepartmentsAsync(
                    await DirectoryUnitForUserAsync(starterUserId)))
                    .Where(ud => ud.DepartmentId != null && depIdsMembers.Contains(ud.DepartmentId.Value))
                    .Select(ud => ud.UserId)
                    .Distinct()
                    .ToList();

                foreach (var uid in members)
                {
                    // Memberships without a user id are skipped.
                    if (uid != null)
                        result.Add(uid!.Value);
                }
            }

            // 5) Fallback: If, by mistake, nothing “worked”, we put the starter
            if (result.Count == 0)
                result.Add(starterUserId);

            // An empty result has already been replaced by the starter, so the set always contains
            // at least one id.
            return result;
        }
        #endregion
    }
}
