using SendGrid.Helpers.Mail;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Each channel has its own method. Both document ApplicationException on delivery failure, so
    /// callers catch it rather than check a result.
    /// </summary>
    public interface IMessagingService
    {
        /// <summary>
        /// Sends an email using SendGrid 
        /// </summary>
        /// <param name="message">SendGridMessage with the configuration for the email including recipients, sender, subject, plainTextContent </param>
        /// <returns>A Task representing the asynchronous operation. 
        /// The task completes when the email has been sent successfully.</returns>
        /// <exception cref="ApplicationException">Raised when there is a problem connecting with SendGrid.</exception>
        Task SendEmail(SendGridMessage message);
        
        /// <summary>
        /// Sends an SMS using Optivoice.
        /// </summary>
        /// <param name="phoneNumber">Phone number to send the SMS (including country code)</param>
        /// <param name="text">Content of the SMS.</param>
        /// <returns>HttpResponseMessage with the response.</returns>
        /// <exception cref="ApplicationException">Raised when there's an issue sending the SMS</exception>
        Task<HttpResponseMessage> SendSMSOptivoice(string phoneNumber, string text);
    }
}
