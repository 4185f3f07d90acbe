/*
 * Identifies the submitter of an online form by matching the category's extra fields against the
 * submitted values to collect a CNP, CIF, name, email and phone, with non-blank petent arguments
 * overriding the name, email and phone. A CNP resolves a person through ResolvePfPetentAsync. A
 * CIF resolves a company from the unit's directory, or from ANAF and then saved, together with a
 * contact person who is either already linked or created from the petent arguments. With neither,
 * a person is resolved from name, email and phone alone, and failures surface as exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SkiaSharp;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using LandeLor.Authenticator;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
        /// <summary>
        /// Works out who submitted a form from its field values. Returns a person id for an
        /// individual, or the company id with its contact person id for a company.
        /// </summary>
        private async Task<(int? PetentId, int? ContactPersonId)> ResolvePetentAsync(
            int categoryId,
            int unitId,
            Dictionary<string, string> values,
            string? petentFullName,
            string? petentEmail,
            string? petentPhone,
            string? petentContactCnp)
        {
            // Loads fields tied to this unit as well as shared fields whose UnitId is null.
            var fields = await _dmsDB.DmsExtraFields
                .Where(f => f.CategoryId == categoryId && (f.UnitId == unitId || f.UnitId == null))
                .ToListAsync();

            string? cnp = null;
            string? cif = null;
            string? fullName = null;
            string? email = null;
            string? phone = null;

            foreach (var field in fields)
            {
                if (field.TypeCode == 9)
                    continue;

                if (string.IsNullOrWhiteSpace(field.Name))
                    continue;

                // Submitted values are keyed by the field name without asterisks and outer spaces,
                // so a field named "Email *" reads the value under "Email".
                var key = field.Name.Replace("*", "").Trim();
                if (!values.TryGetValue(key, out var raw))
                    continue;

                var value = (raw ?? "").Trim();
                if (ExtendedMetadata.IsExtended(field.TypeCode))
                {
                    // A null normalization result becomes empty, so the field is then skipped like
                    // an unfilled one.
                    value = ExtendedMetadata.Normalize(field.TypeCode.Value, value, field.DataSourceProperties, field.Required.GetValueOrDefault()) ?? "";
                }

                if (string.IsNullOrEmpty(value))
                    continue;

                var validation = (field.ValidationType ?? string.Empty).ToLowerInvariant();
                var name = field.Name.Replace("*", "").Trim();

                // Only the first matching branch applies to a field, so CNP wins over CIF, CIF
                // over email, and email over phone. When several fields fall into one kind, the
                // last one wins. The "tel" substring also covers "telefon".
                if (validation == "cnp" || IsCnpField(name, value))
                {
                    cnp = value;
                }
                else if (validation == "cif" || validation == "cui"
                    || name.Contains("cif", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("cui", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("cod fiscal", StringComparison.OrdinalIgnoreCase))
                {
                    cif = value;
                }
                else if (validation == "email" || name.Contains("email", StringComparison.OrdinalIgnoreCase))
                {
                    email = value;
                }
                else if (validation == "phone"
                    || name.Contains("telefon", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("tel", StringComparison.OrdinalIgnoreCase))
                {
                    phone = value;
                }

                // Runs separately from the chain above, so a field already classified can still
                // supply the name. Only the first field whose name contains "nume" or "denumire"
                // is used.
                if (fullName == null
                    && (field.Name.Contains("nume", StringComparison.OrdinalIgnoreCase)
                        || field.Name.Contains("denumire", StringComparison.OrdinalIgnoreCase)))
                {
                    fullName = value;
                }
            }

            // Non-blank explicit arguments replace whatever the form fields supplied.
            if (!string.IsNullOrWhiteSpace(petentFullName)) fullName = petentFullName.Trim();
            if (!string.IsNullOrWhiteSpace(petentEmail)) email = petentEmail.Trim();
            if (!string.IsNullOrWhiteSpace(petentPhone)) phone = petentPhone.Trim();

            string? contactCnp = null;
            if (!string.IsNullOrWhiteSpace(petentContactCnp)) contactCnp = petentContactCnp.Trim();

            int? petentId;
            int? contactPersonId = null;

            // A CNP takes priority, so a form carrying both a CNP and a CIF resolves as an
            // individual.
            if (!string.IsNullOrWhiteSpace(cnp))
            {
                petentId = await ResolvePfPetentAsync(cnp, fullName, email, phone, unitId);
            }
            else if (!string.IsNullOrWhiteSpace(cif))
            {
                // Strips spaces and every "RO" regardless of case. For example, "ro 123 45"
                // becomes "ro12345" and then "12345", and a bare "RO" becomes empty and is
                // rejected below.
                var normalizedCif = (cif ?? string.Empty)
                    .Replace(" ", string.Empty)
                    .Replace("RO", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Trim();
                if (string.IsNullOrEmpty(normalizedCif))
                    throw new Exception("CIF invalid.");

                var companies = await _authDirectory.GetCompaniesAsync(unitId);
                // Directory CIFs are normalized the same way before comparison, and the first
                // match is taken.
                var company = companies.FirstOrDefault(c =>
                    string.Equals(
                        (c.Cif ?? string.Empty).Replace(" ", string.Empty).Replace("RO", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(),
                        normalizedCif,
                        StringComparison.OrdinalIgnoreCase));

                if (company == null)
                {
                    // Throws if the lookup returns null or carries no company. Otherwise the
                    // company is saved so later lookups find it in the directory.
                    company = (await FetchCompanyFromAnafAsync(normalizedCif, unitId))?.Company
                        ?? throw new Exception("ANAF_LOOKUP_FAILED");
                    await _authDirectory.SaveCompanyAsync(company, unitId);
                }

                var contactPeople = await _authDirectory.GetCompanyContactPeopleAsync(unitId);
                // Reuses the first contact person already linked to the company.
                var contact = contactPeople.FirstOrDefault(p => p.CompanyId == company.Id);

                if (contact != null)
                {
                    contactPersonId = contact.PersonId;
                }
                else if (!string.IsNullOrWhiteSpace(petentFullName))
                {
                    // Uses the raw petent arguments, not the email and phone read from the form
                    // fields.
                    contactPersonId = await CreateCompanyRepresentativeAsync(
                        company,
                        petentFullName.Trim(),
                        petentEmail?.Trim(),
                        petentPhone?.Trim(),
                        contactCnp,
                        unitId);
                }
                else
                {
                    // Throws when the company has no linked contact and no name was given to
                    // create one.
                    throw new Exception("CONTACT_REQUIRED");
                }

                // Company submissions have the company as petent and the contact person as its
                // representative.
                petentId = company.Id;
            }
            else
            {
                // With no identifier, the person is resolved from name, email and phone only.
                petentId = await ResolvePfPetentAsync(null, fullName, email, phone, unitId);
            }

            // The contact person id stays null unless the company path ran.
            return (petentId, contactPersonId);
        }
    }
}
