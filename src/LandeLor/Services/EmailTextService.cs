/*
 * Sends one plain-text e-mail telling a user that a document has entered an individual flow, with
 * other users copied. It looks up the changed user and the copy users in a single directory call,
 * builds a SendGrid message and hands it to the messaging service for delivery.
 */
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SendGrid.Helpers.Mail;

namespace LandeLor.Services
{
    /// <summary>The e-mails of the individual flow, sent through IMessagingService.</summary>
    public class EmailTextService(IDmsAuthDirectory directory, IMessagingService messaging, IConfiguration configuration) : IEmailTextService
    {
        public async Task NotifyFlowStartedIndividuallyAsync(string FolderOrDocId, int ChangedUserId, List<int> CcUserIds)
        {
            var users = await directory.GetUsersByIdsAsync([ChangedUserId, .. CcUserIds]);
            var to = users.FirstOrDefault(u => u.Id == ChangedUserId)?.EmailAddress;
            // No mail is sent, and nothing is thrown, when the changed user is not found or has no
            // address.
            if (string.IsNullOrWhiteSpace(to)) return;
            var message = new SendGridMessage();
            message.SetFrom(new EmailAddress(configuration["AppSettings:Email:FromAddress"] ?? "noreply@pelrelin.ro", configuration["AppSettings:Email:FromName"] ?? "Pelrelin"));
            message.AddTo(to);
            // Copies skip the main recipient, users without an address and repeated addresses, so
            // each address appears at most once across To and Cc.
            foreach (var cc in users.Where(u => u.Id != ChangedUserId && !string.IsNullOrWhiteSpace(u.EmailAddress) && u.EmailAddress != to).Select(u => u.EmailAddress!).Distinct())
                message.AddCc(cc);
            message.SetSubject("Flux individual pornit");
            message.AddContent("text/plain", $"Documentul {FolderOrDocId} a intrat într-un flux individual în care sunteți participant.");
            await messaging.SendEmail(message);
        }
    }
}
