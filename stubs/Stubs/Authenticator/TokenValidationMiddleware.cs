// Stand-in for the maker's authenticator library (PELVAVIOPelrelin.Authenticator.TokenValidation):
// the token-validation middleware. It reads "Authorization: Bearer <token>", asks the sign-in host
// whose token it is (GET {AuthService:BaseUrl}/api/Auth/me), and puts that UserDTO into
// HttpContext.Items["User"]. No token, an unknown token or an unreachable host leave the item
// unset; the endpoints that need a user answer 401 themselves.
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOPelrelin.Authenticator.Client;

namespace PELVAVIOPelrelin.Authenticator.TokenValidation
{
    public sealed class AuthenticatorTokenValidationMiddleware(
        RequestDelegate next,
        IHttpClientFactory httpClients,
        IConfiguration configuration,
        IMemoryCache cache,
        ILogger<AuthenticatorTokenValidationMiddleware> logger)
    {
        public const string HttpClientName = "AuthenticatorTokenValidation";

        /// <summary>How long one token's answer (a user, or "unknown") is reused.</summary>
        private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);

        public async Task InvokeAsync(HttpContext context)
        {
            var token = BearerToken(context.Request);
            if (token is not null)
            {
                var user = await FindUserAsync(token, context.RequestAborted);
                if (user is not null)
                    context.Items["User"] = user;
            }

            await next(context);
        }

        private static string? BearerToken(HttpRequest request)
        {
            if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var header)
                || !header.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(header.Parameter))
                return null;
            return header.Parameter.Trim();
        }

        private async Task<UserDTO?> FindUserAsync(string token, CancellationToken cancellationToken)
        {
            var key = "authenticator-token:" + token;
            // The host's answer is cached as text, so each request gets a user object of its own.
            if (cache.TryGetValue(key, out CachedUser? cached) && cached is not null)
                return cached.Json is null ? null : JsonSerializer.Deserialize<UserDTO>(cached.Json, AuthServiceClientBase.Json);

            using var client = httpClients.CreateClient(HttpClientName);
            var baseUri = AuthServiceClientBase.BaseUri(configuration) ?? client.BaseAddress;
            if (baseUri is null)
            {
                logger.LogWarning("The setting {Setting} is missing; bearer tokens are not checked.", AuthServiceClientBase.BaseUrlSetting);
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "api/Auth/me"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                using var response = await client.SendAsync(request, cancellationToken);
                string? json = null;
                if (response.IsSuccessStatusCode)
                    json = await response.Content.ReadAsStringAsync(cancellationToken);
                else if (response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound))
                {
                    // A failing host is not an answer about the token: nothing is cached.
                    logger.LogWarning("The sign-in host answered {Status} to a token check.", (int)response.StatusCode);
                    return null;
                }

                var user = json is null ? null : JsonSerializer.Deserialize<UserDTO>(json, AuthServiceClientBase.Json);
                cache.Set(key, new CachedUser(json), CacheFor);
                return user;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "The sign-in host could not be reached for a token check.");
                return null;
            }
        }

        private sealed record CachedUser(string? Json);
    }

    public static class AuthenticatorTokenValidationExtensions
    {
        /// <summary>Puts the bearer token's UserDTO into HttpContext.Items["User"]; needs AddAuthenticatorClient.</summary>
        public static IApplicationBuilder UseAuthenticatorTokenValidation(this IApplicationBuilder app) =>
            app.UseMiddleware<AuthenticatorTokenValidationMiddleware>();
    }
}
