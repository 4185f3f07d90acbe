/*
 * Works out who should receive workflow alert emails and queues one mail per recipient when a
 * document enters a step. GetNextStepAssigneesEmailsAsync goes from a step instance to its
 * template step, picks the next template step by order, and turns that step's assigned persons
 * into email addresses. ResolveAlertRecipientEmailsAsync maps an alert's recipient type to one
 * lookup. QueueEmailsForEnteredStepAsync checks the template step's alert flag and resolves
 * recipients. It then builds the content, step name and attachments once, and renders and queues
 * each mail through mailDAO.MailsGenerator.
 */
using DevExpress.XtraRichEdit.Layout.Engine;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Security;
using SyviTecDB;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        /// <summary>
        /// Each early exit returns a new empty list, never null, so callers can check Count without
        /// a null test.
        /// </summary>
        private async Task<List<string>> GetNextStepAssigneesEmailsAsync(DmsFilesStep completedStep)
        {
            if (completedStep == null)
                return new List<string>();

            var currentTpl = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.Id == completedStep.FlowTamplateStepId)
                .Select(s => new { s.Id, s.OrderIndex, s.FlowTamplateId })
                .FirstOrDefaultAsync();

            // An OrderIndex of zero or below gives no position to advance from, so no next step is
            // looked up.
            if (currentTpl == null || currentTpl.OrderIndex <= 0)
                return new List<string>();

            // The next step is the one with the smallest OrderIndex above the current one in the
            // same template, and ties go to the lowest Id. For example, if the current step has
            // index 2 and the others have 1, 3, 3 and 5, the lower-Id step of the two 3s wins.
            // With no later step, FirstOrDefaultAsync yields 0, which is caught below.
            var nextStepId = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.FlowTamplateId == currentTpl.FlowTamplateId &&
                            s.OrderIndex > currentTpl.OrderIndex)
                .OrderBy(s => s.OrderIndex)
                .ThenBy(s => s.Id)
                .Select(s => s.Id)
                .FirstOrDefaultAsync();

            if (nextStepId <= 0)
                return new List<string>();

            // Assignees without a PersonId are skipped, and Distinct keeps a person assigned twice
            // from getting two addresses.
            var assigneePersonIds = await _dmsDB.DmsFlowTamplateStepAssignees
                .Where(a => a.FlowTamplateStepId == nextStepId && a.PersonId != null)
                .Select(a => a.PersonId.Value)
                .Distinct()
                .ToListAsync();

            if (assigneePersonIds.Count == 0)
                return new List<string>();

            return await GetUserEmailsAsync(assigneePersonIds);
        }

        private async Task<List<string>> ResolveAlertRecipientEmailsAsync(DmsFlowStepEmailAlert alert, DmsFilesStep stepInstance)
        {
            // Matching ignores case and surrounding spaces, so " Initiator " selects the initiator
            // case. A null or unknown type falls through to the empty default.
            string recipientType = (alert.RecipientType ?? "").Trim().ToLowerInvariant();
            switch (recipientType)
            {
                case "initiator":
                {
                    int? initiatorUserId = await GetInitiatorUserIdAsync(stepInstance.FileFolderId);
                    if (!initiatorUserId.HasValue)
                        return new List<string>();
                    return await GetUserEmailsAsync(new int[] { initiatorUserId.Value });
                }
                case "registratura_petent":
                {
                    // The register is looked up on the registered root folder, not the step's own
                    // folder, and the newest row by Id is used.
                    int rootId = await GetRegisteredSystemRootAsync(stepInstance.FileFolderId);
                    DmsRegister register = await _dmsDB.DmsRegisters
                        .Where(r => r.FileFolderId == rootId)
                        .OrderByDescending(r => r.Id)
                        .FirstOrDefaultAsync();
                    if (register == null)
                        return new List<string>();
                    PetentDirectory directory = await PetentDirectory.LoadAsync(_authDirectory, register.UnitId);
                    // A missing recipient gives a null email, which is passed on to
                    // NormalizeEmails rather than rejected here.
                    string email = directory.Recipient(register.PetentType, register.PetentId, register.PetentRepresentativeId)?.Email;
                    return NormalizeEmails(new string[] { email });
                }
                case "next_step":
                    return await ResolveNextStepAssigneesEmailsAsync(stepInstance);
                case "all_in_flow":
                    return await ResolveAllInFlowEmailsAsync(stepInstance.FileFolderId);
                default:
                    return new List<string>();
            }
        }

        public async Task QueueEmailsForEnteredStepAsync(
            DmsFilesStep enteredStep,
            int? actionUserId,
            string clientPublicBaseUrl)
        {
            // Nothing is queued unless the template step behind this instance has IsEmailAlert
            // set.
            if (!await this._dmsDB.DmsFlowTamplateSteps.AnyAsync(
                    x => x.Id == enteredStep.FlowTamplateStepId && x.IsEmailAlert))
                return;
            // When no acting user is given, the sender id passed to the mailer becomes 0.
            int userSendId = actionUserId ?? 0;
            List<StepEmailRecipient> recipients =
                await this.ResolveStepEmailRecipientsAsync(enteredStep, clientPublicBaseUrl);
            if (recipients.Count == 0)
                return;
            EnterStepEmailData enterStepEmailData =
                await this.BuildEnteredStepEmailContentAsync(enteredStep, clientPublicBaseUrl);
            // Only the step id and folder id are copied into a new instance for the name lookup.
            string stepName = await this.GetCurrentStepNameAsync(
                new DmsFilesStep
                    {
                        DmsFilesStepId = enteredStep.DmsFilesStepId,
                        FileFolderId = enteredStep.FileFolderId
                    });
            // Attachments are fetched once and the same list is shared by every recipient's mail.
            List<(string FileName, string MimeType, byte[] FileBytes)>
                attachFileBlobsList = await this.GetAttachmentsAsync(enteredStep);
            foreach (StepEmailRecipient i in recipients)
            {
                // The body is rendered per recipient inside the loop; DOCUMENT_NUMBER and
                // TOTAL_NUMBER receive TotalNumberText, and SUBJECT receives Subject.
                string renderedContent = this.RenderEmailTemplate(
                    enterStepEmailData.HtmlBody,
                    new Dictionary<string, string>
                    {
                        {"STEP_NAME", stepName ?? ""},
                        {"DOCUMENT_NUMBER", enterStepEmailData.TotalNumberText ?? ""},
                        {"TOTAL_NUMBER", enterStepEmailData.TotalNumberText ?? ""},
                        {"LINK_CURRENT_USER", enterStepEmailData.LinkCurrentUser ?? ""},
                        {"LINK_CLIENT", enterStepEmailData.LinkClient ?? ""},
                        {"TOKEN_LINK_CURRENT_USER", enterStepEmailData.TokenCurrentUser ?? ""},
                        {"TOKEN_LINK_CLIENT", enterStepEmailData.TokenClient ?? ""},
                        {"SUBJECT", enterStepEmailData.Subject ?? ""}
                    }, "", "");
                List<DmsMailGenerate> mailStaticsGenerateList = new List<DmsMailGenerate>
                {
                    new()
                    {
                        // The subject joins the number and subject and then trims the result. For
                        // example, "R-15" and "Contract" give "R-15 - Contract". A null number
                        // concatenates as empty, so the result is "- Contract".
                        ContentHtmlStatic = "", SubjecStatic = (
                            (enterStepEmailData.TotalNumberText + " - " + (enterStepEmailData.Subject ?? ""))
                            .Trim()), AttachFileBlobsList = attachFileBlobsList
                    }
                };
                // Each recipient gets a separate call carrying its own address and CC flag,
                // together with the step's archive path and the sender id.
                await mailDAO.MailsGenerator(this._dmsDB, mailStaticsGenerateList, renderedContent,
                    i.Emailaddress, i.isCC, enteredStep.ArchivePath, 0, 1, 0
                    , userSendId);
            }
        }
    }
}
