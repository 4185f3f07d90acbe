/*
 * Cancels workflows, registers documents as one-step official flows and runs the Hangfire jobs
 * that follow those commits. Official registration works inside one serializable transaction: it
 * validates petitioner data, draws register numbers, clones the folder under a built name and adds
 * a standalone template step plus a file step. It sets the register status, commits and only then
 * enqueues background work. Completing an in-progress official step takes a PostgreSQL advisory
 * lock so the status check and update happen once per step. The post-commit jobs stamp the
 * registration number into the PDF, send entry emails, run API triggers, notify assignees and send
 * deliverables to the petitioner.
 */
using System.Data;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Text.Json;
using DevExpress.XtraRichEdit;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using DocumentFormat.OpenXml;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json;
using Org.BouncyCastle.X509;
using SkiaSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Png;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using ZXing;
using ZXing.Common;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    /// <summary>
    /// Cancels every "In Progress" step across the folder's chain. If none are open, it appends a
    /// "Canceled" step after the most recent step instead. It returns false, writing nothing and
    /// notifying no one, only when there are no steps at all or the latest step is already
    /// cancelled.
    /// </summary>
    public async Task<bool> CancelFlowAsync(int fileFolderId, int actionUserId, string comment)
    {
        // When the chain lookup yields null or an empty list, only the given folder is searched.
        var chainIds = await GetChainFolderIdsAsync(fileFolderId);
        if (chainIds == null || chainIds.Count == 0)
            chainIds = new List<int> { fileFolderId };

        var openSteps = await _dmsDB.DmsFilesSteps
            .Where(fs => chainIds.Contains(fs.FileFolderId) && fs.Status == "In Progress")
            .ToListAsync();

        var now = OraRomaniei();

        if (openSteps.Count == 0)
        {
            // Steps without a completion date sort by their entry date, so an entry-only step can
            // still be picked as the latest.
            var lastStep = await _dmsDB.DmsFilesSteps
                .Where(fs => chainIds.Contains(fs.FileFolderId))
                .OrderByDescending(fs => fs.CompletionDate ?? fs.EntryDate)
                .FirstOrDefaultAsync();

            // Three spellings count as already cancelled, so a repeated cancel after finalization
            // adds no second row.
            if (lastStep == null || lastStep.Status == "Canceled" || lastStep.Status == "Cancelled" || lastStep.Status == "Anulat")
                return false;

            // The new row copies the template step, group, tags and manual key of the last step,
            // so the cancellation sits at the same point in the flow history.
            _dmsDB.DmsFilesSteps.Add(new DmsFilesStep
            {
                FileFolderId = lastStep.FileFolderId,
                FlowTamplateStepId = lastStep.FlowTamplateStepId,
                UserId = actionUserId,
                EntryDate = now,
                CompletionDate = now,
                Status = "Canceled",
                Comments = string.IsNullOrWhiteSpace(comment) ? "Anulare dupa finalizare" : "Anulare dupa finalizare: " + comment,
                Tags = lastStep.Tags,
                StepGroupId = lastStep.StepGroupId,
                IsParallelAssignment = lastStep.IsParallelAssignment,
                ManualStepKey = lastStep.ManualStepKey,
            });
        }

        // Skipped when nothing was open; the branch above has already queued the added row.
        foreach (var step in openSteps)
        {
            step.Status = "Canceled";
            step.UserId = actionUserId;
            step.CompletionDate = now;
            // A non-blank comment is appended after a newline and a space; a blank one leaves
            // existing comments untouched.
            if (!string.IsNullOrWhiteSpace(comment))
                step.Comments = !string.IsNullOrWhiteSpace(step.Comments) ? step.Comments + "\n " + comment : comment ?? "";
        }

        // One save persists both the added row and the modified open steps before the register
        // status is changed.
        await _dmsDB.Instance.SaveChangesAsync();

        // The register status is set on the registered system root, which may differ from the
        // folder passed in; a flow with no registered folder has no register status to set.
        int? registeredSystemRootId;
        // Any exception from the root lookup is swallowed and treated as "no registered root", so
        // a completed cancellation still returns true.
        try { registeredSystemRootId = await GetEldestParentDirectoryIdForAnyFileFolderAsync(fileFolderId); }
        catch (Exception) { registeredSystemRootId = null; }
        if (registeredSystemRootId.HasValue)
            await _registrationService.SetRegisterStatusAsync(registeredSystemRootId.Value, "CANCELED");

        var initiator = await GetInitiatorUserIdAsync(fileFolderId);
        var (unitId, fileName) = await GetUnitAndNameForFolderAsync(fileFolderId);

        // The initiator is notified only when one is found; the file name comes from the folder
        // lookup.
        if (initiator.HasValue)
        {
            await NotifyAsync(initiator.Value, fileFolderId, "Flux anulat",
                $"Fluxul pentru documentul '{fileName}' a fost anulat.");
        }

        var openAssignees = openSteps.Where(s => s.UserId.HasValue).Select(s => s.UserId!.Value).Distinct().ToList();
        return true;
    }

    /// <summary>
    /// Registers and closes the official flow at once (keepInProgress false).
    /// </summary>
    public Task<RegisterAndStartFlowResult> RegisterAndFinalizeFlowAsync(int fileFolderId, int userId, PetentDataDTO PetentData) =>
        RegisterOfficialFlowAsync(fileFolderId, userId, PetentData, false);

    /// <summary>
    /// Registers the official flow but leaves its single step open for the registering user.
    /// </summary>
    public Task<RegisterAndStartFlowResult> RegisterOfficialFlowInProgressAsync(int fileFolderId, int userId, PetentDataDTO petentData) =>
        RegisterOfficialFlowAsync(fileFolderId, userId, petentData, true);

    /// <summary>
    /// Any exception before CommitAsync reaches the finally block, where disposing the uncommitted
    /// transaction rolls back every write made here.
    /// </summary>
    private async Task<RegisterAndStartFlowResult> RegisterOfficialFlowAsync(int fileFolderId, int userId, PetentDataDTO PetentData, bool keepInProgress)
    {
        var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Petitioner data is checked against the directory of the user's unit before anything
            // is written.
            var directory = await PetentDirectory.LoadAsync(_authDirectory, await DirectoryUnitForUserAsync(userId));
            directory.Validate(PetentData);

            // Runs before the folder lookup; the grouped files it returns are attached to the
            // cloned folder further down.
            var groupedFiles = await SendToStepOpenFlow(fileFolderId, userId, PetentData);

            var fileFolder = await _dmsDB.DmsFilesFolders
                .Include(f => f.Category)
                .FirstOrDefaultAsync(f => f.Id == fileFolderId);
            if (fileFolder == null)
                throw new Exception("Fișierul sau folderul nu există.");

            // Only the in-progress path clears deadlines and checks unit, deletion, current
            // version and send permission. The finalizing path skips these checks.
            if (keepInProgress)
            {
                // Clearing the deadlines on the DTO means RegisterFileAsync later receives none
                // for this registration.
                if (PetentData != null)
                {
                    PetentData.DeadlineDays = null;
                    PetentData.DeadlineDate = null;
                }

                if (fileFolder.UnitId != await DirectoryUnitForUserAsync(userId)
                    || fileFolder.DeletedDate != null
                    || fileFolder.IsCurrentVersion != true)
                {
                    throw new ArgumentException("Documentul nu este disponibil în unitatea curentă.");
                }

                FilePermissionEffectiveDTO permissions = await _permissionsService.GetEffectivePermissions(fileFolderId, userId);
                // Owners pass without an explicit CanSendWorkflow grant; a null grant counts as
                // denied.
                if (!permissions.IsOwner && permissions.CanSendWorkflow != true)
                    throw new ArgumentException("Nu ai dreptul să înregistrezi acest document.");
            }

            // Without a category the abbreviation is "N/A" and no secondary register is looked up.
            string categoryAbbr = fileFolder.Category?.Abbreviation ?? "N/A";
            // A folder with no unit throws here, inside the try, which rolls the transaction back.
            int unitId = fileFolder.UnitId.Value;

            var (mainNumber, mainFormatted) = await _registrationService.GetNextRegisterNumber(unitId, null, categoryAbbr);
            int? secondaryNo = null;
            string secondaryFormatted = "";
            // A secondary number is drawn only when the category has an active secondary register.
            // Otherwise secondaryNo stays null and the result carries an empty secondary number.
            var secondaryRegister = fileFolder.Category == null
                ? null
                : await _dmsDB.DmsSecondaryRegisters
                    .FirstOrDefaultAsync(r => r.CategoryId == fileFolder.Category.Id && r.IsActive);
            if (secondaryRegister != null)
            {
                var (secNumber, secFormatted) = await _registrationService.GetNextRegisterNumber(unitId, secondaryRegister.Id, categoryAbbr);
                secondaryNo = secNumber;
                secondaryFormatted = secFormatted;
            }

            var baseName = BuildRegisterFolderName(mainNumber, OraRomaniei(), categoryAbbr, secondaryNo);
            var flowName = "Înregistrare din oficiu";
            // Uses the petitioner's name resolved by type and id, falling back to the
            // representative resolved as a person; both may be null.
            var petentOrRepName = directory.Resolve(PetentData?.PetentType, PetentData?.PetentId)?.Name
                ?? directory.Resolve("person", PetentData?.PetentRepresentativeId)?.Name;
            string customName = BuildUnderscoreName(new[] { baseName, flowName, petentOrRepName });

            // In the in-progress case the clone is reassigned to the registering user, and the
            // transaction's final save persists that change.
            var systemFolderId = await CloneWithCustomNameAsync(fileFolder, customName);
            if (keepInProgress)
            {
                var registeredFolder = await _dmsDB.DmsFilesFolders.SingleAsync(folder => folder.Id == systemFolderId);
                registeredFolder.UserId = userId;
            }
            await AttachGroupedFilesAsync(systemFolderId, userId, groupedFiles);

            if (PetentData?.DeliverableCategoryIds != null && PetentData.DeliverableCategoryIds.Length > 0)
            {
                // Non-positive ids are dropped and duplicates removed. For example, [3, 0, 3, 5]
                // yields rows for categories 3 and 5 only.
                var rows = PetentData.DeliverableCategoryIds
                    .Where(cid => cid > 0)
                    .Distinct()
                    .Select(cid => new DmsFlowDeliverable
                    {
                        FileFolderId = systemFolderId,
                        CategoryId = cid,
                        CreatedAt = OraRomaniei(),
                    })
                    .ToList();
                // Nothing is saved when every id was filtered out.
                if (rows.Count > 0)
                {
                    _dmsDB.DmsFlowDeliverables.AddRange(rows);
                    await _dmsDB.Instance.SaveChangesAsync();
                }
            }

            // A template step with no parent template is created for each registration. It is
            // saved first so its generated Id can be referenced by the file step.
            var terminalTemplateStep = new DmsFlowTamplateStep
            {
                Name = "Înregistrare din oficiu",
                StepType = "Official",
                OrderIndex = 1,
                DepartmentId = null,
                PersonId = userId,
                Tags = null,
                Observations = keepInProgress ? "Înregistrare din oficiu în lucru" : "Finalizat automat la înregistrare",
                FlowTamplateId = null,
                DeadlineHours = null,
                ApprovalType = null,
                WasPersonManuallySelected = false,
                AdvancePolicy = "any",
            };
            _dmsDB.DmsFlowTamplateSteps.Add(terminalTemplateStep);
            await _dmsDB.Instance.SaveChangesAsync();

            var now = OraRomaniei();
            // Finalizing writes a Completed step with the same entry and completion time;
            // in-progress writes an open step with no completion date.
            var completedStep = new DmsFilesStep
            {
                FileFolderId = systemFolderId,
                FlowTamplateStepId = terminalTemplateStep.Id,
                UserId = userId,
                EntryDate = now,
                CompletionDate = keepInProgress ? null : now,
                Status = keepInProgress ? "In Progress" : "Completed",
                Comments = PetentData?.PetentObservations,
                Tags = null,
            };
            _dmsDB.DmsFilesSteps.Add(completedStep);
            await _dmsDB.Instance.SaveChangesAsync();

            await _registrationService.RegisterFileAsync(systemFolderId, PetentData, false, false);
            await _registrationService.SetRegisterStatusAsync(systemFolderId, keepInProgress ? "IN_PROGRESS" : "FINALIZED");

            // Jobs are enqueued after commit so they read rows already visible to other
            // connections. In-progress only stamps the PDF, while finalizing also runs the
            // completion trigger and sends deliverables.
            await transaction.CommitAsync();
            if (keepInProgress)
                BackgroundJob.Enqueue<IRegistrationService>(service => service.ApplyRegistrationNumberToPdfAsync(systemFolderId));
            else
                BackgroundJob.Enqueue<WorkFlowService>(service => service.ProcessOfficialFlowPostCommitAsync(systemFolderId, completedStep.Id, userId));

            // The label is read after the commit, outside the transaction.
            return new RegisterAndStartFlowResult
            {
                Success = true,
                MainRegisterNumber = mainFormatted,
                SecondaryRegisterNumber = secondaryFormatted,
                FlowRootFileFolderId = systemFolderId,
                RegistrationLabel = await _registrationService.GetRegistrationLabelAsync(systemFolderId)
            };
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Joins the caller's transaction when one exists, otherwise opens and owns one. It returns
    /// success for an already completed step, so repeated calls are harmless. A different user, or
    /// any status other than Completed or In Progress, returns failure.
    /// </summary>
    private async Task<CompleteStepResult> CompleteOfficialRegistrationAsync(DmsFilesStep step, int userId, string comments, string tags)
    {
        IDbContextTransaction? transaction = _dmsDB.Instance.Database.CurrentTransaction == null
            ? await _dmsDB.Instance.Database.BeginTransactionAsync()
            : null;

        try
        {
            // A transaction-scoped advisory lock keyed by the step id serializes concurrent
            // completions of the same step; it is released when the transaction ends.
            await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT pg_advisory_xact_lock(hashtextextended({$"dms-official-complete:{step.Id}"}, 0))");

            // Reloading after the lock makes the status checks see whatever a concurrent
            // completion already committed.
            await _dmsDB.Instance.Entry(step).ReloadAsync();

            if (step.UserId != userId)
                return new CompleteStepResult { Success = false };

            if (step.Status == "Completed")
                return new CompleteStepResult { Success = true, IsFinalStep = true };

            if (step.Status != "In Progress")
                return new CompleteStepResult { Success = false };

            step.Status = "Completed";
            step.CompletionDate = OraRomaniei();
            step.Comments = comments;
            step.Tags = tags;
            await _dmsDB.Instance.SaveChangesAsync();

            await _registrationService.SetRegisterStatusAsync(step.FileFolderId, "FINALIZED");

            // Only an owned transaction is committed here; a joined one is committed by its
            // caller.
            if (transaction != null)
                await transaction.CommitAsync();

            // Runs the on_complete trigger and deliverable sending outside this request.
            BackgroundJob.Enqueue<WorkFlowService>(service =>
                service.ProcessOfficialFinalizationPostCommitAsync(step.FileFolderId, step.Id, userId));

            return new CompleteStepResult { Success = true, IsFinalStep = true };
        }
        finally
        {
            if (transaction != null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Emails only while the step is still In Progress, so a step finished or cancelled before the
    /// job runs sends nothing.
    /// </summary>
    [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ProcessManualStepEmailPostCommitAsync(int filesStepId, int actionUserId, string? clientPublicBaseUrl)
    {
        var step = await _dmsDB.DmsFilesSteps.FirstOrDefaultAsync(s => s.Id == filesStepId && s.Status == "In Progress");
        if (step == null)
            return;

        await _workflowEmailAlertService.SendEmailOnStepEnteredAsync(step, actionUserId, clientPublicBaseUrl);
    }

    /// <summary>
    /// Overload without a client base URL.
    /// </summary>
    public async Task ProcessStartedFlowPostCommitAsync(int fileFolderId, int actionUserId, bool individual) =>
        await ProcessStartedFlowPostCommitAsync(fileFolderId, actionUserId, individual, null);

    /// <summary>
    /// Paid online form flows run with action user 0, non-individual triggers and the resolved
    /// client base URL.
    /// </summary>
    public async Task ProcessPaidOnlineFormFlowAsync(int fileFolderId) =>
        await ProcessStartedFlowPostCommitAsync(fileFolderId, 0, false, ResolveClientPublicBaseUrl());

    /// <summary>
    /// The PDF is stamped first, and a failure there propagates, so Hangfire retries the whole job,
    /// stamping included. Without an open step the job stops after stamping.
    /// </summary>
    [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ProcessStartedFlowPostCommitAsync(int fileFolderId, int actionUserId, bool individual, string? clientPublicBaseUrl)
    {
        await _registrationService.ApplyRegistrationNumberToPdfAsync(fileFolderId);

        // The newest open step (highest Id) is treated as the one just entered.
        var step = await _dmsDB.DmsFilesSteps
            .Where(s => s.FileFolderId == fileFolderId && s.Status == "In Progress")
            .OrderByDescending(s => s.Id)
            .FirstOrDefaultAsync();
        if (step == null)
            return;

        // Only step-group assignees are notified; a step with no group notifies no one.
        var userIds = step.StepGroupId.HasValue
            ? await _dmsDB.DmsStepGroupAssignees
                .Where(a => a.StepGroupId == step.StepGroupId.Value)
                .Select(a => a.UserId)
                .Distinct()
                .ToListAsync()
            : new List<int>();

        try
        {
            await _workflowEmailAlertService.SendEmailOnStepEnteredAsync(step, actionUserId, clientPublicBaseUrl);
        }
        catch (Exception ex)
        {
            // Email failures are logged and swallowed so triggers and notifications still run.
            Console.WriteLine($"[WF_EMAIL_ENTER_BG] {ex}");
        }

        // Individual flows call the trigger service directly, with their own logging; others go
        // through TryRunApiTriggerAsync with the client base URL.
        if (individual)
        {
            try
            {
                await _workflowApiTriggerService.RunTriggersForStepAsync(step, "on_enter", actionUserId, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_API_TRIGGER_ENTER_INDIVIDUAL_BG] {ex}");
            }
        }
        else
        {
            await TryRunApiTriggerAsync(step, "on_enter", actionUserId, clientPublicBaseUrl);
        }

        var (unitId, fileName) = await GetUnitAndNameForFolderAsync(fileFolderId);
        // Each distinct assignee gets one notification naming the document.
        foreach (var uid in userIds)
        {
            await NotifyAsync(uid, fileFolderId, "Ai primit un pas de flux", $"Ți-a fost asignat documentul '{fileName}'.");
        }
    }

    [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ProcessOfficialFlowPostCommitAsync(int fileFolderId, int completedStepId, int actionUserId)
    {
        // Stamping runs before finalization, so a stamping failure makes Hangfire retry both
        // parts.
        await _registrationService.ApplyRegistrationNumberToPdfAsync(fileFolderId);
        await ProcessOfficialFinalizationPostCommitAsync(fileFolderId, completedStepId, actionUserId);
    }

    /// <summary>
    /// The on_complete trigger runs only if the completed step still exists. Deliverables go to the
    /// petitioner through the registered root folder.
    /// </summary>
    [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ProcessOfficialFinalizationPostCommitAsync(int fileFolderId, int completedStepId, int actionUserId)
    {
        var completedStep = await _dmsDB.DmsFilesSteps.FirstOrDefaultAsync(s => s.Id == completedStepId);
        if (completedStep != null)
            await TryRunApiTriggerAsync(completedStep, "on_complete", actionUserId, null);

        try
        {
            var systemRootId = await GetEldestParentDirectoryIdForAnyFileFolderAsync(fileFolderId);
            await TrySendDeliverablesToPetentAsync(systemRootId, actionUserId);
        }
        catch (Exception ex)
        {
            // Errors in root lookup or deliverable sending are logged and not rethrown, so they
            // never trigger a Hangfire retry.
            Console.WriteLine($"[OfficialFinalize AutoShare BG] {ex}");
        }
    }
}
