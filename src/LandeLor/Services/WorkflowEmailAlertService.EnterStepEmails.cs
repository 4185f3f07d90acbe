/*
 * Sends a notification email to each resolved recipient when a workflow step is entered, but only
 * if its template step has email-on-enter switched on. The template step, unit, recipients, email
 * data and attachments are loaded once. Then, for each recipient, a public token is created,
 * turned into an action link and HTML body, and sent. A failure for one recipient is logged to the
 * console and the loop moves on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using iText.Kernel.Pdf;
using Microsoft.EntityFrameworkCore;
using LandeLor.DTOs;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using SyviTecDB;

namespace LandeLor.Services
{
    public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
    {
        public async Task SendEnterStepEmailsAsync(DmsFilesStep enteredStep, int? actionUserId, string clientPublicBaseUrl)
        {
            var templateStep = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.Id == enteredStep.FlowTamplateStepId)
                .Select(s => new { s.Id, s.Name, s.SendEmailOnEnter, s.FlowTamplateId })
                .FirstOrDefaultAsync();
            // Comparing with != true makes both a null and a false SendEmailOnEnter skip sending.
            if (templateStep == null || templateStep.SendEmailOnEnter != true) return;

            var (unitId, unitName) = await GetUnitAndNameAsync(enteredStep.FileFolderId);
            // A unit id of zero or below means no unit was found, so nothing is sent.
            if (unitId <= 0) return;

            var recipients = await ResolveStepEmailRecipientsAsync(enteredStep);
            if (recipients.Count == 0) return;

            var emailData = await BuildEnterStepEmailDataAsync(unitId, enteredStep, unitName);
            var subject = "[DMS] " + templateStep.Name + " – " + emailData.FolderName;
            // Attachments are built once and the same set goes with every recipient's email.
            var attachments = await BuildAttachmentsAsync(emailData.AttachFiles);

            foreach (var recipient in recipients)
            {
                var email = recipient.Email;
                try
                {
                    // Each recipient gets their own token tied to their user id, and a null
                    // actionUserId is passed as 0.
                    var token = await CreatePublicWorkflowTokenAsync(
                        unitId,
                        enteredStep.FileFolderId,
                        enteredStep.Id,
                        actionUserId ?? 0,
                        recipient.UserId);
                    var link = BuildPublicWorkflowActionLink(token, clientPublicBaseUrl);
                    var body = BuildEnterStepBodyHtml(emailData, templateStep.Name, link);
                    // The button label and link are passed only when the link is not blank;
                    // otherwise both are null.
                    await SendEmailLikeDmsAsync(
                        unitId,
                        email,
                        subject,
                        body,
                        string.IsNullOrWhiteSpace(link) ? null : "Răspundeți",
                        string.IsNullOrWhiteSpace(link) ? null : link,
                        attachments);
                }
                catch (Exception ex)
                {
                    // Catching inside the loop keeps one recipient's failure from stopping the
                    // remaining sends.
                    Console.WriteLine($"[WF_EMAIL_ENTER] failed to {email}: {ex}");
                }
            }
        }
    }
}
