/*
 * Holds the payment fee upsert and disable operations, one public and one anonymous-safe read of
 * category configuration, super-admin unit listing, cloning and hard deletion of categories, and
 * helpers that turn stored list columns into normalized lists. Stored list columns for signature
 * types, add-file methods and group scope IDs may hold either a JSON array or a comma-separated
 * string; the Parse helpers accept both, while the ToStorage helpers always write a JSON array or
 * null. Department helpers validate IDs against the authenticator directory on write and attach
 * names from the same directory on read. Writes go through `_dmsDB` and are committed by
 * `SaveChangesAsync` on its Instance.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOPelrelin.Authenticator.Client;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        // ══════════════════════════════════════════════════════════════
        // PAYMENT FEES (TAXE)
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Creează sau actualizează o taxă.
        ///
        /// Dacă modulul de taxe folosește catalogul, dto.Code trebuie să existe în catalog.
        /// Numele (și Amount dacă e controlat) sunt forțate din catalog. Se verifică apoi
        /// și configurarea plăților pentru unitate.
        /// </summary>
        public async Task<int> UpsertPaymentFeeAsync(PaymentFeeDto dto, int unitId)
        {
            // A null DTO is rejected before any catalog or database call, so nothing is read or
            // staged for invalid input.
            if (dto is null)
                throw new ArgumentNullException(nameof(dto));

            if (string.IsNullOrWhiteSpace(dto.Code))
                throw new InvalidOperationException(
                    "PaymentFee.Code este obligatoriu.");

            // The trimmed code is used both for the catalog lookup and as the stored key, so " TX1
            // " and "TX1" resolve to the same fee.
            var code = dto.Code.Trim();

            // ── Catalog ──
            var (catalogEnabled, catalogTaxes, catalogManagesAmounts) = await _onlineFormTaxService
                .GetTaxes(unitId);

            // With the catalog enabled, client-supplied Name, and Amount when the catalog manages
            // amounts, are overwritten before validation, so the checks below apply to catalog
            // values rather than to what the caller sent.
            if (catalogEnabled)
            {
                // The catalog match is an exact, case-sensitive comparison on the trimmed code; an
                // unknown code stops the upsert before anything is saved.
                var catalogTax = catalogTaxes
                    .FirstOrDefault(x => x.TaxCode == code)
                    ?? throw new InvalidOperationException(
                        "Codul taxei nu există în modulul de taxe.");

                dto.Name = catalogTax.Name;

                // Suma se impune doar dacă modulul controlează suma.
                if (catalogManagesAmounts)
                {
                    dto.Amount = catalogTax.Amount;
                }

                // Runs only on the catalog path and before any entity is staged, so an exception
                // from this call leaves the database unchanged.
                await _onlineFormTaxService
                    .ValidatePaymentConfiguration(
                        unitId,
                        true);
            }

            // Suma trebuie să fie pozitivă și să aibă max 2 zecimale.
            if (dto.Amount <= 0m || dto.Amount != decimal.Round(dto.Amount, 2))
                throw new InvalidOperationException(
                    "Suma taxei trebuie să fie pozitivă și să aibă cel mult două zecimale.");

            if (string.IsNullOrWhiteSpace(dto.Name))
                throw new InvalidOperationException(
                    "Denumirea taxei este obligatorie.");

            // An existing fee is matched by Id only inside the same unit, so an Id from another
            // unit yields null here instead of that unit's fee.
            var fee = dto.Id > 0
                ? await _dmsDB.DmsPaymentFees.FirstOrDefaultAsync(
                    x => x.Id == dto.Id && x.UnitId == unitId)
                : null;

            // When no Id was given or the Id did not match, the fee is found by unit and code; a
            // new fee is created only when neither lookup finds a row.
            fee ??= await _dmsDB.DmsPaymentFees.FirstOrDefaultAsync(
                x => x.UnitId == unitId && x.Code == code);

            if (fee is null)
            {
                fee = new DmsPaymentFee
                {
                    UnitId = unitId,
                    Code = code
                };

                _dmsDB.DmsPaymentFees.Add(fee);
            }

            // Code is reassigned even on an Id match, so an update by Id can also change the fee's
            // code to the trimmed value from the DTO.
            fee.Code = code;
            fee.Name = dto.Name?.Trim() ?? "";
            fee.Amount = dto.Amount;
            fee.PaymentNotice = dto.PaymentNotice;
            fee.IsActive = dto.IsActive;

            // The fee's Id is read after saving, so for a newly added fee the returned value is
            // the key filled in by the save.
            await _dmsDB.Instance.SaveChangesAsync();

            return fee.Id;
        }

        /// <summary>
        /// Soft-disables a fee instead of deleting it; returns false when no fee with that Id
        /// exists in the unit and true otherwise, including when the fee was already inactive.
        /// </summary>
        public async Task<bool> DisablePaymentFeeAsync(
            int id,
            int unitId)
        {
            var fee = await _dmsDB.DmsPaymentFees.FirstOrDefaultAsync(
                x => x.Id == id && x.UnitId == unitId);

            if (fee is null)
                return false;

            fee.IsActive = false;
            await _dmsDB.Instance.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Reads an ID list column in either format; blank input gives an empty list, never null.
        /// </summary>
        private static List<int> ParseIdsFromDb(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<int>();

            raw = raw.Trim();

            // A JSON array is deserialized as is, keeping duplicates and order; malformed JSON or
            // non-integer elements give an empty list instead of an exception.
            if (raw.StartsWith("["))
            {
                try
                {
                    return JsonSerializer.Deserialize<List<int>>(raw) ?? new List<int>();
                }
                catch
                {
                    return new List<int>();
                }
            }

            // The comma form skips tokens that are not integers and removes duplicates, e.g. "3,
            // x,5,3" becomes [3, 5].
            return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Select(s => int.TryParse(s, out var n) ? (int?)n : null)
                .Where(n => n.HasValue)
                .Select(n => n!.Value)
                .Distinct()
                .ToList();
        }

        // parse signature types din DB ("simple,advanced" sau JSON array)
        private static List<string> ParseSignatureTypesFromDb(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new();

            raw = raw.Trim();

            // The try covers both branches, so a malformed JSON array such as "[simple" yields an
            // empty list rather than an exception.
            try
            {
                if (raw.StartsWith("["))
                {
                    var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw) ?? new();
                    return NormalizeSignatureTypes(list);
                }

                // E.g. "simple, Advanced,foo" splits to three items, and normalization keeps
                // ["simple", "advanced"].
                var items = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToList();

                return NormalizeSignatureTypes(items);
            }
            catch
            {
                return new();
            }
        }

        // normalize signature types -> string JSON array sau null
        private static string? NormalizeSignatureTypesToStorage(List<string>? list)
        {
            // Returns null instead of "[]" when nothing valid remains, so an empty or fully
            // invalid selection is stored as null.
            var norm = NormalizeSignatureTypes(list);
            if (norm.Count == 0)
                return null;

            return System.Text.Json.JsonSerializer.Serialize(norm);
        }

        // whitelist + lower, dedupe
        private static List<string> NormalizeSignatureTypes(IEnumerable<string>? list)
        {
            if (list is null)
                return new();

            // Whitelisting happens before lowercasing because the set compares case-insensitively;
            // Distinct runs after lowercasing, so "Simple" and "simple" collapse into one "simple"
            // and first-seen order is kept.
            return list
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Where(x => AllowedSignatureTypeCodes.Contains(x))
                .Select(x => x.ToLowerInvariant())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Whitelist of signature type codes; lookups ignore case, and stored values are always the
        /// lowercase form.
        /// </summary>
        private static readonly HashSet<string> AllowedSignatureTypeCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            "simple",
            "advanced",
            "qualified"
        };

        /// <summary>
        /// Whitelist of add-file method codes, used both for the AddFileMethods column and for
        /// ProductViewAttachOptions.
        /// </summary>
        private static readonly HashSet<string> AllowedAddFileMethodCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            "upload",
            "upload_ai",
            "template",
            "ai_generate",
            "scan"
        };

        private static string? NormalizeIdsToStorage(List<int>? ids)
        {
            // Null and empty lists are both stored as null, so a category with no IDs has no "[]"
            // value.
            if (ids is null || ids.Count == 0)
                return null;

            // Duplicates are removed keeping first occurrence, e.g. [3, 1, 3] is stored as
            // "[3,1]"; non-positive IDs are not filtered here.
            var distinct = ids.Distinct().ToList();

            return JsonSerializer.Serialize(distinct);
        }

        public async Task<ConfigCategoryDTO?> GetCategoryByIdPublic(int categId)
        {
            // Pentru viewul public, acceptăm doar categorii care sunt într-o configurare Public View.
            // Asta păstrează accesul anonim pe această metodă, dar blochează citirea
            // configurării unei categorii oarecare doar prin cunoașterea ID-ului.
            var isPublicCategory = await _dmsDB.DmsPublicViewConfigs
                .AsNoTracking()
                .AnyAsync(x =>
                    x.CategoryId == categId &&
                    x.IsActive);

            // Returns null without reading the category when no active public view config points
            // at it, which looks the same to the caller as a missing category.
            if (!isPublicCategory)
                return null;

            var category = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Include(x => x.Group)
                .FirstOrDefaultAsync(x => x.Id == categId);

            if (category == null)
            {
                return null;
            }

            // DocumentKind wins when it has text; otherwise RegisterType is used, and the chosen
            // value is trimmed and upper-cased, e.g. " incoming " becomes "INCOMING".
            var kindDb = !string.IsNullOrWhiteSpace(category.DocumentKind)
                ? category.DocumentKind
                : category.RegisterType;

            var kind = NormalizeDocumentKind(kindDb);

            return new ConfigCategoryDTO
            {
                Name = category.Name,
                Id = category.Id,
                UnitId = category.UnitId,

                IsLinear = category.IsLinear,
                ApproveWithoutFile = category.ApproveWithoutFile,
                TaskSettings = category.TaskSettings,

                //  AddFile whitelist (stored)
                AddFileMethods = ParseAddFileMethodsFromDb(category.AddFileMethods),
                //  VIEW: opțiunile dropdown-ului "Atașează Registru-Product"
                ProductViewAttachOptions = ParseAddFileMethodsFromDb(category.ProductViewAttachOptions),
                AddFileTemplateFillMode = category.AddFileTemplateFillMode,
                //  Scan settings
                ScanMode = category.ScanMode,
                ScanAmountValue = category.ScanAmountValue,
                ScanAmountType = category.ScanAmountType,
                ReferenceAutofillEnabled = category.ReferenceAutofillEnabled,
                ReferenceAutofillLabel = category.ReferenceAutofillLabel,
                PublicVerifyOnlyFinal = category.PublicVerifyOnlyFinal,

                HideQuickStats = category.HideQuickStats,
                HideAppliedFilters = category.HideAppliedFilters,
                AllowAdvancedFilters = category.AllowAdvancedFilters,
                HiddenChartKeys = category.HiddenChartKeys,
                ShowImportantFilter = category.ShowImportantFilter,

                GroupId = category.GroupId,
                GroupName = category.Group?.Name,

                // noile câmpuri comasate
                AddToGroupLabel = category.AddToGroupLabel,
                ListGroupScopeIds = ParseIdsFromDb(category.ListGroupScopeIds),
                AutoRegistrationForAll = category.AutoRegistrationForAll,
                AutomationsSettings = category.AutomationsSettings,
                ModalView = category.ModalView,
                SortPetentsAlphabetically = category.SortPetentsAlphabetically,

                // noile câmpuri comasate
                MergeOutgoingFilesEnabled = category.MergeOutgoingFilesEnabled,
                MergeOutgoingFilesEditOnTab = category.MergeOutgoingFilesEditOnTab,
                MergeOutgoingFilesReorderAllowed = category.MergeOutgoingFilesReorderAllowed,
                RegisterExistingFilesEnabled = category.RegisterExistingFilesEnabled,

                // noile campuri pentru ex-clone settings
                SpvSettings = category.SpvSettings,

                //  signature_types pentru UI
                SignatureTypes = ParseSignatureTypesFromDb(category.SignatureTypes),

                // Default departments assigned to a category.
                DepartmentIds = category.DepartmentIds.ToList(),

                // configurare AI din DmsCategories → UI
                AiSettings = category.AiSettings,

                // include electronic
                Electronic = (category.Electronic == 1),

                // precompletări BD
                Division = category.Division,
                Position = category.Position,

                // expunem în DTO (ca să vină în ConfigCategoryDTO)
                Responsible = category.Responsible,

                UseAutomaticNumbering = category.UseAutomaticNumbering,
                AutomaticNumberingGenerateSeries = category.AutomaticNumberingGenerateSeries,

                // expunem nume + procent din taxă (ca să vină în ConfigCategoryDTO)
                ApproverElectronicName = category.ApproverElectronicName,
                ApprovalPercentFromTax = category.ApprovalPercentFromTax,


                AutomationPagePlacement = category.AutomationPagePlacement,

                DeadlineCalendarID = category.DeadlineCalendarID,

                CategoryKind = kind,
                Status = Enum.TryParse(category.Status, out ConfigCategoryStatus status) ? 
                    status : ConfigCategoryStatus.ACTIVE
            };
        }

        /// <summary>
        /// Returns a fill mode only when the methods list contains "template"; the check is
        /// case-sensitive, so methods should already be normalized to lowercase.
        /// </summary>
        private static string? NormalizeTemplateFillMode(string? mode, IEnumerable<string>? methods)
        {
            if (methods is null || !methods.Contains("template"))
                return null;

            // A blank mode means no default, even when templates are enabled.
            if (string.IsNullOrWhiteSpace(mode))
                return null;

            var normalized = mode.Trim().ToLowerInvariant();

            // Only "metadata" and "inline" are accepted after trimming and lowercasing, e.g. "
            // Inline " returns "inline" while "auto" throws.
            if (normalized != "metadata" && normalized != "inline")
                throw new ArgumentException("Modalitatea implicită de completare a șablonului este invalidă.");

            return normalized;
        }

        // parse add-file methods din DB ("upload,scan" sau JSON array)
        private static List<string> ParseAddFileMethodsFromDb(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new();

            raw = raw.Trim();

            try
            {
                // Same dual-format parsing as the signature types parser: a JSON array or a comma
                // list, with any parse failure returning an empty list.
                if (raw.StartsWith("["))
                {
                    var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw) ?? new();
                    return NormalizeAddFileMethods(list);
                }

                var items = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToList();

                return NormalizeAddFileMethods(items);
            }
            catch
            {
                return new();
            }
        }

        // normalize add-file methods -> string JSON array sau null
        private static string? NormalizeAddFileMethodsToStorage(List<string>? list)
        {
            // Returns null when no allowed method remains, e.g. ["fax", " "] is stored as null and
            // ["Scan", "scan", "upload"] as ["scan","upload"].
            var norm = NormalizeAddFileMethods(list);
            if (norm.Count == 0)
                return null;

            return System.Text.Json.JsonSerializer.Serialize(norm);
        }

        // whitelist + lower, dedupe
        private static List<string> NormalizeAddFileMethods(IEnumerable<string>? list)
        {
            if (list is null)
                return new();

            // Same pipeline as signature types: blanks dropped, trimmed, whitelisted without
            // regard to case, then lowercased and deduplicated.
            return list
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Where(x => AllowedAddFileMethodCodes.Contains(x))
                .Select(x => x.ToLowerInvariant())
                .Distinct()
                .ToList();
        }

        public async Task<List<GeneralObjDTO>> GetAllUnitsForSuperAdminAsync()
        {
            // The current user is taken from the request's Items under "User"; with no HTTP
            // context or no such entry the user is null.
            var user = _httpContextAccessor.HttpContext?.Items["User"] as UserDTO;

            // Null users and users whose IsSuperAdmin is false or null are both rejected.
            if (user?.IsSuperAdmin != true)
                throw new UnauthorizedAccessException();

            var units = await _authUnitService.GetAllUnitsNames(user);

            // Unit names come from CompanyName and are sorted by that name after the directory
            // call, not by the directory.
            return units
                .Select(u => new GeneralObjDTO
                {
                    Id = u.Id,
                    Name = u.CompanyName
                })
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Reads the unit identity from the authenticator directory.
        /// </summary>
        public Task<UnitInfoDTO?> GetUnitInfoAsync(int unitId)
            => _authDirectory.GetUnitInfoAsync(unitId);

        /// <summary>
        /// The super-admin check relies on the flag passed by the caller rather than on the current
        /// request's user.
        /// </summary>
        public async Task<bool> CloneCategoryToUnitAsync(int sourceCategoryId, int targetUnitId, bool isSuperAdmin)
        {
            if (!isSuperAdmin)
                throw new UnauthorizedAccessException("Doar Super Admin are acces.");

            // The source is looked up by Id alone, in any unit, and soft-deleted categories
            // (DeletedDate set) are excluded; a missing source returns false instead of throwing.
            var source = await _dmsDB.DmsCategories
                .FirstOrDefaultAsync(c => c.Id == sourceCategoryId && c.DeletedDate == null);

            if (source is null)
                return false;

            // The clone is produced by the entity's own CloneForUnit and saved as a new row; this
            // method copies no related rows.
            var clone = source.CloneForUnit(targetUnitId);
            _dmsDB.DmsCategories.Add(clone);
            await _dmsDB.Instance.SaveChangesAsync();
            return true;

        }

        /// <summary>
        /// Permanently removes a category and its default user link assignments inside one
        /// transaction; it returns true on success and otherwise throws, never returning false.
        /// </summary>
        public async Task<bool> HardDeleteCategoryAsync(int categoryId, int unitId, bool isSuperAdmin)
        {
            if (!isSuperAdmin)
                throw new UnauthorizedAccessException("Doar Super Admin are acces.");
            // The transaction is disposed by await using, so it is also released when the method
            // exits through the rethrow below.
            await using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();
            try
            {
            // Verificăm că există categoria în unitate
            var category = await _dmsDB.DmsCategories
                .FirstOrDefaultAsync(c => c.Id == categoryId && c.UnitId == unitId);

                // A category outside the given unit is treated as an error; the exception is
                // caught below, the transaction rolled back and the exception rethrown to the
                // caller.
                if (category == null)
                    throw new InvalidOperationException($"Categoria cu id={categoryId} nu aparține unității {unitId}.");

                // Debug.WriteLine is conditional on the DEBUG symbol, so these trace lines do not
                // run in release builds.
                Debug.WriteLine($"[HardDeleteCategory] Ștergere categorie {categoryId} din unitatea {unitId}");

            // Ștergem LinkAssignment-urile pentru categorie (FK constraint safety)
            var linkAssignments = await _dmsDB.DmsCategoryDefaultUserLinkAssignments
                .Where(link => link.PetentCategoryId == categoryId)
                .ToListAsync();
            // Link assignments are staged for removal before the category, and both removals are
            // written by the single save below within the transaction.
            _dmsDB.DmsCategoryDefaultUserLinkAssignments.RemoveRange(linkAssignments);
            Debug.WriteLine($"[HardDeleteCategory] Ștersi {linkAssignments.Count} link-uri assignment");

                _dmsDB.DmsCategories.Remove(category);
                await _dmsDB.Instance.SaveChangesAsync();

                Debug.WriteLine($"[HardDeleteCategory] Ștergere completă categoria {categoryId} din unitatea {unitId} + {linkAssignments.Count} link-uri");
            await transaction.CommitAsync();
                return true;

            }
            catch (Exception ex)
            {
                // Rolls back the staged deletes before rethrowing, so a failure leaves both the
                // category and its link assignments in place.
                await transaction.RollbackAsync();
                Debug.WriteLine($"[HardDeleteCategory] EROARE: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Obține categoriile cu configurare "public view".
        /// Folosit pentru selector pe pagina publică.
        /// </summary>
        public async Task<List<ConfigCategoryDTO>> GetCategoriesWithPublicViewAsync(int unitId)
        {
            // Collects distinct category IDs from every public view config row of the unit,
            // whatever its IsActive value; rows without a CategoryId are skipped.
            var publicCategoryIds = await _dmsDB.DmsPublicViewConfigs
                .Where(x => x.UnitId == unitId && x.CategoryId != null)
                .Select(x => x.CategoryId!.Value)
                .Distinct()
                .ToListAsync();

            // Soft-deleted categories are excluded, and only Id and Name are projected, sorted by
            // name, for the public selector.
            return await _dmsDB.DmsCategories
                .Where(c => c.UnitId == unitId
                    && c.DeletedDate == null
                    && publicCategoryIds.Contains(c.Id))
                .OrderBy(c => c.Name)
                .Select(c => new ConfigCategoryDTO { Id = c.Id, Name = c.Name })
                .ToListAsync();
        }

        /// <summary>
        /// Normalizes and checks department IDs before they are stored on a category; the whole
        /// list is rejected if any entry is invalid.
        /// </summary>
        private async Task<List<int>> ValidateCategoryDepartmentsAsync(IEnumerable<int>? departmentIds, int unitId)
        {
            // A null input is treated as empty, and duplicates are removed keeping first order.
            var ids = (departmentIds ?? []).Distinct().ToList();
            // An empty selection returns at once without calling the directory.
            if (ids.Count == 0) return ids;

            var available = (await _authDirectory.GetDepartmentsAsync(unitId)).Select(d => d.Id).ToHashSet();
            // Any ID that is zero, negative or missing from the unit's directory fails the whole
            // list, e.g. [4, 4, 9] with directory departments {4, 7} throws because of 9.
            if (ids.Any(id => id <= 0 || !available.Contains(id)))
                throw new ArgumentException("Selectează departamente din unitatea curentă.");

            return ids;
        }

        private async Task<List<CategoryDepartmentDto>> ResolveCategoryDepartmentsAsync(IEnumerable<int> departmentIds, int unitId)
        {
            // IDs are put into a set, so duplicates from several categories cost nothing extra,
            // and an empty input skips the directory call.
            var ids = departmentIds.ToHashSet();
            if (ids.Count == 0) return [];

            // IDs not found in the unit's directory are dropped without error; results are sorted
            // by name, then by Id for equal names.
            return (await _authDirectory.GetDepartmentsAsync(unitId))
                .Where(d => ids.Contains(d.Id))
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Select(d => new CategoryDepartmentDto { Id = d.Id, Name = d.Name })
                .ToList();
        }

        private async Task PopulateCategoryDepartmentsAsync(List<ConfigCategoryDTO> categories, int unitId)
        {
            // One directory call serves all categories; each category's DepartmentIds must be
            // non-null for SelectMany.
            var departments = await ResolveCategoryDepartmentsAsync(
                categories.SelectMany(c => c.DepartmentIds), unitId);

            // Each category gets only the resolved departments whose Id is in its own
            // DepartmentIds, keeping the name order from the resolver.
            foreach (var category in categories)
                category.Departments = departments
                    .Where(d => category.DepartmentIds.Contains(d.Id))
                    .ToList();
        }

        /// <summary>
        /// Maps a register column key to its value for a register row; key matching is
        /// case-sensitive and unknown keys give null.
        /// </summary>
        private static object? GetRegisterFieldValue(DmsRegister r, string key, PetentDirectory petentDirectory)
        {
            switch (key)
            {
                case "RegistrationNumber":
                    return r.RegistrationNumber;
                case "Number":
                    return r.Number;
                case "Year":
                    return r.Year;
                case "Date":
                    return r.Date;
                // Both PetentId and PetentName return the resolved petent name, not the numeric
                // Id.
                case "PetentId":
                case "PetentName":
                    // The petent is resolved by type and Id; only when PetentId is null is the
                    // representative resolved as a "person". When PetentId is set but resolution
                    // fails, the result is null.
                    return petentDirectory.Resolve(r.PetentType, r.PetentId)?.Name
                        ?? (!r.PetentId.HasValue
                            ? petentDirectory.Resolve("person", r.PetentRepresentativeId)?.Name
                            : null);
                case "PetentRepresentativeId":
                    return r.PetentRepresentativeId;
                case "PetentOutgoingNumber":
                    return r.PetentOutgoingNumber;
                case "DeadlineDays":
                    return r.DeadlineDays;
                case "DeadlineDate":
                    return r.DeadlineDate;
                case "PageCount":
                    return r.PageCount;
                case "PetentObservations":
                    return r.PetentObservations;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the first typed value that is set, checking string, number, date-time, boolean,
        /// then int; if several are set, the earlier one wins.
        /// </summary>
        private static object? GetExtraFieldValue(DmsExtraFieldValue v)
        {
            if (v.StringValue != null)
                return v.StringValue;

            if (v.NumberValue.HasValue)
                return v.NumberValue.Value;

            if (v.DateTimeValue.HasValue)
                return v.DateTimeValue.Value;

            if (v.BooleanValue.HasValue)
                return v.BooleanValue.Value;

            if (v.IntValue.HasValue)
                return v.IntValue.Value;

            return null;
        }

        /// <summary>
        /// A filter condition on a category listing, made of a selector, an operator and a value.
        /// </summary>
        private sealed class CategoryFilterCondition
        {
            public string Selector { get; set; } = "";
            /// <summary>
            /// Operator defaults to "contains" when not supplied, while Selector and Value default
            /// to empty strings rather than null.
            /// </summary>
            public string Operator { get; set; } = "contains";
            public string Value { get; set; } = "";
        }


        /// <summary>The stored document kind, trimmed and upper-cased; null when blank.</summary>
        private static string? NormalizeDocumentKind(string? kind) =>
            string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();

        /// <summary>The category's default departments, with their names from the directory.</summary>
        private async Task<List<CategoryDepartmentDto>> GetCategoryDepartmentsAsync(int categoryId, int unitId)
        {
            // The category row is found by Id only; null means the category does not exist, and
            // the departments are then resolved against the given unit.
            var ids = await _dmsDB.DmsCategories.Where(c => c.Id == categoryId).Select(c => c.DepartmentIds).FirstOrDefaultAsync();
            // A missing category yields an empty list instead of null, and stored IDs not found in
            // the unit's directory are dropped by the resolver.
            return ids == null ? new List<CategoryDepartmentDto>() : await ResolveCategoryDepartmentsAsync(ids, unitId);
        }
    }
}
