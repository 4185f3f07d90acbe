// Stand-in for the maker's authenticator client library (PELVAVIOPelrelin.Authenticator.Client):
// small HTTP clients for the sign-in host. Every request goes through the program's own named
// client "PelvavioAuthServiceClient" (so its DmsAuthClientHandler adds the unitId header, rewrites
// /api/Addresses/ and raises failed directory calls), to the address in the setting
// AuthService:BaseUrl, carrying the bearer token of the current request.
using System.Collections;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.Models;

namespace PELVAVIOPelrelin.Authenticator.Client
{
    public abstract class AuthServiceClientBase
    {
        public const string HttpClientName = "PelvavioAuthServiceClient";
        public const string BaseUrlSetting = "AuthService:BaseUrl";

        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        private readonly IHttpClientFactory _httpClients;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _http;

        protected AuthServiceClientBase(IHttpClientFactory httpClients, IConfiguration configuration, IHttpContextAccessor http)
        {
            _httpClients = httpClients;
            _configuration = configuration;
            _http = http;
        }

        /// <summary>The sign-in host's address, from AuthService:BaseUrl (else the named client's own).</summary>
        internal static Uri? BaseUri(IConfiguration configuration)
        {
            var value = configuration[BaseUrlSetting];
            return string.IsNullOrWhiteSpace(value) ? null : new Uri(value.TrimEnd('/') + "/");
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        {
            using var client = _httpClients.CreateClient(HttpClientName);
            var baseUri = BaseUri(_configuration) ?? client.BaseAddress
                ?? throw new InvalidOperationException($"The setting {BaseUrlSetting} is missing.");
            using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
            // The caller's own bearer token is passed on; the host answers 401 without one.
            var authorization = _http.HttpContext?.Request.Headers.Authorization.ToString();
            if (!string.IsNullOrWhiteSpace(authorization) && AuthenticationHeaderValue.TryParse(authorization, out var header))
                request.Headers.Authorization = header;
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);

            using var response = await client.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                   ?? throw new InvalidOperationException($"The sign-in host sent an empty answer to {method} {path}.");
        }
    }

    public sealed class PersonService(IHttpClientFactory httpClients, IConfiguration configuration, IHttpContextAccessor http)
        : AuthServiceClientBase(httpClients, configuration, http), IPersonService
    {
        public Task<List<PersonDTO>> GetAllPersons(UserDTO user, int unitId, CancellationToken cancellationToken = default) =>
            SendAsync<List<PersonDTO>>(HttpMethod.Get, $"api/Person/get-all-persons?unitId={unitId}", null, cancellationToken);

        public Task<ResponseDetailDTO> AddPerson(PersonDTO person, UserDTO user, int unitId, CancellationToken cancellationToken = default) =>
            SendAsync<ResponseDetailDTO>(HttpMethod.Post, $"api/Person/add-person?unitId={unitId}", person, cancellationToken);

        public Task<ResponseDetailDTO> EditPerson(int id, PersonDTO person, UserDTO user, CancellationToken cancellationToken = default) =>
            SendAsync<ResponseDetailDTO>(HttpMethod.Put, $"api/Person/edit-person/{id}", person, cancellationToken);
    }

    public sealed class AddressService(IHttpClientFactory httpClients, IConfiguration configuration, IHttpContextAccessor http)
        : AuthServiceClientBase(httpClients, configuration, http), IAddressService
    {
        // The client library still names the old /api/Addresses/ routes; the program's handler
        // rewrites them to /api/Address/.
        public Task<List<AddressDTO>> GetAllAddresses(CancellationToken cancellationToken = default) =>
            SendAsync<List<AddressDTO>>(HttpMethod.Get, "api/Addresses/get-all-addresses", null, cancellationToken);

        public Task<ResponseDetailDTO> AddAddress(AddressDTO address, CancellationToken cancellationToken = default) =>
            SendAsync<ResponseDetailDTO>(HttpMethod.Post, "api/Addresses/add-address", address, cancellationToken);

        public Task<ResponseDetailDTO> EditAddress(int id, AddressDTO address, CancellationToken cancellationToken = default) =>
            SendAsync<ResponseDetailDTO>(HttpMethod.Put, $"api/Addresses/edit-address/{id}", address, cancellationToken);
    }

    public sealed class UnitService(IHttpClientFactory httpClients, IConfiguration configuration, IHttpContextAccessor http)
        : AuthServiceClientBase(httpClients, configuration, http), IUnitService
    {
        public Task<List<UnitNamesDTO>> GetAllUnitsNames(UserDTO user, CancellationToken cancellationToken = default) =>
            SendAsync<List<UnitNamesDTO>>(HttpMethod.Get, "api/Unit/GetAllUnitsNames", null, cancellationToken);
    }

    public sealed class UserService(IHttpClientFactory httpClients, IConfiguration configuration, IHttpContextAccessor http)
        : AuthServiceClientBase(httpClients, configuration, http), PELVAVIOKronosys.Authenticator.Client.IUserService
    {
        public Task<List<UserDTO>> GetAllUsers(UserDTO user, int unitId, CancellationToken cancellationToken = default) =>
            SendAsync<List<UserDTO>>(HttpMethod.Get, $"api/Users/get-all-users-not-datasource?unitId={unitId}", null, cancellationToken);

        public async Task<int> GetUserLanguageIdAsync(int userId, CancellationToken cancellationToken = default)
        {
            var answer = await SendAsync<UserLanguage>(HttpMethod.Get, $"api/Users/get-user-language/{userId}", null, cancellationToken);
            return answer.LanguageId;
        }

        public string GetTagTranslation(object tag, int languageId)
        {
            if (tag is null) return "";
            var type = tag.GetType();
            var name = type.GetProperty("Name")?.GetValue(tag) as string;
            foreach (var property in type.GetProperties())
            {
                if (property.PropertyType == typeof(string)
                    || !typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
                    || !property.Name.Contains("Translation", StringComparison.OrdinalIgnoreCase)
                    || property.GetValue(tag) is not IEnumerable rows)
                    continue;
                foreach (var row in rows)
                {
                    if (row is null) continue;
                    var rowType = row.GetType();
                    var language = rowType.GetProperty("LanguageId")?.GetValue(row);
                    if (language is null || Convert.ToInt32(language) != languageId) continue;
                    if (rowType.GetProperty("Name")?.GetValue(row) is string translated && !string.IsNullOrWhiteSpace(translated))
                        return translated;
                }
            }

            return name ?? "";
        }

        private sealed record UserLanguage(int UserId, int LanguageId);
    }
}
