/*
 * Copies a category's extra-field definitions and their translations from one unit and category to
 * another, and fetches a value for an API-driven field from an external HTTP endpoint. Cloning
 * runs in one database transaction: target fields can first be deleted together with their values
 * and translations, then each source field is inserted, and Sum fields have their source ids
 * remapped to the new copies. Value resolution builds a case-insensitive lookup of the current
 * metadata values and fills {{key}} placeholders in the URL and body from it. It then checks the
 * URL, sends a GET or POST with the configured headers and the forwarded Authorization header,
 * selects a value from the JSON response and normalizes it for the field type. All members share
 * the _dmsDB context, and the HTTP path also uses _httpClientFactory and _httpContextAccessor.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Data.SqlTypes;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class ExtraFieldsService : IExtraFieldsService
{
    /// <summary>
    /// Returns true only when the whole clone commits; every rejection or failure surfaces as an
    /// exception rather than false.
    /// </summary>
    public async Task<bool> InitializeCategoryMetadataAsync(
     InitializeCategoryMetadataDTO model,
     bool isSuperAdmin,
     int? languageId = null)
    {
        // Authorization is checked before the model, so a caller who is not a super admin gets
        // UnauthorizedAccessException even when the model is null.
        if (!isSuperAdmin)
            throw new UnauthorizedAccessException(
                "Doar utilizatorii de tip superAdmin pot clona metadate între unități.");

        if (model == null)
            throw new Exception("Datele pentru inițializare lipsesc.");

        if (model.SourceUnitId <= 0 || model.TargetUnitId <= 0)
            throw new Exception("Unitatea sursă și unitatea destinație sunt obligatorii.");

        if (model.SourceCategoryId <= 0 || model.TargetCategoryId <= 0)
            throw new Exception("Categoria sursă și categoria țintă sunt obligatorii.");

        // Only the exact same unit-and-category pair is rejected: two categories of one unit, or
        // the same category id under two units, both pass.
        if (model.SourceUnitId == model.TargetUnitId &&
            model.SourceCategoryId == model.TargetCategoryId)
            throw new Exception("Categoria sursă nu poate fi aceeași cu categoria țintă.");

        // Each category must exist and belong to the unit sent with it, so a category id paired
        // with another unit's id fails here.
        var sourceCategoryExists = await _dmsDB.DmsCategories
            .AnyAsync(c => c.Id == model.SourceCategoryId &&
                           c.UnitId == model.SourceUnitId);

        if (!sourceCategoryExists)
            throw new Exception("Categoria sursă nu există în unitatea sursă.");

        var targetCategoryExists = await _dmsDB.DmsCategories
            .AnyAsync(c => c.Id == model.TargetCategoryId &&
                           c.UnitId == model.TargetUnitId);

        if (!targetCategoryExists)
            throw new Exception("Categoria țintă nu există în unitatea destinație.");

        // Read without tracking and in DisplayOrder, so the copies are inserted in display order
        // and later SaveChanges calls never touch the source rows.
        var sourceFields = await _dmsDB.DmsExtraFields
            .AsNoTracking()
            .Include(x => x.DmsExtraFieldsTranslations)
            .Where(x => x.UnitId == model.SourceUnitId &&
                        x.CategoryId == model.SourceCategoryId)
            .OrderBy(x => x.DisplayOrder)
            .ToListAsync();

        // An empty source aborts before the transaction opens, so ReplaceExisting never clears a
        // target when there is nothing to copy.
        if (!sourceFields.Any())
            throw new Exception("Categoria sursă nu are metadate.");

        // Everything up to CommitAsync runs in this transaction; an exception before the commit
        // leaves it uncommitted, and disposal rolls it back, including the deletions.
        await using var transaction = await _dmsDB.Instance.Database.BeginTransactionAsync();

        if (model.ReplaceExisting)
        {
            var targetFields = await _dmsDB.DmsExtraFields
                .Include(x => x.DmsExtraFieldsTranslations)
                .Where(x => x.UnitId == model.TargetUnitId &&
                            x.CategoryId == model.TargetCategoryId)
                .ToListAsync();

            if (targetFields.Any())
            {
                var targetFieldIds = targetFields.Select(x => x.Id).ToList();

                // Values are filtered by the target unit as well as the field ids, while
                // translations are matched only by field id.
                var targetValues = await _dmsDB.DmsExtraFieldValues
                    .Where(x => x.UnitId == model.TargetUnitId &&
                                x.ExtraFieldId.HasValue &&
                                targetFieldIds.Contains(x.ExtraFieldId.Value))
                    .ToListAsync();

                if (targetValues.Any())
                    _dmsDB.DmsExtraFieldValues.RemoveRange(targetValues);

                var targetTranslations = await _dmsDB.DmsExtraFieldsTranslations
                    .Where(x => x.ExtraFieldId.HasValue &&
                                targetFieldIds.Contains(x.ExtraFieldId.Value))
                    .ToListAsync();

                if (targetTranslations.Any())
                    _dmsDB.DmsExtraFieldsTranslations.RemoveRange(targetTranslations);

                _dmsDB.DmsExtraFields.RemoveRange(targetFields);
                // Deletions are saved before any insert. Without ReplaceExisting the copies are
                // added beside the target's existing fields, so names can repeat there.
                await _dmsDB.Instance.SaveChangesAsync();
            }
        }

        // Maps each source field id to its copy; the Sum remapping below looks the old ids up
        // here.
        var copies = new Dictionary<int, DmsExtraField>();
        foreach (var sourceField in sourceFields)
        {
            var newField = new DmsExtraField
            {
                Name = sourceField.Name,
                UnitId = model.TargetUnitId,
                Required = sourceField.Required,
                TypeCode = sourceField.TypeCode,
                CategoryId = model.TargetCategoryId,
                ValueList = sourceField.ValueList,
                FileFolderTab = sourceField.FileFolderTab,
                DisplayOrder = sourceField.DisplayOrder,
                IsFromTemplate = sourceField.IsFromTemplate,
                UiTypeCode = sourceField.UiTypeCode,
                DataSourceCode = sourceField.DataSourceCode,
                MinLength = sourceField.MinLength,
                MaxLength = sourceField.MaxLength,
                ValidationType = sourceField.ValidationType,
                Regex = sourceField.Regex,
                DefaultValue = sourceField.DefaultValue,
                DefaultUseCurrentDate = sourceField.DefaultUseCurrentDate,
                DataSourceProperties = sourceField.DataSourceProperties,
                SumEnabled = sourceField.SumEnabled,

                IsApiDriven = sourceField.IsApiDriven,
                ApiMethod = sourceField.ApiMethod,
                ApiUrl = sourceField.ApiUrl,
                ApiBodyTemplate = sourceField.ApiBodyTemplate,
                ApiHeadersJson = sourceField.ApiHeadersJson,
                ApiResponsePath = sourceField.ApiResponsePath,
                ApiKey = sourceField.ApiKey,
                ApiAutoFillOnLoad = sourceField.ApiAutoFillOnLoad,
                ApiOverwriteExistingValue = sourceField.ApiOverwriteExistingValue,

                AlertEnabled = sourceField.AlertEnabled,
                AlertDaysBefore = sourceField.AlertDaysBefore,
                AlertChannels = sourceField.AlertChannels
            };

            _dmsDB.DmsExtraFields.Add(newField);
            // Saving per field gives newField.Id its database value, which the translation rows
            // and the Sum remapping need; translations added below stay pending until the final
            // save.
            await _dmsDB.Instance.SaveChangesAsync();
            copies[sourceField.Id] = newField;

            // A null translation collection counts as empty, and only LanguageId and Name are
            // carried over to the copy.
            foreach (var tr in sourceField.DmsExtraFieldsTranslations ?? new List<DmsExtraFieldsTranslation>())
            {
                _dmsDB.DmsExtraFieldsTranslations.Add(new DmsExtraFieldsTranslation
                {
                    ExtraFieldId = newField.Id,
                    LanguageId = tr.LanguageId,
                    Name = tr.Name
                });
            }
        }

        // A Sum field's sources point at the copies in the target category.
        foreach (var sum in copies.Values.Where(f => f.TypeCode == ExtendedMetadata.Sum))
            sum.DataSourceProperties = JsonSerializer.Serialize(CalculatedMetadata.SourceIds(sum.DataSourceProperties).Select(id => copies.TryGetValue(id, out var f) ? f.Id : id));

        // Writes the pending translations and the remapped Sum sources. Example: source fields 10
        // and 11 copied as 50 and 51 turn Sum sources [10, 11, 99] into [50, 51, 99], keeping any
        // id with no copy unchanged.
        await _dmsDB.Instance.SaveChangesAsync();
        await transaction.CommitAsync();

        return true;
    }
    /// <summary>
    /// Collects the distinct trimmed names found inside {{...}}, compared ignoring case and keeping
    /// the first spelling; "{{ Nr }}-{{nr}}-{{ }}" yields just ["Nr"].
    /// </summary>
    private List<string> ExtractTemplateKeys(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
            return new List<string>();

        return Regex.Matches(template, @"\{\{(.*?)\}\}")
            .Cast<Match>()
            .Select(m => m.Groups[1].Value.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Replaces each {{key}} with its value from the dictionary, using that dictionary's comparer;
    /// a missing key or a null value becomes empty. Example: {"cnp":"{{cnp}}"} with cnp = 123 gives
    /// {"cnp":"123"}. A blank template comes back unchanged, and null comes back as an empty
    /// string.
    /// </summary>
    private string ResolveTemplate(string? template, Dictionary<string, string?> values)
    {
        if (string.IsNullOrWhiteSpace(template))
            return template ?? string.Empty;

        return Regex.Replace(template, @"\{\{(.*?)\}\}", match =>
        {
            var key = match.Groups[1].Value.Trim();

            if (values.TryGetValue(key, out var value))
                return value ?? string.Empty;

            return string.Empty;
        });
    }

    /// <summary>
    /// Works like ResolveTemplate, but each value goes through Uri.EscapeDataString, so "a b/c" is
    /// inserted as "a%20b%2Fc" and stays inside its placeholder's position; missing or empty values
    /// leave nothing, e.g. "?id=".
    /// </summary>
    private string ResolveUrlTemplate(string? template, Dictionary<string, string?> values)
    {
        if (string.IsNullOrWhiteSpace(template))
            return template ?? string.Empty;

        return Regex.Replace(template, @"\{\{(.*?)\}\}", match =>
        {
            var key = match.Groups[1].Value.Trim();

            if (values.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                return Uri.EscapeDataString(value);

            return string.Empty;
        });
    }

    /// <summary>
    /// Returns scalar text or compact JSON; null when the body is blank, the path matches nothing,
    /// the root is a scalar and a path is set, or the selected token is JSON null.
    /// </summary>
    private string? ExtractValueFromJson(string json, string? path)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        json = json.Trim();

        JToken root;
        try
        {
            root = JToken.Parse(json);
        }
        catch
        {
            // A body that is not JSON is returned raw only when no path is configured; with a path
            // there is nothing to select, so null.
            return string.IsNullOrWhiteSpace(path) ? json : null;
        }

        // Dacă backend-ul extern întoarce un JSON string care conține alt JSON,
        // îl dezambalăm.
        if (root.Type == JTokenType.String)
        {
            var nested = root.Value<string>();

            if (!string.IsNullOrWhiteSpace(nested))
            {
                nested = nested.Trim();

                // Only strings shaped like an object or array are parsed again: a body such as
                // "{\"v\":5}" sent as a JSON string becomes the object {"v":5}. If that parse
                // fails, root stays the string.
                if ((nested.StartsWith("{") && nested.EndsWith("}")) ||
                    (nested.StartsWith("[") && nested.EndsWith("]")))
                {
                    try
                    {
                        root = JToken.Parse(nested);
                    }
                    catch
                    {
                        // rămâne stringul inițial
                    }
                }
            }
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            // Numbers are formatted with the invariant culture (a float 12.50 gives "12.50"),
            // booleans give "True" or "False", and objects and arrays give compact JSON.
            return root.Type switch
            {
                JTokenType.String => root.Value<string>(),
                JTokenType.Integer => root.Value<long>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Float => root.Value<decimal>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Boolean => root.Value<bool>().ToString(),
                JTokenType.Null => null,
                _ => root.ToString(Newtonsoft.Json.Formatting.None)
            };
        }

        // A path cannot be applied to a scalar root, so the result is null instead of an error.
        if (root.Type != JTokenType.Object && root.Type != JTokenType.Array)
            return null;

        // SelectToken takes a JSONPath such as "data.items[0].value"; with no match it returns
        // null rather than throwing.
        var token = root.SelectToken(path);
        if (token == null)
            return null;

        return token.Type switch
        {
            JTokenType.String => token.Value<string>(),
            JTokenType.Integer => token.Value<long>().ToString(CultureInfo.InvariantCulture),
            JTokenType.Float => token.Value<decimal>().ToString(CultureInfo.InvariantCulture),
            JTokenType.Boolean => token.Value<bool>().ToString(),
            JTokenType.Null => null,
            _ => token.ToString(Newtonsoft.Json.Formatting.None)
        };
    }

    /// <summary>
    /// Blank input comes back as it is, a value that does not parse stays raw, and codes not listed
    /// here, including 5, pass through unchanged.
    /// </summary>
    private string? NormalizeApiValueForFieldType(string? rawValue, int typeCode)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return rawValue;

        return typeCode switch
        {
            // STRING
            1 => rawValue,

            // INT
            2 => long.TryParse(
                    rawValue,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var intResult
                )
                ? intResult.ToString(CultureInfo.InvariantCulture)
                : rawValue,

            // FLOAT
            3 => decimal.TryParse(
                    rawValue,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var decimalResult
                )
                ? decimalResult.ToString(CultureInfo.InvariantCulture)
                : rawValue,

            // DATE
            4 => DateTime.TryParse(rawValue, out var dateValue)
                ? dateValue.ToString("yyyy-MM-dd")
                : rawValue,

            // BOOLEAN
            6 => bool.TryParse(rawValue, out var boolValue)
                ? boolValue.ToString()
                : rawValue,

            _ => rawValue
        };
    }

    /// <summary>
    /// Runs after placeholders are filled, so a URL whose placeholders all came back empty can fail
    /// here; only absolute http or https URLs pass.
    /// </summary>
    private void ValidateAllowedApiUrl(string resolvedUrl)
    {
        if (string.IsNullOrWhiteSpace(resolvedUrl))
            throw new Exception("URL-ul API este gol.");

        if (!Uri.TryCreate(resolvedUrl, UriKind.Absolute, out var uri))
            throw new Exception("URL-ul API nu este valid.");

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new Exception("Sunt permise doar URL-uri HTTP sau HTTPS.");
    }

    /// <summary>
    /// Builds the case-insensitive lookup that both templates read. Each field adds up to three
    /// keys, and the first one wins: field 7 with ApiKey "cnp" and Name "CNP" adds "cnp", skips
    /// "CNP" as a duplicate, and adds "field:7".
    /// </summary>
    private async Task<Dictionary<string, string?>> BuildMetadataValuesDictionaryAsync(
       int categoryId,
       int unitId,
       int? fileFolderId,
       List<ExtraFieldDTO>? currentFields)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // The caller's field list is used when it is non-empty; otherwise the stored fields are
        // loaded, with 0 standing for no folder.
        var sourceFields = currentFields != null && currentFields.Any()
            ? currentFields
            : await GetExtraFieldsByCategoryAsync(unitId, categoryId, null, fileFolderId ?? 0);

        foreach (var field in sourceFields)
        {
            var key = !string.IsNullOrWhiteSpace(field.ApiKey)
                ? field.ApiKey!
                : field.Name;

            if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key))
            {
                result[key] = field.Value;
            }

            // fallback și pe nume
            if (!string.IsNullOrWhiteSpace(field.Name) && !result.ContainsKey(field.Name))
            {
                result[field.Name] = field.Value;
            }

            if (field.Id > 0)
            {
                var byIdKey = $"field:{field.Id}";
                if (!result.ContainsKey(byIdKey))
                {
                    result[byIdKey] = field.Value;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Looks the field up within the unit, checks its API settings, fills the URL and body
    /// templates, sends the request and returns the extracted value normalized for the field's
    /// type.
    /// </summary>
    public async Task<string?> ResolveApiExtraFieldValueAsync(
    ResolveApiExtraFieldValueDTO model,
    int unitId)
    {
        if (model == null)
            throw new Exception("Modelul pentru rezolvare lipsește.");

        if (model.ExtraFieldId <= 0)
            throw new Exception("ExtraFieldId este obligatoriu.");

        var extraField = await _dmsDB.DmsExtraFields
            .FirstOrDefaultAsync(x => x.Id == model.ExtraFieldId && x.UnitId == unitId);

        if (extraField == null)
            throw new Exception("Metadatele nu au fost găsite.");

        // Sum fields are rejected with ArgumentException before any API setting is checked.
        if (extraField.TypeCode == (int)ExtendedMetadataTypeCode.Sum)
            throw new ArgumentException("Câmpul Sumă este calculat automat din metadatele selectate.");

        if (extraField.IsApiDriven != true)
            throw new Exception("Metadatele selectate nu sunt configurate pentru API.");

        if (string.IsNullOrWhiteSpace(extraField.ApiMethod))
            throw new Exception("Metoda API nu este configurată.");

        if (string.IsNullOrWhiteSpace(extraField.ApiUrl))
            throw new Exception("URL-ul API nu este configurat.");

        // The URL is checked only after substitution, because placeholder values can change the
        // host or scheme.
        var valuesDictionary = await BuildMetadataValuesDictionaryAsync(
            model.CategoryId,
            unitId,
            model.FileFolderId,
            model.CurrentFields);

        var resolvedUrl = ResolveUrlTemplate(extraField.ApiUrl, valuesDictionary);
        var resolvedBody = ResolveTemplate(extraField.ApiBodyTemplate, valuesDictionary);

        ValidateAllowedApiUrl(resolvedUrl);

        // Trimming and upper-casing make " post " count as POST; any other method first builds a
        // GET request and is rejected further down, after the headers are parsed.
        var method = extraField.ApiMethod.Trim().ToUpperInvariant();

        var client = _httpClientFactory.CreateClient();
        // The 300-second timeout is set on the client taken from the factory for this request.
        client.Timeout = TimeSpan.FromSeconds(300);

        using var request = new HttpRequestMessage(
            method == "POST" ? HttpMethod.Post : HttpMethod.Get,
            resolvedUrl);

        // Each property of the configured JSON object becomes a request header with its value's
        // text; a parse error or a non-object document is reported as "Headers JSON invalid" and
        // replaces the original exception.
        if (!string.IsNullOrWhiteSpace(extraField.ApiHeadersJson))
        {
            try
            {
                var headersObj = JObject.Parse(extraField.ApiHeadersJson);
                foreach (var prop in headersObj.Properties())
                {
                    request.Headers.TryAddWithoutValidation(prop.Name, prop.Value?.ToString());
                }
            }
            catch
            {
                throw new Exception("Headers JSON invalid.");
            }
        }

        // forward JWT catre host-ul extern dacă headerul lipsește
        ForwardCurrentAuthorizationHeaderIfMissing(request);

        if (method == "POST")
        {
            // The resolved body is sent even when it is empty; the content type is then replaced
            // with application/json, which carries no charset parameter.
            request.Content = new StringContent(
                resolvedBody ?? string.Empty,
                Encoding.UTF8);

            // asigură content-type JSON
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }
        else if (method != "GET")
        {
            throw new Exception("Sunt permise doar metodele GET și POST.");
        }

        // The body is read before the status is checked, so the error message for a failed call
        // can include it.
        using var response = await client.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new Exception(
                $"API-ul extern a returnat {(int)response.StatusCode}: {responseContent}");
        }

        var extractedValue = ExtractValueFromJson(responseContent, extraField.ApiResponsePath);

        // Extended type codes go to ExtendedMetadata.Normalize; any other code uses the typed
        // conversion, and a null TypeCode counts as 1, so the text comes back unchanged.
        var normalizedValue = ExtendedMetadata.IsExtended(extraField.TypeCode)
            ? ExtendedMetadata.Normalize(extraField.TypeCode!.Value,
                                         extractedValue,
                                         extraField.DataSourceProperties,
                                         false)
            : NormalizeApiValueForFieldType(extractedValue, extraField.TypeCode ?? 1);
        return normalizedValue;
    }

    /// <summary>
    /// Runs after the configured headers are added, so a configured Authorization header wins;
    /// otherwise the first Authorization value of the current incoming request is copied, and
    /// nothing is added when there is no HttpContext or the value is blank.
    /// </summary>
    private void ForwardCurrentAuthorizationHeaderIfMissing(HttpRequestMessage request)
    {
        if (request.Headers.Contains("Authorization")) return;

        var incomingAuthHeader = _httpContextAccessor.HttpContext?.Request?
            .Headers["Authorization"]
            .FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(incomingAuthHeader))
        {
            request.Headers.TryAddWithoutValidation("Authorization", incomingAuthHeader);
        }
    }
}
