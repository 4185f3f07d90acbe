using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Text;
using LandeLor.Interfaces;
using IxroNex.Services.ProblemReporting;

namespace LandeLor.Configurations.DependencyInjection
{
    public static class DI_ProblemReportingCameras
    {
        /// <summary>
        /// Registers the named client "Go2Rtc"; consumers must ask IHttpClientFactory for it by
        /// exactly that name.
        /// </summary>
        public static IServiceCollection AddProblemReportingGo2Rtc(this IServiceCollection services)
        {
            // ── Go2RTC HttpClient (Basic Auth) ────
            // Reads config when the client is created, so a missing or invalid
            // value fails with a clear error.
            services.AddHttpClient("Go2Rtc", (provider, client) =>
            {
                var config = provider.GetRequiredService<IConfiguration>();

                string baseUrl = config["AppSettings:Go2Rtc:BaseUrl"];
                string username = config["AppSettings:Go2Rtc:Username"];
                string password = config["AppSettings:Go2Rtc:Password"];

                // The base URL must be an absolute HTTP/HTTPS address without
                // user info, query or fragment.
                Uri baseUri;
                // The conditions short-circuit in this order, so baseUri is only read after
                // TryCreate has succeeded.
                if (string.IsNullOrWhiteSpace(baseUrl)
                    || !Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri)
                    || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)
                    || !string.IsNullOrEmpty(baseUri.UserInfo)
                    || !string.IsNullOrEmpty(baseUri.Query)
                    || !string.IsNullOrEmpty(baseUri.Fragment))
                {
                    throw new InvalidOperationException("AppSettings:Go2Rtc:BaseUrl trebuie să fie o adresă HTTP/HTTPS validă.");
                }

                // The username must contain a non-whitespace character; the password only has to
                // be non-empty, so whitespace is accepted.
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                {
                    throw new InvalidOperationException("Lipsesc credențialele AppSettings:Go2Rtc:Username / Password.");
                }

                // The base URL must end with a trailing slash so relative paths
                // are appended to it.
                client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
                // A request taking longer than 15 seconds is cancelled and surfaces as a
                // TaskCanceledException.
                client.Timeout = TimeSpan.FromSeconds(15);
                // Example: username "a" and password "b" encode "a:b", giving the header value
                // "Basic YTpi".
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                // Redirects are not followed, since requests carry the credentials.
                AllowAutoRedirect = false
            })
            .RemoveAllLoggers();

            return services;
        }

    }
}
