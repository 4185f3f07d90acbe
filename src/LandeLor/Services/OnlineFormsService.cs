/*
 * Finds or creates registration petitioners in a per-unit directory: companies are matched by a
 * normalized CIF and persons by CNP. A company not yet in the directory is fetched with
 * FetchCompanyFromAnafAsync and saved. Its free-text address is split into Romanian address parts,
 * copied with length limits onto a DirectoryAddress, and then either updated in place or created
 * and linked through a company location. A representative can be resolved and linked as a contact
 * person. Every directory call receives unitId, and lookups also filter on UnitId in memory. Small
 * helpers format addresses, detect CNP fields, parse id lists and upload one file.
 */
using IxroNex.Services.Contracts;
using LandeLor.Models.DocumentManageement;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using IxroNex.Models.DocumentManageement;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using System.Net.Http.Headers;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        /// <summary>
        /// Upserts one address per company. Null or blank text returns before any directory call,
        /// so a stored address is kept. Locations are joined to addresses on AddressId; the
        /// nullable-int key means a location with a null AddressId never matches. Only the first
        /// match for the company is updated.
        /// </summary>
        private async Task SaveCompanyAddressAsync(int companyId, string? fullAddress, int unitId)
        {
            var normalizedAddress = fullAddress?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedAddress)) return;

            var parsedAddress = ParseAnafAddress(normalizedAddress, unitId);

            // Both lists are loaded for the whole unit and filtered in memory here.
            var locations = await _authDirectory.GetCompanyLocationsAsync(unitId);
            var addresses = await _authDirectory.GetAddressesAsync(unitId);

            var existing = locations
                .Join(addresses,
                    location => location.AddressId,
                    addressRow => (int?)addressRow.Id,
                    (location, addressRow) => new
                    {
                        location,
                        addressRow
                    })
                .Where(a => a.location.CompanyId == companyId)
                .Select(a => new
                {
                    Location = a.location,
                    Address = a.addressRow
                })
                .FirstOrDefault();

            if (existing != null)
            {
                // ApplyAddress overwrites every field, so a part missing from the new text clears
                // the stored value to null.
                ApplyAddress(existing.Address, parsedAddress);
                await _authDirectory.SaveAddressAsync(existing.Address, unitId);
                return;
            }

            var authAddress = new DirectoryAddress
            {
                UnitId = unitId
            };

            ApplyAddress(authAddress, parsedAddress);
            // The location is built from authAddress.Id after this save, so the address must be
            // saved first; the link uses whatever Id the save left on the object.
            await _authDirectory.SaveAddressAsync(authAddress, unitId);

            await _authDirectory.SaveCompanyLocationAsync(new DirectoryCompanyLocation
            {
                CompanyId = companyId,
                AddressId = authAddress.Id
            }, unitId);
        }

        /// <summary>
        /// Splits on runs of commas or semicolons, collapses inner whitespace and drops empty
        /// parts. Each part is tested against the prefix groups in the fixed order below, the first
        /// match wins, and a later part with the same prefix overwrites an earlier one. Example:
        /// "JUD. CLUJ, MUN. CLUJ-NAPOCA, STR. X, NR. 28" gives County "CLUJ", Settlement
        /// "CLUJ-NAPOCA", Street "Str. X" and Number "28".
        /// </summary>
        private static ParsedAnafAddress ParseAnafAddress(string fullAddress, int unitId)
        {
            // Country is preset here, and none of the prefix groups below sets it.
            var parsed = new ParsedAnafAddress
            {
                UnitId = unitId,
                Country = "România"
            };

            var parts = System.Text.RegularExpressions.Regex
                .Split(fullAddress, @"[,;]+")
                .Select(part => System.Text.RegularExpressions.Regex.Replace(part.Trim(), @"\s+", " "))
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToList();

            foreach (var part in parts)
            {
                var value = part.Trim();
                var upper = value.ToUpperInvariant();

                // Each prefix must be followed by whitespace. Because parts are already trimmed, a
                // match always leaves text after the prefix. A bare "JUD." does not match and
                // falls through to the Street fallback.
                if (TrySetAddressPart(upper, value, @"^(JUD\.?|JUDETUL|JUDET)\s+", parsedValue => parsed.County = parsedValue))
                {
                    continue;
                }

                // Municipality, town, locality and commune prefixes all go to Settlement.
                // "LOCALITATEA X" still matches because the regex backtracks from "LOC" to the
                // longer alternative.
                if (TrySetAddressPart(upper, value, @"^(MUN\.?|MUNICIPIUL|ORASUL|ORAS|LOC\.?|LOCALITATEA|LOCALITATE|COM\.?|COMUNA)\s+",
                    parsedValue => parsed.Settlement = parsedValue))
                {
                    continue;
                }

                if (TrySetAddressPart(upper, value, @"^(SATUL|SAT)\s+", parsedValue => parsed.Village = parsedValue))
                {
                    continue;
                }

                // Street is tested before the number, so "STR. X NR. 5" written as a single part
                // becomes Street "Str. X NR. 5" and leaves Number unset.
                if (TrySetStreetAddressPart(upper, value, parsedValue => parsed.Street = parsedValue))
                {
                    continue;
                }

                // Number, block, sector, floor, apartment and postal code are only recognized when
                // they are separate comma- or semicolon-delimited parts.
                if (TrySetAddressPart(upper, value, @"^(NR\.?|NUMARUL|NUMAR)\s+", parsedValue => parsed.Number = parsedValue))
                {
                    continue;
                }

                if (TrySetAddressPart(upper, value, @"^(BL\.?|BLOC)\s+", parsedValue => parsed.Block = parsedValue))
                {
                    continue;
                }

                if (TrySetAddressPart(upper, value, @"^(SECTORUL|SECTOR)\s+", parsedValue => parsed.Sector = parsedValue))
                {
                    continue;
                }

                if (TrySetAddressPart(upper, value, @"^(ET\.?|ETAJUL|ETAJ)\s+", parsedValue => parsed.Floor = parsedValue))
                {
                    continue;
                }

                if (TrySetAddressPart(upper, value, @"^(AP\.?|APARTAMENTUL|APARTAMENT)\s+", parsedValue => parsed.Apartment = parsedValue))
                {
                    continue;
                }

                // Example: "COD POSTAL 123456" sets PostalCode to "123456".
                if (TrySetAddressPart(upper, value, @"^(COD POSTAL|CODPOSTAL|CP)\s+", parsedValue => parsed.PostalCode = parsedValue))
                {
                    continue;
                }

                // Any part with no known prefix is appended to Street with ", ". Example: "STR. X,
                // BIS" gives "Str. X, BIS", and a bare town name also lands in Street.
                parsed.Street = string.IsNullOrWhiteSpace(parsed.Street)
                    ? value
                    : $"{parsed.Street}, {value}";
            }

            return parsed;
        }

        /// <summary>
        /// The prefix is tested on the uppercased text but removed from the original with
        /// IgnoreCase, so the stored value keeps its original casing. It returns true on any prefix
        /// match even if nothing remains; that stops further checks and the Street fallback, while
        /// the setter is only called with non-empty text.
        /// </summary>
        private static bool TrySetAddressPart(string upperValue, string originalValue, string prefixPattern, Action<string> setValue)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(upperValue, prefixPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return false;
            }

            var cleaned = System.Text.RegularExpressions.Regex.Replace(originalValue, prefixPattern, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Trim();

            if (!string.IsNullOrWhiteSpace(cleaned))
            {
                setValue(cleaned);
            }

            return true;
        }

        /// <summary>
        /// Like TrySetAddressPart, but it rewrites the matched street-type word into one short
        /// form. The matched prefix comes from the uppercased text, so the switch compares
        /// uppercase forms. The setter replaces Street instead of appending to it, so text
        /// collected earlier by the fallback is discarded. Example: "bulevardul eroilor" matches
        /// "BULEVARDUL" and yields "Bd. eroilor".
        /// </summary>
        private static bool TrySetStreetAddressPart(string upperValue, string originalValue, Action<string> setValue)
        {
            var streetMatch = System.Text.RegularExpressions.Regex.Match(
                upperValue,
                @"^(STR\.?|STRADA|BD\.?|B-DUL|BULEVARDUL|BULEVARD|CALEA|SOS\.?|SOSEAUA|SOSEA|ALEEA|INTR\.?|INTRAREA)\s+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!streetMatch.Success)
            {
                return false;
            }

            var cleanedStreet = System.Text.RegularExpressions.Regex.Replace(
                originalValue,
                @"^(STR\.?|STRADA|BD\.?|B-DUL|BULEVARDUL|BULEVARD|CALEA|SOS\.?|SOSEAUA|SOSEA|ALEEA|INTR\.?|INTRAREA)\s+",
                string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

            // A prefix with nothing after it is consumed silently and leaves Street unchanged.
            if (string.IsNullOrWhiteSpace(cleanedStreet))
            {
                return true;
            }

            var rawPrefix = streetMatch.Groups[1].Value.ToUpperInvariant();
            var prefix = rawPrefix switch
            {
                "STR" or "STR." or "STRADA" => "Str.",
                "BD" or "BD." or "B-DUL" or "BULEVARDUL" or "BULEVARD" => "Bd.",
                "SOS" or "SOS." or "SOSEAUA" or "SOSEA" => "Sos.",
                "ALEEA" => "Aleea",
                "INTR" or "INTR." or "INTRAREA" => "Intr.",
                "CALEA" => "Calea",
                _ => "Str."
            };

            setValue($"{prefix} {cleanedStreet}");
            return true;
        }

        /// <summary>
        /// Copies every parsed field onto the directory row, replacing previous values. Names are
        /// capped at 200 characters and the number-like fields at 20; for example, a 25-character
        /// Number keeps only its first 20.
        /// </summary>
        private static void ApplyAddress(DirectoryAddress address, ParsedAnafAddress parsed)
        {
            address.UnitId = parsed.UnitId;
            address.Country = TrimAddressPart(parsed.Country);
            address.County = TrimAddressPart(parsed.County);
            address.Settlement = TrimAddressPart(parsed.Settlement);
            address.Village = TrimAddressPart(parsed.Village);
            address.Street = TrimAddressPart(parsed.Street);
            address.Number = TrimAddressPart(parsed.Number, 20);
            address.Block = TrimAddressPart(parsed.Block, 20);
            address.Sector = TrimAddressPart(parsed.Sector, 20);
            address.Floor = TrimAddressPart(parsed.Floor, 20);
            address.Apartment = TrimAddressPart(parsed.Apartment, 20);
            address.PostalCode = TrimAddressPart(parsed.PostalCode, 20);
        }

        /// <summary>
        /// Trims the value, returns null for null or blank input, and cuts longer text to maxLength
        /// characters with Substring. For example, "  Cluj  " becomes "Cluj".
        /// </summary>
        private static string? TrimAddressPart(string? value, int maxLength = 200)
        {
            var normalized = value?.Trim();
            if (string.IsNullOrWhiteSpace(normalized)) return null;

            return normalized.Length <= maxLength ? normalized : normalized.Substring(0, maxLength);
        }

        /// <summary>
        /// Builds one display line from country down to apartment, joined with ", ". Blank parts
        /// are skipped, and the numbered parts get the abbreviations "nr.", "bl.", "sector", "et."
        /// and "ap."; there is no postal code parameter. Example: ("România", null, "Cluj", null,
        /// "Str. A", "5") gives "România, Cluj, Str. A, nr. 5". It returns null when every part is
        /// blank.
        /// </summary>
        private static string? FormatAddress(
            string? country,
            string? county,
            string? settlement,
            string? village,
            string? street,
            string? number,
            string? block,
            string? sector,
            string? floor,
            string? apartment)
        {
            var parts = new[]
                {
                    country,
                    county,
                    settlement,
                    village,
                    street,
                    string.IsNullOrWhiteSpace(number) ? null : $"nr. {number}",
                    string.IsNullOrWhiteSpace(block) ? null : $"bl. {block}",
                    string.IsNullOrWhiteSpace(sector) ? null : $"sector {sector}",
                    string.IsNullOrWhiteSpace(floor) ? null : $"et. {floor}",
                    string.IsNullOrWhiteSpace(apartment) ? null : $"ap. {apartment}"
                }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToArray();

            var formatted = string.Join(", ", parts);
            return string.IsNullOrWhiteSpace(formatted) ? null : formatted;
        }

        /// <summary>
        /// True only when both tests pass. First, the trimmed field name contains "cnp" as a token
        /// not touching other letters (case-insensitive), or contains the full phrase. Second, the
        /// trimmed value is exactly 13 ASCII digits. Examples: "cnp_solicitant" passes the name
        /// test, "cnpx" fails it, and a value with a space fails. Null arguments are treated as
        /// empty.
        /// </summary>
        private static bool IsCnpField(string fieldName, string value)
        {
            var normalizedName = (fieldName ?? string.Empty).Trim();
            return (System.Text.RegularExpressions.Regex.IsMatch(normalizedName, @"(^|[^a-z])cnp([^a-z]|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || normalizedName.Contains("cod numeric personal", StringComparison.OrdinalIgnoreCase))
                && System.Text.RegularExpressions.Regex.IsMatch((value ?? string.Empty).Trim(), @"^[0-9]{13}$");
        }

        /// <summary>
        /// Finds a person in the unit by exact CNP, or creates one. An existing person only gets an
        /// email or phone filled in where that field is currently blank; nothing is overwritten,
        /// and the save happens only if something changed. A blank CNP skips the lookup entirely,
        /// so every such call creates a new person.
        /// </summary>
        private async Task<int?> ResolvePfPetentAsync(
            string? cnp,
            string? fullName,
            string? email,
            string? phone,
            int unitId)
        {
            DirectoryPerson? person = null;

            if (!string.IsNullOrWhiteSpace(cnp))
            {
                var persons = await _authDirectory.GetPersonsAsync(unitId);
                person = persons.FirstOrDefault(p => p.PersonalIdentificationNumber == cnp && p.UnitId == unitId);
            }

            if (person != null)
            {
                var changed = false;
                if (!string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(person.EmailAddress))
                {
                    person.EmailAddress = email;
                    changed = true;
                }
                if (!string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(person.PhoneNumber))
                {
                    person.PhoneNumber = phone;
                    changed = true;
                }
                if (changed)
                    await _authDirectory.SavePersonAsync(person, unitId);

                return person.Id;
            }

            if (string.IsNullOrWhiteSpace(fullName))
            {
                // With no name given, the email, then the phone, then a fixed placeholder is used
                // as the name before splitting.
                fullName = email ?? phone ?? "Petent necunoscut";
            }

            var (fn, ln) = SplitName(fullName);
            var newPerson = new DirectoryPerson
            {
                FirstName = fn,
                LastName = ln,
                EmailAddress = email,
                PhoneNumber = phone,
                UnitId = unitId,
                PersonalIdentificationNumber = cnp
            };

            await _authDirectory.SavePersonAsync(newPerson, unitId);
            return newPerson.Id;
        }

        /// <summary>
        /// The type is trimmed and lowercased: "company" and "person" are handled, and anything
        /// else throws INVALID_PETENT_TYPE. Every failure is a plain Exception whose message is a
        /// short code. For a company, the CIF is normalized and required, the company is found or
        /// fetched, its address is refreshed, and a representative is optionally resolved and
        /// linked.
        /// </summary>
        public async Task<CreateRegistrationPetentResult> CreateRegistrationPetentAsync(CreateRegistrationPetentRequest request, int unitId)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var type = (request.Type ?? string.Empty).Trim().ToLowerInvariant();
            var fullName = request.FullName?.Trim();
            var cnp = request.Cnp?.Trim();
            var email = request.Email?.Trim();
            var phone = request.Phone?.Trim();
            var address = request.Address?.Trim();

            if (type == "company")
            {
                // Removes every space and every "RO" in any case, anywhere in the string. "RO
                // 123456" becomes "123456". CheckRegistrationPetentExistsAsync applies the same
                // steps, so both methods match the same stored Cif.
                var normalizedCif = (request.Cif ?? string.Empty)
                    .Replace(" ", string.Empty)
                    .Replace("RO", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Trim();

                if (string.IsNullOrWhiteSpace(normalizedCif)) throw new Exception("CIF_REQUIRED");
                // Both checks run before any directory write, so a rejected request leaves the
                // directory unchanged.
                if (request.IncludeRepresentative && string.IsNullOrWhiteSpace(fullName)) throw new Exception("REPRESENTATIVE_REQUIRED");

                var companies = await _authDirectory.GetCompaniesAsync(unitId);
                var company = companies.FirstOrDefault(c => c.Cif == normalizedCif && c.UnitId == unitId);

                if (company == null)
                {
                    // For a new company the lookup is mandatory: a null result throws
                    // ANAF_LOOKUP_FAILED, and exceptions propagate. An address given by the caller
                    // takes precedence over the fetched one.
                    var anafCompany = await FetchCompanyFromAnafAsync(normalizedCif, unitId)
                        ?? throw new Exception("ANAF_LOOKUP_FAILED");

                    company = anafCompany.Company;
                    await _authDirectory.SaveCompanyAsync(company, unitId);
                    await SaveCompanyAddressAsync(company.Id, string.IsNullOrWhiteSpace(address) ? anafCompany.Address : address, unitId);
                }
                else
                {
                    // For a known company the lookup runs only when no address was given, and any
                    // failure is swallowed as null. A null address makes SaveCompanyAddressAsync a
                    // no-op, so the stored address survives, while a supplied address always
                    // overwrites it.
                    var anafAddress = address;
                    if (string.IsNullOrWhiteSpace(anafAddress))
                    {
                        try
                        {
                            var anafCompany = await FetchCompanyFromAnafAsync(normalizedCif, unitId);
                            anafAddress = anafCompany?.Address;
                        }
                        catch
                        {
                            anafAddress = null;
                        }
                    }

                    await SaveCompanyAddressAsync(company.Id, anafAddress, unitId);
                }

                // Without a representative only the company is returned, and RepresentativeId is
                // left at its default.
                if (!request.IncludeRepresentative)
                {
                    return new CreateRegistrationPetentResult
                    {
                        PetentId = company.Id,
                        Type = "company",
                        Name = company.Name,
                        Cif = company.Cif
                    };
                }

                // The representative is matched by CNP; without a CNP a new person is created on
                // each call.
                var representativeId = await ResolvePfPetentAsync(cnp, fullName, email, phone, unitId);
                if (representativeId == null) throw new Exception("REPRESENTATIVE_REQUIRED");

                var existingLink = (await _authDirectory.GetCompanyContactPeopleAsync(unitId))
                    .FirstOrDefault(contact => contact.CompanyId == company.Id
                        && contact.PersonId == representativeId.Value
                        && contact.UnitId == unitId);

                // An existing link is reused. It is reactivated only when IsInactive is explicitly
                // true; a null flag is left as it is.
                if (existingLink != null)
                {
                    if (existingLink.IsInactive == true)
                    {
                        existingLink.IsInactive = false;
                        await _authDirectory.SaveCompanyContactPersonAsync(existingLink, unitId);
                    }
                }
                else
                {
                    await _authDirectory.SaveCompanyContactPersonAsync(new DirectoryCompanyContactPerson
                    {
                        CompanyId = company.Id,
                        PersonId = representativeId.Value,
                        UnitId = unitId,
                        IsInactive = false
                    }, unitId);
                }

                return new CreateRegistrationPetentResult
                {
                    PetentId = company.Id,
                    RepresentativeId = representativeId.Value,
                    Type = "company",
                    Name = company.Name,
                    Cif = company.Cif
                };
            }

            // A person needs both a name and a CNP, so ResolvePfPetentAsync always looks them up
            // by CNP here. The returned Name is the request's name, and an existing person's
            // stored names are not changed.
            if (type != "person") throw new Exception("INVALID_PETENT_TYPE");
            if (string.IsNullOrWhiteSpace(fullName)) throw new Exception("NAME_REQUIRED");
            if (string.IsNullOrWhiteSpace(cnp)) throw new Exception("CNP_REQUIRED");

            var personId = await ResolvePfPetentAsync(cnp, fullName, email, phone, unitId);
            if (personId == null) throw new Exception("PERSON_CREATE_FAILED");

            return new CreateRegistrationPetentResult
            {
                PetentId = personId.Value,
                Type = "person",
                Name = fullName
            };
        }

        /// <summary>
        /// Read-only lookup. Any type other than "company", including blank, is handled as a person
        /// search by CNP. For persons the identifier is only trimmed, and the returned name is
        /// first and last name trimmed, so a missing last name leaves no trailing space.
        /// </summary>
        public async Task<RegistrationPetentExistsResult> CheckRegistrationPetentExistsAsync(string type, string identifier, int unitId)
        {
            var normalizedType = (type ?? string.Empty).Trim().ToLowerInvariant();
            var normalizedIdentifier = (identifier ?? string.Empty).Trim();

            if (normalizedType == "company")
            {
                normalizedIdentifier = normalizedIdentifier
                    .Replace(" ", string.Empty)
                    .Replace("RO", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Trim();

                var companies = await _authDirectory.GetCompaniesAsync(unitId);
                var company = companies.FirstOrDefault(c => c.Cif == normalizedIdentifier && c.UnitId == unitId);

                return new RegistrationPetentExistsResult
                {
                    Exists = company != null,
                    Name = company?.Name
                };
            }

            var people = await _authDirectory.GetPersonsAsync(unitId);
            var person = people.FirstOrDefault(p => p.PersonalIdentificationNumber == normalizedIdentifier && p.UnitId == unitId);

            return new RegistrationPetentExistsResult
            {
                Exists = person != null,
                Name = person == null ? null : $"{person.FirstName} {person.LastName}".Trim()
            };
        }

        /// <summary>
        /// Always creates a new person and a new active contact link, without the CNP lookup that
        /// CreateRegistrationPetentAsync performs. The link reads person.Id after SavePersonAsync,
        /// so the person must be saved first.
        /// </summary>
        private async Task<int> CreateCompanyRepresentativeAsync(DirectoryCompany company, string fullName, string? email, string? phone, string? cnp, int unitId)
        {
            var (fn, ln) = SplitName(fullName);
            var person = new DirectoryPerson
            {
                FirstName = fn,
                LastName = ln,
                EmailAddress = email,
                PhoneNumber = phone,
                PersonalIdentificationNumber = cnp,
                UnitId = unitId
            };
            await _authDirectory.SavePersonAsync(person, unitId);

            var link = new DirectoryCompanyContactPerson
            {
                CompanyId = company.Id,
                PersonId = person.Id,
                UnitId = unitId,
                IsInactive = false
            };
            await _authDirectory.SaveCompanyContactPersonAsync(link, unitId);

            return person.Id;
        }

        /// <summary>
        /// Accepts either a JSON array such as "[3,1,3]" or comma-separated text. Only positive,
        /// distinct values are kept. Malformed JSON yields an empty list, while in comma-separated
        /// text only the bad entries are dropped; for example, "5,abc,5,-2,7" gives 5 and 7.
        /// </summary>
        private static List<int> ParseIds(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<int>();
            raw = raw.Trim();

            if (raw.StartsWith("["))
            {
                try
                {
                    var arr = JsonSerializer.Deserialize<List<int>>(raw);
                    return arr?.Where(x => x > 0).Distinct().ToList() ?? new List<int>();
                }
                catch { return new List<int>(); }
            }

            return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                      .Select(x => int.TryParse(x.Trim(), out var n) ? n : 0)
                      .Where(n => n > 0)
                      .Distinct()
                      .ToList();
        }

        /// <summary>
        /// Buffers the whole upload in memory, wraps it as a single DTO and sends it as a one-item
        /// list. Only the second tuple value is used; if it is null, the method throws "Upload
        /// failed.".
        /// </summary>
        private async Task<int> UploadSingleFileToFolder(int folderId, int userId, IFormFile f, int categoryId)
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);

            var dto = new FormFileLikeDTO
            {
                FileBytes = ms.ToArray(),
                ContentType = f.ContentType,
                FileName = f.FileName,
                Name = f.Name,
                Length = f.Length,
                Exists = true
            };

            var (_, fileFolderId) = await _documentManagementServices.UploadFilesToAzure(
                folderId, userId, new List<FormFileLikeDTO> { dto }, categoryId);

            if (fileFolderId == null) throw new Exception("Upload failed.");
            return fileFolderId.Value;
        }
    }
}
