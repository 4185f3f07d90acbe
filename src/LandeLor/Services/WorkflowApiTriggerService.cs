/*
 * Stores per-unit HTTP callouts attached to workflow template steps and fires them when a running
 * step is entered or completed. The upsert and delete methods validate and normalize the
 * configuration, check with WorkflowVersionConfigurationGuard before changing anything, and
 * persist through the shared database context. At run time RunTriggersForStepAsync finds the unit
 * from the step's folder and loads the matching API-driven rows. ExecuteTriggerAsync then builds
 * placeholder values for each row, fills the URL, header and body templates, and sends the
 * request. Trigger names and methods are normalized on save so that the exact-match query at run
 * time finds them.
 */
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Net.Http;

namespace LandeLor.Services
{
    public class WorkflowApiTriggerService : IWorkflowApiTriggerService
    {
        private readonly IApplicationDbContext _dmsDB;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Used only to copy the incoming request's Authorization header onto outgoing trigger
        /// calls; outside a request HttpContext is null and nothing is copied.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Both sets ignore case, but values are lowercased before storage, which keeps the
        /// database comparison in RunTriggersForStepAsync exact.
        /// </summary>
        private static readonly HashSet<string> AllowedTriggers = new(StringComparer.OrdinalIgnoreCase)
        {
            "on_enter", "on_complete"
        };

        private static readonly HashSet<string> AllowedMethods = new(StringComparer.OrdinalIgnoreCase)
        {
            "GET", "POST"
        };

        public WorkflowApiTriggerService(
            IApplicationDbContext dmsDB,
            IHttpClientFactory httpClientFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dmsDB = dmsDB;
            _httpClientFactory = httpClientFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Returns the triggers of one step within one unit, newest first by descending Id, and
        /// includes the stored ApiKey in each DTO.
        /// </summary>
        public async Task<List<FlowStepApiTriggerDTO>> GetStepApiTriggersAsync(int flowTemplateStepId, int unitId)
        {
            return await _dmsDB.DmsFlowStepApiTriggers
                .Where(x => x.FlowTemplateStepId == flowTemplateStepId && x.UnitId == unitId)
                .OrderByDescending(x => x.Id)
                .Select(x => new FlowStepApiTriggerDTO
                {
                    Id = x.Id,
                    FlowTemplateStepId = x.FlowTemplateStepId,
                    Trigger = x.Trigger,
                    IsApiDriven = x.IsApiDriven,
                    ApiMethod = x.ApiMethod,
                    ApiKey = x.ApiKey,
                    ApiUrl = x.ApiUrl,
                    ApiBodyTemplate = x.ApiBodyTemplate,
                    ApiHeadersJson = x.ApiHeadersJson,
                    ApiResponsePath = x.ApiResponsePath
                })
                .ToListAsync();
        }

        /// <summary>
        /// Creates a row when req.Id is missing or not positive, otherwise updates the row with
        /// that Id in the unit; it returns the saved row's Id and signals every validation failure
        /// by throwing.
        /// </summary>
        public async Task<int> UpsertStepApiTriggerAsync(UpsertFlowStepApiTriggerRequest req, int unitId)
        {
            if (req == null)
                throw new Exception("Request invalid.");

            // The guard runs before the step id is range-checked, so an invalid id may be rejected
            // by the guard itself.
            await WorkflowVersionConfigurationGuard.EnsureStandaloneEditAllowedAsync(_dmsDB, req.FlowTemplateStepId, unitId);

            if (req.FlowTemplateStepId <= 0)
                throw new Exception("FlowTemplateStepId invalid.");

            var stepExists = await _dmsDB.DmsFlowTamplateSteps
                .AnyAsync(x => x.Id == req.FlowTemplateStepId);
            if (!stepExists)
                throw new Exception("Pasul de flux nu există.");

            // A null trigger becomes an empty string and fails the allowed-set check; " ON_Enter "
            // is stored as "on_enter".
            var trigger = (req.Trigger ?? string.Empty).Trim().ToLowerInvariant();
            if (!AllowedTriggers.Contains(trigger))
                throw new Exception("Trigger invalid: " + trigger);

            // When the row is not API-driven, every Api* field stays null, so an update clears any
            // previously stored callout settings.
            var isApiDriven = req.IsApiDriven;

            string? apiMethod = null;
            string? apiKey = null;
            string? apiUrl = null;
            string? apiBodyTemplate = null;
            string? apiHeadersJson = null;
            string? apiResponsePath = null;

            if (isApiDriven)
            {
                apiMethod = (req.ApiMethod ?? string.Empty).Trim().ToUpperInvariant();
                apiKey = string.IsNullOrWhiteSpace(req.ApiKey) ? null : req.ApiKey.Trim();
                apiUrl = string.IsNullOrWhiteSpace(req.ApiUrl) ? null : req.ApiUrl.Trim();
                // The body template is kept untrimmed so its formatting reaches the request
                // exactly as written.
                apiBodyTemplate = string.IsNullOrWhiteSpace(req.ApiBodyTemplate) ? null : req.ApiBodyTemplate;
                apiHeadersJson = string.IsNullOrWhiteSpace(req.ApiHeadersJson) ? null : req.ApiHeadersJson.Trim();
                apiResponsePath = string.IsNullOrWhiteSpace(req.ApiResponsePath) ? null : req.ApiResponsePath.Trim();

                // A missing method normalizes to an empty string and fails here, and a lowercase
                // "post" is already uppercased.
                if (!AllowedMethods.Contains(apiMethod))
                    throw new Exception("ApiMethod trebuie să fie GET sau POST.");

                if (string.IsNullOrWhiteSpace(apiUrl))
                    throw new Exception("ApiUrl este obligatoriu.");

                if (apiMethod == "POST" && string.IsNullOrWhiteSpace(apiBodyTemplate))
                    throw new Exception("ApiBodyTemplate este obligatoriu pentru POST.");

                // The headers text is parsed only to prove it is a JSON object; the trimmed text
                // is what gets stored.
                if (!string.IsNullOrWhiteSpace(apiHeadersJson))
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JObject.Parse(apiHeadersJson);
                    }
                    catch
                    {
                        throw new Exception("ApiHeadersJson invalid.");
                    }
                }
            }

            if (req.Id.HasValue && req.Id.Value > 0)
            {
                // The lookup is scoped by unit, so an Id that belongs to another unit is reported
                // as not found.
                var existing = await _dmsDB.DmsFlowStepApiTriggers
                    .FirstOrDefaultAsync(x => x.Id == req.Id.Value && x.UnitId == unitId);

                if (existing == null)
                    throw new Exception("Declanșatorul API nu există.");

                // FlowTemplateStepId is overwritten too, so an update can attach the row to a
                // different step; CreatedAt is left unchanged.
                existing.FlowTemplateStepId = req.FlowTemplateStepId;
                existing.Trigger = trigger;
                existing.IsApiDriven = isApiDriven;
                existing.ApiMethod = apiMethod;
                existing.ApiKey = apiKey;
                existing.ApiUrl = apiUrl;
                existing.ApiBodyTemplate = apiBodyTemplate;
                existing.ApiHeadersJson = apiHeadersJson;
                existing.ApiResponsePath = apiResponsePath;

                await _dmsDB.Instance.SaveChangesAsync();
                return existing.Id;
            }

            // New rows take their unit from the caller and not from the request, and CreatedAt is
            // set only here.
            var row = new DmsFlowStepApiTrigger
            {
                FlowTemplateStepId = req.FlowTemplateStepId,
                UnitId = unitId,
                Trigger = trigger,
                IsApiDriven = isApiDriven,
                ApiMethod = apiMethod,
                ApiKey = apiKey,
                ApiUrl = apiUrl,
                ApiBodyTemplate = apiBodyTemplate,
                ApiHeadersJson = apiHeadersJson,
                ApiResponsePath = apiResponsePath,
                CreatedAt = OraRomaniei()
            };

            _dmsDB.DmsFlowStepApiTriggers.Add(row);
            await _dmsDB.Instance.SaveChangesAsync();
            // Id holds the database-generated key once SaveChangesAsync completes.
            return row.Id;
        }

        /// <summary>
        /// Returns false when no row with this Id exists in the unit, and true after removal; the
        /// guard may throw before anything is removed.
        /// </summary>
        public async Task<bool> DeleteStepApiTriggerAsync(int id, int unitId)
        {
            var row = await _dmsDB.DmsFlowStepApiTriggers
                .FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);
            if (row == null) return false;

            await WorkflowVersionConfigurationGuard.EnsureStandaloneEditAllowedAsync(_dmsDB, row.FlowTemplateStepId, unitId);

            _dmsDB.DmsFlowStepApiTriggers.Remove(row);
            await _dmsDB.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Converts the current UTC time to Bucharest wall-clock time; TimeZoneConverter resolves
        /// the IANA zone id on both Windows and Linux.
        /// </summary>
        private DateTime OraRomaniei()
        {
            var tzBucuresti = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzBucuresti);
        }

        /// <summary>
        /// Returns silently on a null step, an empty or unknown trigger, or a folder without a
        /// positive unit, so callers can invoke it on every step transition.
        /// </summary>
        public async Task RunTriggersForStepAsync(DmsFilesStep step, string trigger, int actionUserId, string? encodedTicketId = null)
        {
            if (step == null) return;
            if (string.IsNullOrWhiteSpace(trigger)) return;

            var normalizedTrigger = trigger.Trim().ToLowerInvariant();
            if (!AllowedTriggers.Contains(normalizedTrigger)) return;

            // A missing folder or a null UnitId both yield 0 and end the run at the next check.
            var unitId = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == step.FileFolderId)
                .Select(f => f.UnitId ?? 0)
                .FirstOrDefaultAsync();

            if (unitId <= 0) return;

            // Rows that are not API-driven are skipped, and the rest run one after another in
            // ascending Id order.
            var rows = await _dmsDB.DmsFlowStepApiTriggers
                .Where(x => x.FlowTemplateStepId == step.FlowTamplateStepId
                            && x.UnitId == unitId
                            && x.IsApiDriven == true
                            && x.Trigger == normalizedTrigger)
                .OrderBy(x => x.Id)
                .ToListAsync();

            if (rows.Count == 0) return;

            // Each trigger has its own try/catch, so a failing call is written to the console and
            // does not stop later triggers or reach the caller.
            foreach (var row in rows)
            {
                try
                {
                    await ExecuteTriggerAsync(step, row, actionUserId, encodedTicketId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WF_API_TRIGGER] triggerId={row.Id} stepId={step.FlowTamplateStepId} fileFolderId={step.FileFolderId} {ex}");
                }
            }
        }

        /// <summary>
        /// Builds the placeholder values fresh for each trigger, then composes and sends one
        /// request; any non-success status becomes an exception for RunTriggersForStepAsync to log.
        /// </summary>
        private async Task ExecuteTriggerAsync(DmsFilesStep step, DmsFlowStepApiTrigger row, int actionUserId, string? encodedTicketId)
        {
            var client = _httpClientFactory.CreateClient();
            var values = await BuildTemplateValuesAsync(step, actionUserId, encodedTicketId);

            // A null stored method defaults to GET.
            var method = (row.ApiMethod ?? "GET").Trim().ToUpperInvariant();
            // URL values are percent-escaped, so a FileName of "a b/c" is inserted as "a%20b%2Fc".
            var url = ResolveTemplate(row.ApiUrl, values, v => Uri.EscapeDataString(v));

            if (string.IsNullOrWhiteSpace(url))
                throw new Exception("ApiUrl este gol după rezolvarea placeholderelor.");

            using var request = new HttpRequestMessage(new HttpMethod(method), url);

            // Header values are filled with raw, unescaped values, and headers that resolve to
            // blank are skipped.
            if (!string.IsNullOrWhiteSpace(row.ApiHeadersJson))
            {
                var headersObj = Newtonsoft.Json.Linq.JObject.Parse(row.ApiHeadersJson);
                foreach (var prop in headersObj.Properties())
                {
                    var headerValue = ResolveTemplate(prop.Value?.ToString(), values);
                    if (!string.IsNullOrWhiteSpace(headerValue))
                    {
                        request.Headers.TryAddWithoutValidation(prop.Name, headerValue);
                    }
                }
            }

            // The row's ApiKey is added only when the headers JSON did not already set X-Api-Key.
            if (!request.Headers.Contains("X-Api-Key") && !string.IsNullOrWhiteSpace(row.ApiKey))
            {
                request.Headers.TryAddWithoutValidation("X-Api-Key", row.ApiKey);
            }

            // The caller's Authorization header is forwarded only when the configured headers did
            // not set one.
            var currentAuth = _httpContextAccessor.HttpContext?.Request?.Headers["Authorization"].FirstOrDefault();
            if (!request.Headers.Contains("Authorization") && !string.IsNullOrWhiteSpace(currentAuth))
            {
                request.Headers.TryAddWithoutValidation("Authorization", currentAuth);
            }

            // Only POST carries a body; GET requests go out without content.
            if (method == "POST")
            {
                var body = ResolveTemplate(row.ApiBodyTemplate, values, v =>
                {
                    // JsonConvert.ToString wraps the value in quotes with JSON escaping; stripping
                    // the outer quotes turns He said "hi" into He said \"hi\", so placeholders
                    // must sit inside quotes in the template.
                    var quoted = Newtonsoft.Json.JsonConvert.ToString(v);
                    return quoted.Substring(1, quoted.Length - 2);
                }) ?? "{}";
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            // The response body is read every time so that it can be put into the error message on
            // failure.
            var response = await client.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"HTTP {(int)response.StatusCode}: {responseBody}");
        }

        /// <summary>
        /// Builds the case-insensitive map of placeholder names to values; a missing folder or
        /// template step leaves its keys as empty strings, and UnitId and CategoryId become "0".
        /// </summary>
        private async Task<Dictionary<string, string>> BuildTemplateValuesAsync(DmsFilesStep step, int actionUserId, string? encodedTicketId)
        {
            var folder = await _dmsDB.DmsFilesFolders
                .Where(f => f.Id == step.FileFolderId)
                .Select(f => new { f.Id, f.Name, f.FileId, f.ParentId, UnitId = f.UnitId ?? 0, CategoryId = f.CategoryId ?? 0 })
                .FirstOrDefaultAsync();

            // FlowTemplateRootId prefers the template's VersionRootId, so a step in a template
            // with VersionRootId 3 reports FlowTemplateId "3" and not its own template id.
            var tplStep = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.Id == step.FlowTamplateStepId)
                .Select(s => new
                {
                    s.Id,
                    s.Name,
                    s.StepType,
                    s.FlowTamplateId,
                    FlowTemplateRootId = s.FlowTamplate == null ? s.FlowTamplateId : (s.FlowTamplate.VersionRootId ?? s.FlowTamplateId),
                    s.OrderIndex
                })
                .FirstOrDefaultAsync();

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["FileFolderId"] = step.FileFolderId.ToString(),
                ["FlowTamplateStepId"] = step.FlowTamplateStepId.ToString(),
                ["StepStatus"] = step.Status ?? "",
                ["StepComments"] = step.Comments ?? "",
                ["StepTags"] = step.Tags ?? "",
                ["ActionUserId"] = actionUserId.ToString(),
                ["EncodedTicketId"] = encodedTicketId ?? "",
                ["FileId"] = folder?.FileId?.ToString() ?? "",
                ["ParentId"] = folder?.ParentId?.ToString() ?? "",
                ["FileName"] = folder?.Name ?? "",
                ["UnitId"] = folder?.UnitId.ToString() ?? "0",
                ["CategoryId"] = folder?.CategoryId.ToString() ?? "0",
                ["TemplateStepId"] = tplStep?.Id.ToString() ?? "",
                ["TemplateStepName"] = tplStep?.Name ?? "",
                ["TemplateStepType"] = tplStep?.StepType ?? "",
                ["FlowTemplateId"] = tplStep?.FlowTemplateRootId?.ToString() ?? "",
                ["OrderIndex"] = tplStep?.OrderIndex.ToString() ?? ""
            };
        }

        /// <summary>
        /// Encodes every value with the given function before substitution and keeps the
        /// case-insensitive key comparison on the copied map.
        /// </summary>
        private static string? ResolveTemplate(string? template, Dictionary<string, string> values, Func<string, string> encode)
        {
            return ResolveTemplate(template, values.ToDictionary(kv => kv.Key, kv => encode(kv.Value ?? ""), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces each {{Key}} occurrence, ignoring case, with its value; placeholders that have
        /// no key are left in the text as written.
        /// </summary>
        private static string? ResolveTemplate(string? template, Dictionary<string, string> values)
        {
            // Null or whitespace templates are returned unchanged, which lets the POST path fall
            // back to "{}" for null.
            if (string.IsNullOrWhiteSpace(template)) return template;

            var output = template;
            foreach (var kv in values)
            {
                output = output.Replace("{{" + kv.Key + "}}", kv.Value ?? "", StringComparison.OrdinalIgnoreCase);
            }
            return output;
        }
    }
}
