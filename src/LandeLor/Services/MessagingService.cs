/*
 * Delivers e-mails through SendGrid and SMS messages through an HTTP POST, each on a named client
 * from the HTTP client factory, with keys and endpoints read from configuration on each call. Both
 * methods turn transport exceptions into ApplicationException. E-mail also throws when SendGrid
 * answers with a non-success status, while SMS returns the raw response for the caller to check.
 */
using LandeLor.Interfaces;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace LandeLor.Services
{
    /// <summary>
    /// E-mail through SendGrid and SMS through Optivoice, both on IHttpClientFactory clients (so the
    /// OutsideHosts setting applies). Keys: AppSettings:SendGridAPIKey, AppSettings:SMSAPIKey.
    /// </summary>
    public class MessagingService : IMessagingService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;

        public MessagingService(IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        public async Task SendEmail(SendGridMessage message)
        {
            // Messages built without a sender (e.g. scheduled step e-mails) go out from the default one.
            if (message.From == null)
                message.SetFrom(new EmailAddress(_configuration["AppSettings:Email:FromAddress"] ?? "noreply@pelrelin.ro",
                    _configuration["AppSettings:Email:FromName"] ?? "Pelrelin"));
            // A new SendGrid client is built on each send around the named "SendGrid" client, so
            // handler settings registered under that name apply; a missing key becomes an empty
            // string.
            var client = new SendGridClient(_httpClientFactory.CreateClient("SendGrid"), _configuration["AppSettings:SendGridAPIKey"] ?? "");
            Response response;
            try
            {
                response = await client.SendEmailAsync(message);
            }
            catch (Exception ex)
            {
                // Any exception while sending is wrapped, with the original kept as
                // InnerException.
                throw new ApplicationException("Eroare la conectarea cu SendGrid: " + ex.Message, ex);
            }
            // A rejected message throws with the numeric status and SendGrid's response body in
            // the message text.
            if (!response.IsSuccessStatusCode)
                throw new ApplicationException($"SendGrid a refuzat mesajul ({(int)response.StatusCode}): {await response.Body.ReadAsStringAsync()}");
        }

        public async Task<HttpResponseMessage> SendSMSOptivoice(string phoneNumber, string text)
        {
            var client = _httpClientFactory.CreateClient("Optivoice");
            var request = new HttpRequestMessage(HttpMethod.Post, _configuration["AppSettings:SMSAPIUrl"] ?? "https://api.optivoice.ro/v1/sms")
            {
                Content = JsonContent.Create(new { phoneNumber, text })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration["AppSettings:SMSAPIKey"] ?? "");
            try
            {
                // The status code is not checked here, and only HttpRequestException is wrapped,
                // so a timeout's TaskCanceledException passes through unchanged.
                return await client.SendAsync(request);
            }
            catch (HttpRequestException ex)
            {
                throw new ApplicationException("Eroare la trimiterea SMS-ului: " + ex.Message, ex);
            }
        }
    }
}
