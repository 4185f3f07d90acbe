/*
 * Looks up a company by tax code in the ANAF v9 VAT-payer web service and maps the first found
 * record into a new active DirectoryCompany for the given unit, returning its address alongside.
 * Blank or non-numeric codes return null before any request is sent, and a response with no named
 * record also returns null. Network, HTTP and parsing failures are logged with the normalized code
 * and rethrown to the caller.
 */
using LandeLor.Models.DocumentManageement;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LandeLor.Authenticator;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        // ------------------------------------------------------------------
        // ANAF v9 lookup; phone/email/address come from date_generale on the
        // found row when present.
        // ------------------------------------------------------------------
        private async Task<(DirectoryCompany Company, string Address)?> FetchCompanyFromAnafAsync(string cif, int unitId)
        {
            // Null becomes empty, so the blank check below covers both null and whitespace-only
            // input.
            cif = (cif ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cif))
            {
                return null;
            }

            // Spaces and any RO text are removed case-insensitively, so "ro 123 456" becomes
            // "123456"; this digits-only form is also what gets stored as Cif.
            var normalizedCif = cif.Replace(" ", string.Empty).Replace("RO", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            // Codes that are not integers or exceed the int range return null before any network
            // call.
            if (!int.TryParse(normalizedCif, out var cui))
            {
                return null;
            }

            try
            {
                // The base address and headers are set on this call's own client from the factory.
                var client = _httpClientFactory.CreateClient();
                client.BaseAddress = new Uri("https://webservicesp.anaf.ro/");
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

                var request = new AnafCompanyRequestDto[]
                {
                    new AnafCompanyRequestDto
                    {
                        // A one-element array asks for the company's status as of today's local
                        // date.
                        cui = cui,
                        data = DateTime.Now.ToString("yyyy-MM-dd")
                    }
                };
                var json = JsonSerializer.Serialize(request, (JsonSerializerOptions)null);

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await client.PostAsync("api/PlatitorTvaRest/v9/tva", content);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Thrown inside the try, so it is logged below and then reaches the caller
                    // with the response body in its message.
                    throw new Exception($"ANAF error {response.StatusCode}: {body}");
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                // Case-insensitive matching lets the response field casing differ from the DTO
                // property names.
                var result = JsonSerializer.Deserialize<AnafV9RootResponseDto>(body, options);

                // Only the first found entry is used; a missing or blank name means no usable
                // match and yields null.
                var name = result?.found?.FirstOrDefault()?.date_generale?.denumire;
                if (string.IsNullOrWhiteSpace(name))
                {
                    return null;
                }

                var foundItem = result?.found?.FirstOrDefault();
                var generalData = foundItem?.date_generale;
                if (generalData == null || string.IsNullOrWhiteSpace(generalData.denumire))
                {
                    return null;
                }

                // Blank email and phone are stored as null rather than as empty strings, and other
                // values are trimmed.
                var company = new DirectoryCompany
                {
                    Name = name.Trim(),
                    Cif = normalizedCif,
                    UnitId = unitId,
                    IsActive = true,
                    EmailAddress = (string.IsNullOrWhiteSpace(generalData.email) ? null : generalData.email.Trim()),
                    PhoneNumber = (string.IsNullOrWhiteSpace(generalData.telefon) ? null : generalData.telefon.Trim())
                };

                return (company, string.IsNullOrWhiteSpace(generalData.adresa) ? null : generalData.adresa.Trim());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ANAF lookup failed for CIF {Cif}", normalizedCif);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
