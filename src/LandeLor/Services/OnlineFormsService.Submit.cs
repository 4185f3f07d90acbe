/*
 * Turns a pending online form into a registered workflow entry. First it checks the request and
 * category. It maps the submitted values onto the category's extra fields to pick out CNP, CIF,
 * name, email and phone. It then resolves or creates the petent in the directory, either as a
 * person or as a company with a representative. After that it locks the pending row, writes the
 * extra fields onto the flow root folder, starts the flow from the category's first active
 * template, and copies the attachments. Finally it deletes the pending rows and temporary folders
 * and queues a confirmation email. The pending row's IsLocked flag keeps two submits of the same
 * order apart, and the catch block tries to release it when a later step throws.
 */
using LandeLor.Models.DocumentManageement;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SyviTecDB.Models.ContextGeneral;
using System.Text.Json;
using LandeLor.Authenticator;

namespace LandeLor.Services
{
    public partial class OnlineFormsService
    {
        /// <summary>
        /// Requires a non-null request, non-blank ValuesJson and a non-blank trimmed OrderId. If
        /// the pending row was already submitted, it returns Success with FlowRootFileFolderId 0
        /// and no registration number, so repeated calls do no further work.
        /// </summary>
        public async Task<OnlineFormSubmitResultDto> SubmitPendingAsync(int categoryId, SubmitPendingRequestModel req, int? userId)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));
            if (string.IsNullOrWhiteSpace(req.ValuesJson))
                throw new ArgumentException("Nu au fost trimise valorile formularului (valuesJson).");

            // A null OrderId becomes an empty string and is then rejected by the check below.
            var orderId = (req.OrderId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(orderId))
                throw new Exception("OrderId lipsă.");

            // 1) Category -> validate + get flow + unit
            var category = await _dmsDB.DmsCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == categoryId);

            if (category == null)
                throw new Exception("Categoria nu există.");

            // A null UnitId counts as 0 and is rejected. The unit scopes every directory lookup
            // and the pending query below.
            var unitId = category.UnitId ?? 0;
            if (unitId == 0)
                throw new Exception("Categoria nu are unitate asociată.");

            // Paid categories are refused with the fixed message PAYMENT_REQUIRED, which callers
            // can match on.
            if (category.OnlineFormRequiresPayment == true)
                throw new InvalidOperationException("PAYMENT_REQUIRED");

            // 2) Parse values + metadata
            var values = JsonSerializer.Deserialize<Dictionary<string, string?>>(req.ValuesJson) ?? new();
            // Keys are trimmed and compared case-insensitively, blank keys are dropped and null
            // values become empty strings. If two keys differ only in case or spacing, the later
            // one wins: {" Email ": "a", "email": "b"} leaves "b". A JSON null payload gives an
            // empty dictionary.
            var valuesByName = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in values)
            {
                var k = (kv.Key ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(k)) continue;
                valuesByName[k] = kv.Value ?? string.Empty;
            }

            // Takes both the fields tied to this unit and the shared fields with no unit.
            var extraFields = await _dmsDB.DmsExtraFields
                .Where(f =>
                    f.CategoryId == categoryId
                    && (f.UnitId == unitId || f.UnitId == null))
                .ToListAsync();

            string? cnp = null;
            string? cif = null;
            string? companyName = null;
            string? email = null;
            string? phone = null;

            foreach (var m in extraFields)
            {
                // Fields with type code 9 are skipped entirely: they are neither required-checked
                // nor classified.
                if (m.TypeCode == 9) continue;
                if (string.IsNullOrWhiteSpace(m.Name)) continue;

                // Stripping asterisks lets a field named "Email*" match the submitted key "email".
                var cleanName = m.Name.Replace("*", "").Trim();
                if (!valuesByName.TryGetValue(cleanName, out var rawVal))
                {
                    // Only extended-type required fields fail when missing. Any other field
                    // without a submitted value is ignored.
                    if (ExtendedMetadata.IsExtended(m.TypeCode) && (m.Required ?? false))
                        throw new ArgumentException($"Câmpul '{m.Name}' este obligatoriu.");
                    continue;
                }

                var value = (rawVal ?? "").Trim();
                // When normalization returns null, the value becomes empty and the field is
                // skipped by the next check.
                if (ExtendedMetadata.IsExtended(m.TypeCode))
                    value = ExtendedMetadata.Normalize(m.TypeCode!.Value, value, m.DataSourceProperties, m.Required ?? false) ?? "";

                if (string.IsNullOrEmpty(value)) continue;

                var valType = (m.ValidationType ?? string.Empty).ToLowerInvariant();
                var labelCheck = m.Name.Replace("*", "").Trim();

                // The chain stops at the first match, so a label containing "cif" is never read as
                // email or phone. Each kind is overwritten by later matching fields, so the last
                // CNP field seen wins. "Telefon" also contains "tel", so both tests give phone.
                if (valType == "cnp" || IsCnpField(labelCheck, value))
                    cnp = value;
                else if (valType == "cif" || valType == "cui"
                         || labelCheck.Contains("cif", StringComparison.OrdinalIgnoreCase)
                         || labelCheck.Contains("cui", StringComparison.OrdinalIgnoreCase)
                         || labelCheck.Contains("cod fiscal", StringComparison.OrdinalIgnoreCase))
                    cif = value;
                else if (valType == "email" || labelCheck.Contains("email", StringComparison.OrdinalIgnoreCase))
                    email = value;
                else if (valType == "phone" || labelCheck.Contains("telefon", StringComparison.OrdinalIgnoreCase)
                         || labelCheck.Contains("tel", StringComparison.OrdinalIgnoreCase))
                    phone = value;

                // This sits outside the else-if chain and only the first field whose name contains
                // "nume" or "denumire" sets it. That field may also have been classified above.
                if (companyName == null && (m.Name.Contains("nume", StringComparison.OrdinalIgnoreCase)
                                            || m.Name.Contains("denumire", StringComparison.OrdinalIgnoreCase)
                   ))
                    companyName = value;
            }

            // Non-blank petent values sent in the request override the ones taken from the form
            // fields.
            if (!string.IsNullOrWhiteSpace(req.PetentFullName)) companyName = req.PetentFullName.Trim();
            if (!string.IsNullOrWhiteSpace(req.PetentEmail)) email = req.PetentEmail.Trim();
            if (!string.IsNullOrWhiteSpace(req.PetentPhone)) phone = req.PetentPhone.Trim();

            var contactCnpFromReq = string.IsNullOrWhiteSpace(req.PetentContactCnp) ? null : req.PetentContactCnp.Trim();
            // A CNP found among the form fields takes priority over the contact CNP sent in the
            // request.
            var effectivePersonCnp = !string.IsNullOrWhiteSpace(cnp) ? cnp : contactCnpFromReq;

            int? petentId = null;
            int? petentRepresentativeId = null;

            // 3) Resolve petent exactly like current wizard (PF vs PJ)
            if (req.PetentPersonId.HasValue)
            {
                // An explicit person id must exist in the unit's directory; otherwise
                // PETENT_PERSON_NOT_FOUND is thrown.
                var persons = await _authDirectory.GetPersonsAsync(unitId);
                var existing = persons.FirstOrDefault(p => p.Id == req.PetentPersonId.Value);
                if (existing == null) throw new Exception("PETENT_PERSON_NOT_FOUND");
                petentId = existing.Id;
            }
            else if (!string.IsNullOrWhiteSpace(cif))
            {
                // Spaces and every "RO" in any case are removed, so "ro 123 456" becomes "123456".
                // Stored CIFs are normalized the same way before comparing.
                var normalizedCif = cif.Replace(" ", string.Empty).Replace("RO", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
                if (string.IsNullOrWhiteSpace(normalizedCif))
                    throw new Exception("CIF invalid.");

                var companies = await _authDirectory.GetCompaniesAsync(unitId);
                var company = companies.FirstOrDefault(c =>
                    string.Equals((c.Cif ?? "").Replace(" ", "").Replace("RO", "", StringComparison.OrdinalIgnoreCase).Trim(),
                        normalizedCif, StringComparison.OrdinalIgnoreCase));

                if (company == null)
                {
                    // A company missing from the directory is fetched by CIF and saved. A null
                    // result or null Company throws ANAF_LOOKUP_FAILED.
                    company = (await FetchCompanyFromAnafAsync(normalizedCif, unitId))?.Company ?? throw new Exception("ANAF_LOOKUP_FAILED");
                    await _authDirectory.SaveCompanyAsync(company, unitId);
                }
                petentId = company.Id;

                var contacts = await _authDirectory.GetCompanyContactPeopleAsync(unitId);
                // The first active contact link found becomes the representative, and no new
                // contact is created.
                var link = contacts.FirstOrDefault(x => x.CompanyId == company.Id && x.IsInactive != true);
                if (link != null)
                {
                    petentRepresentativeId = link.PersonId;
                }
                else
                {
                    // Each contact value falls back from the request field to the value taken from
                    // the form. The CNP is the exception: it comes only from the request. A
                    // missing name throws CONTACT_REQUIRED.
                    var repName = !string.IsNullOrWhiteSpace(req.PetentFullName) ? req.PetentFullName.Trim() : companyName?.Trim();
                    var repEmailEff = !string.IsNullOrWhiteSpace(req.PetentEmail) ? req.PetentEmail.Trim() : email?.Trim();
                    var repPhoneEff = !string.IsNullOrWhiteSpace(req.PetentPhone) ? req.PetentPhone.Trim() : phone?.Trim();
                    var repCnp = !string.IsNullOrWhiteSpace(req.PetentContactCnp) ? req.PetentContactCnp.Trim() : null;

                    if (string.IsNullOrWhiteSpace(repName))
                        throw new Exception("CONTACT_REQUIRED");

                    Authenticator.DirectoryPerson? existingRep = null;
                    // Without a request CNP, no existing person is matched, so a new
                    // representative is always created below.
                    if (!string.IsNullOrWhiteSpace(repCnp))
                    {
                        var peopleForUnit = await _authDirectory.GetPersonsAsync(unitId);
                        existingRep = peopleForUnit.FirstOrDefault(p =>
                            string.Equals((p.PersonalIdentificationNumber ?? "").Trim(), repCnp, StringComparison.OrdinalIgnoreCase));
                    }

                    if (existingRep != null)
                    {
                        petentRepresentativeId = existingRep.Id;
                        var coRows = await _authDirectory.GetCompanyContactPeopleAsync(unitId);
                        var existingCo = coRows.FirstOrDefault(x => x.CompanyId == company.Id && x.PersonId == existingRep.Id);
                        // The link is added only when no row exists for this company and person.
                        // An inactive link for the pair is therefore left as it is rather than
                        // duplicated.
                        if (existingCo == null)
                        {
                            await _authDirectory.SaveCompanyContactPersonAsync(new Authenticator.DirectoryCompanyContactPerson
                            {
                                CompanyId = company.Id,
                                PersonId = existingRep.Id,
                                UnitId = unitId,
                                IsInactive = false
                            }, unitId);
                        }
                    }
                    else
                    {
                        petentRepresentativeId = await CreateCompanyRepresentativeAsync(
                            company, repName, repEmailEff, repPhoneEff, repCnp, unitId);
                    }
                }
            }
            else
            {
                // Person path: a blank CNP is passed as null, together with the extracted name,
                // email and phone.
                var personPayload = !string.IsNullOrWhiteSpace(effectivePersonCnp) ? effectivePersonCnp : null;
                petentId = await ResolvePfPetentAsync(personPayload, companyName, email, phone, unitId);
            }

            // A missing user id reaches the workflow as 0.
            var uid = userId ?? 0;

            // 5) Persist from pending
            DmsOnlineFormPending? pending = null;
            // Becomes true only after this call has saved its own lock, so the catch block never
            // clears a lock held by another call.
            var releaseLockOnError = false;

            try
            {
                pending = await _dmsDB.DmsOnlineFormPendings
                    .Include(x => x.DmsOnlineFormPendingAttachments)
                    .FirstOrDefaultAsync(x =>
                        x.UnitId == unitId &&
                        x.CategoryId == categoryId &&
                        x.OrderId == orderId);

                if (pending == null)
                    throw new Exception("PENDING_NOT_FOUND");

                // Checked before the lock, so a repeat call after success returns quietly even if
                // the row is locked.
                if (pending.SubmittedAt != null)
                    return new OnlineFormSubmitResultDto { Success = true, FlowRootFileFolderId = 0, RegistrationNumber = null };

                if (pending.IsLocked)
                    throw new Exception("PENDING_LOCKED");

                // Expiry is compared with Romanian local time, and an expiry equal to now counts
                // as expired.
                var nowRo = OraRomaniei();
                if (pending.ExpiresAt.HasValue && pending.ExpiresAt.Value <= nowRo)
                    throw new Exception("PENDING_EXPIRED");

                // LOCK pending while submitting (prevent concurrent submit)
                pending.IsLocked = true;
                // The lock is saved before any further work, so a second call that reads the row
                // afterwards stops at PENDING_LOCKED.
                await _dmsDB.Instance.SaveChangesAsync();
                releaseLockOnError = true;

                // Flow must be present (pending must have been signed and moved to workflow)
                if (pending.TempMainFileFolderId == null || pending.TempMainFileFolderId <= 0)
                    throw new Exception("PENDING_NOT_SIGNED_YET");

                // The signed temporary main folder is what becomes the flow root.
                var flowRootFolderId = pending.TempMainFileFolderId.Value;

                // Apply NOW extra fields on main file folder (flow root)
                await SaveOnlineFormExtraFieldsAsync(flowRootFolderId, unitId, categoryId, extraFields, valuesByName);

                // Picks the lowest-id template that is neither archived nor deleted: with
                // templates 7 and 12, 7 is used.
                var tamplateId = await _dmsDB.DmsFlowTamplates
                    .Where(t => t.CategoryId == categoryId && !t.IsArchived && t.IsDeleted != true)
                    .OrderBy(t => t.Id)
                    .Select(t => (int?)t.Id)
                    .FirstOrDefaultAsync();

                if (tamplateId == null)
                    throw new Exception("Nu există un flux definit pentru categoria selectată.");

                // PetentType is "company" when a representative is set, "person" when only a
                // petent is set, and null when there is no petent.
                var petentData = new PetentDataDTO
                {
                    PetentId = petentId,
                    PetentType = petentId.HasValue ? (petentRepresentativeId.HasValue ? "company" : "person") : null,
                    PetentRepresentativeId = petentRepresentativeId,
                    PetentObservations = null,
                    DeliverableCategoryIds = null
                };

                var result = await _workFlowService.RegisterAndStartFlowAsync(
                    flowRootFolderId,
                    tamplateId.Value,
                    uid,
                    petentData
                );

                // Attachments go into the folder id returned by the workflow, not into the
                // temporary id passed in.
                var flowRootFileFolderId = (int)result.FlowRootFileFolderId;

                // Move attachments into flow root folder
                foreach (var att in pending.DmsOnlineFormPendingAttachments ?? new List<DmsOnlineFormPendingAttachment>())
                {
                    // Each attachment keeps its own category when it is cloned.
                    await CloneFileFolderToTargetFolderAsync(att.TempFileFolderId, flowRootFileFolderId, att.CategoryId);
                }

                // Kept in a local because the pending row is removed and the tracker cleared
                // before cleanup runs.
                var tempRootFolderId = pending.TempRootFolderId;

                // Cleanup pending temp rows, then the temporary files and folders
                if (pending.DmsOnlineFormPendingAttachments?.Count > 0)
                    _dmsDB.DmsOnlineFormPendingAttachments.RemoveRange(pending.DmsOnlineFormPendingAttachments);

                // The attachment rows and the pending row are deleted in the single save that
                // follows.
                _dmsDB.DmsOnlineFormPendings.Remove(pending);

                await _dmsDB.Instance.SaveChangesAsync();

                // Detaches every entity loaded so far, including the removed pending row, before
                // the folder cleanup runs.
                _dmsDB.Instance.ChangeTracker.Clear();

                await CleanUpAsync(tempRootFolderId);

                // The recipient comes from the pending row still held in memory, not from the
                // request's PetentEmail.
                if (!string.IsNullOrWhiteSpace(pending.PetentEmail))
                {
                    try
                    {
                        var recipientEmail = pending.PetentEmail.Trim();
                        var statusUrl = DocumentStatusLinks.ForUnit(unitId, _configuration, _httpContextAccessor);
                        // Hangfire stores the call with its arguments as they are evaluated here,
                        // so the address, register number and status link are fixed at enqueue
                        // time.
                        BackgroundJob.Enqueue<OnlineFormsService>(service => service.SendRegistrationConfirmationAsync(recipientEmail, result.MainRegisterNumber, statusUrl));
                    }
                    catch (Exception ex)
                    {
                        // Submit success — confirmation enqueue is best-effort.
                        _logger.LogError(ex, "Could not queue registration confirmation for folder {FolderId}", flowRootFileFolderId);
                    }
                }


                // The registration number comes from the workflow result, and the folder id is the
                // returned flow root.
                return new OnlineFormSubmitResultDto
                {
                    Success = true,
                    FlowRootFileFolderId = flowRootFileFolderId,
                    RegistrationNumber = result.MainRegisterNumber
                };
            }
            catch
            {
                // Unlock pending on error so it can be retried; a call refused before it took
                // the lock (PENDING_LOCKED) leaves the other call's lock in place.
                if (pending != null && releaseLockOnError)
                {
                    // Releases this call's lock so the same order can be submitted again. The
                    // original exception is then rethrown unchanged.
                    pending.IsLocked = false;
                    await _dmsDB.Instance.SaveChangesAsync();
                }
                throw;
            }

        }
    }
}
