/*
 * Stores per-unit task configurations for workflow template steps and turns them into tasks in a
 * separate task service over HTTP when a step instance fires a trigger. The config methods
 * validate and save rows, keeping assignee lists as JSON text. CreateTasksForStepAsync loads the
 * matching configs, fills template tokens from the file, step and acting user, and posts each task
 * with a bearer token. It then writes a run row so that one config is not fired twice for the same
 * step instance and trigger. CompleteTasksForStepAsync later reads those run rows and asks the
 * task service to finish each created task. The task service base URL and the link put into task
 * texts are both derived from the current request's host.
 */
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using IxroNex.Models.DocumentManageement;
using LandeLor.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace LandeLor.Services;

public class WorkflowStepTaskService : IWorkflowStepTaskService
{
    /// <summary>
    /// Entity sets are queried directly on this context, while saves go through its Instance
    /// property.
    /// </summary>
    private readonly IApplicationDbContext _dmsDB;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// Matching is case-insensitive, but triggers are stored and queried lower-cased, so "ON_ENTER"
    /// is accepted and saved as "on_enter".
    /// </summary>
    private static readonly HashSet<string> AllowedTriggers =
        new(StringComparer.OrdinalIgnoreCase) { "on_enter", "on_complete" };

    public WorkflowStepTaskService(
        IApplicationDbContext dmsDB,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        IHttpContextAccessor httpContextAccessor)
    {
        _dmsDB = dmsDB;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    // =========================
    // CRUD Task Config
    // =========================
    public async Task<List<FlowStepTaskDTO>> GetStepTasksAsync(int flowTemplateStepId, int unitId)
    {
        // Newest configs come first. A null, empty or malformed AssigneeIdsJson gives an empty
        // AssigneeIds list instead of an error.
        return await _dmsDB.DmsFlowStepTasks
            .Where(x => x.FlowTemplateStepId == flowTemplateStepId && x.UnitId == unitId)
            .OrderByDescending(x => x.Id)
            .Select(x => new FlowStepTaskDTO
            {
                Id = x.Id,
                FlowTemplateStepId = x.FlowTemplateStepId,
                Trigger = x.Trigger,
                NameTemplate = x.NameTemplate,
                DescriptionTemplate = x.DescriptionTemplate,
                AssigneeIds = ParseIds(x.AssigneeIdsJson),

                // mapate
                PriorityId = x.PriorityId,
                ProgressId = x.ProgressId,
                TaskSolutionTypeId = x.TaskSolutionTypeId,
                SolutionHintTemplate = x.SolutionHintTemplate,
                DueInHours = x.DueInHours
            })
            .ToListAsync();
    }

    public async Task<int> UpsertStepTaskAsync(UpsertFlowStepTaskRequest req, int unitId)
    {
        // The version guard runs before any field is validated, using the step id from the request
        // rather than the step the existing row is attached to.
        await WorkflowVersionConfigurationGuard.EnsureStandaloneEditAllowedAsync(
                _dmsDB,
                req.FlowTemplateStepId,
                unitId);

        // A null trigger becomes "", which is not in the set and is rejected.
        var trg = (req.Trigger ?? "").Trim();
        if (!AllowedTriggers.Contains(trg))
            throw new Exception("Trigger invalid: " + trg);

        if (req.FlowTemplateStepId <= 0)
            throw new Exception("FlowTemplateStepId invalid.");

        // NameTemplate is the only required text; it is trimmed before both the check and the
        // save.
        var name = (req.NameTemplate ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new Exception("NameTemplate este obligatoriu.");

        // optional validation: Priority/Progress (doar dacă vrei să te asiguri că sunt valide)
        if (req.PriorityId.HasValue && req.PriorityId.Value <= 0) throw new Exception("PriorityId invalid.");
        if (req.ProgressId.HasValue && req.ProgressId.Value <= 0) throw new Exception("ProgressId invalid.");

        // DueInHours optional: 0 înseamnă "fără deadline" (ok)
        if (req.DueInHours.HasValue && req.DueInHours.Value < 0) throw new Exception("DueInHours invalid (>= 0).");

        // A blank description is stored as null rather than as an empty string.
        var desc = (req.DescriptionTemplate ?? "").Trim();

        // An Id above 0 means update, and a null or 0 Id means insert. The lookup also filters by
        // unit, so an id belonging to another unit is reported as missing.
        if (req.Id.HasValue && req.Id.Value > 0)
        {
            var existing = await _dmsDB.DmsFlowStepTasks
                .FirstOrDefaultAsync(x => x.Id == req.Id.Value && x.UnitId == unitId);

            if (existing == null) throw new Exception("Task config nu există.");

            // The config may be moved to another step here, because FlowTemplateStepId is
            // overwritten like every other field.
            existing.FlowTemplateStepId = req.FlowTemplateStepId;
            existing.Trigger = trg.ToLowerInvariant();
            existing.NameTemplate = name;
            existing.DescriptionTemplate = string.IsNullOrWhiteSpace(desc) ? null : desc;
            // ToJson drops ids of 0 or below and duplicates, so [5, 0, 5, 7] is stored as "[5,7]"
            // and an empty result is stored as null.
            existing.AssigneeIdsJson = ToJson(req.AssigneeIds);

            existing.PriorityId = req.PriorityId;
            existing.ProgressId = req.ProgressId;
            existing.TaskSolutionTypeId = req.TaskSolutionTypeId;
            existing.SolutionHintTemplate = string.IsNullOrWhiteSpace(req.SolutionHintTemplate)
                ? null
                : req.SolutionHintTemplate.Trim();

            existing.DueInHours = req.DueInHours;

            // The entity is tracked from the lookup, so this single save writes every assignment
            // above.
            await _dmsDB.Instance.SaveChangesAsync();
            return existing.Id;
        }

        // CreatedAt is set only on insert; updates leave the original value in place.
        var row = new DmsFlowStepTask
        {
            UnitId = unitId,
            FlowTemplateStepId = req.FlowTemplateStepId,
            Trigger = trg.ToLowerInvariant(),
            NameTemplate = name,
            DescriptionTemplate = string.IsNullOrWhiteSpace(desc) ? null : desc,
            AssigneeIdsJson = ToJson(req.AssigneeIds),
            CreatedAt = OraRomaniei(),

            // mapate
            PriorityId = req.PriorityId,
            ProgressId = req.ProgressId,
            TaskSolutionTypeId = req.TaskSolutionTypeId,
            SolutionHintTemplate = string.IsNullOrWhiteSpace(req.SolutionHintTemplate)
                ? null
                : req.SolutionHintTemplate.Trim(),

            DueInHours = req.DueInHours
        };

        _dmsDB.DmsFlowStepTasks.Add(row);
        await _dmsDB.Instance.SaveChangesAsync();
        // The generated key is read back after the save completes.
        return row.Id;
    }

    /// <summary>
    /// Returns false when the row is missing or belongs to another unit. The guard runs only once
    /// the row is found and uses the row's own step; if it throws, nothing is removed.
    /// </summary>
    public async Task<bool> DeleteStepTaskAsync(int id, int unitId)
    {
        var row = await _dmsDB.DmsFlowStepTasks
            .FirstOrDefaultAsync(x => x.Id == id && x.UnitId == unitId);

        if (row == null) return false;

        await WorkflowVersionConfigurationGuard.EnsureStandaloneEditAllowedAsync(
            _dmsDB,
            row.FlowTemplateStepId,
            unitId);

        _dmsDB.DmsFlowStepTasks.Remove(row);
        await _dmsDB.Instance.SaveChangesAsync();
        return true;
    }

    // =========================
    // Engine hooks
    // =========================
    public async Task CreateTasksForStepAsync(DmsFilesStep stepInstance, int actionUserId, string trigger, string encodedTicketId = null, string bearerToken = null)
    {
        // An unknown trigger is ignored quietly here, whereas saving a config with one throws.
        var trg = (trigger ?? "").Trim();
        if (!AllowedTriggers.Contains(trg)) return;
        // Only a null token falls back to the request header. An explicit empty token is kept, and
        // the check below then skips the whole run.
        if (bearerToken is null)
            bearerToken = TryGetBearerFromCurrentRequest();

        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            Console.WriteLine("[WF_STEP_TASK] Missing user bearer token. Skipping tasks creation.");
            return;
        }
        // The unit comes from the file folder. A missing folder or a null unit yields 0 and stops
        // processing.
        var (unitId, fileName) = await GetUnitAndNameAsync(stepInstance.FileFolderId);
        if (unitId <= 0) return;

        // The trigger is compared lower-cased, to match how UpsertStepTaskAsync stores it.
        var configs = await _dmsDB.DmsFlowStepTasks
            .Where(t => t.UnitId == unitId
                        && t.FlowTemplateStepId == stepInstance.FlowTamplateStepId
                        && t.Trigger == trg.ToLowerInvariant())
            .ToListAsync();

        if (configs.Count == 0) return;

        // load step name for template tokens
        var stepName = await _dmsDB.DmsFlowTamplateSteps
            .Where(s => s.Id == stepInstance.FlowTamplateStepId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync() ?? "-";

        // The actor's user name, like the step name above, falls back to "-" when no row matches.
        var actorName = await _dmsDB.UsersViews
            .Where(u => u.Id == actionUserId)
            .Select(u => u.UserName)
            .FirstOrDefaultAsync() ?? "-";

        // The link is "" when no public base URL can be resolved, so {Link} tokens render as empty
        // text.
        var link = BuildWorkflowRespondLink(stepInstance.FileFolderId);

        // Keys are case-insensitive, but RenderTemplate does its own case-insensitive replace.
        // "Now" is Bucharest local time, for example "05.03.2024 14:07".
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FileName"] = fileName,
            ["StepName"] = stepName,
            ["CompletedBy"] = actorName,
            ["Comments"] = stepInstance.Comments ?? "",
            ["Now"] = OraRomaniei().ToString("dd.MM.yyyy HH:mm"),
            ["FileFolderId"] = stepInstance.FileFolderId.ToString(),
            ["Link"] = link
        };

        foreach (var cfg in configs)
        {
            // A run row per unit, step instance, trigger and config marks that config as done.
            // Rows are written only after a task is created, so a failed or skipped config is
            // tried again on the next call.
            var already = await _dmsDB.DmsFlowStepTaskRuns.AnyAsync(r =>
                r.UnitId == unitId &&
                r.FilesStepId == stepInstance.Id &&
                r.Trigger == trg.ToLowerInvariant() &&
                r.ConfigId == cfg.Id);

            if (already) continue;

            // Render subject/body
            var subject = RenderTemplate(cfg.NameTemplate ?? "", tokens);
            // When the description template is empty or renders to blank, a fixed text with the
            // document, step and link is used instead.
            var desc = RenderTemplate(cfg.DescriptionTemplate ?? "", tokens);
            if (string.IsNullOrWhiteSpace(desc))
                desc = $"Task generat automat din workflow.\nDocument: {fileName}\nPas: {stepName}\nLink: {link}";

            // IMPORTANT: trimitem la Tasks EXACT IDs (userId), fără conversie aici
            var assigneeIds = ParseIds(cfg.AssigneeIdsJson);
            // A config without assignees is skipped and leaves no run row.
            if (assigneeIds.Count == 0)
            {
                continue;
            }
            // defaults în DmsFlowStepTask (NOT NULL în DB => nu trimitem null)
            int createdTaskId = 0;
            // A null solution type defaults to 1, which is the only type allowed to go out without
            // a hint.
            int solutionTypeId = cfg.TaskSolutionTypeId ?? 1;

            var solutionHint = RenderTemplate(cfg.SolutionHintTemplate ?? "", tokens);

            // Guard util: dacă solutia e HTML/DOC (2 sau 3) dar hint e gol, sari peste (ca să nu dea 400)
            if (solutionTypeId != 1 && string.IsNullOrWhiteSpace(solutionHint))
            {
                // This skip writes no run row either, so the config is re-evaluated on every later
                // call.
                Console.WriteLine($"[WF_STEP_TASK] Missing solutionHint for cfg={cfg.Id} with taskSolutionTypeId={solutionTypeId}. Skipping.");
                continue;
            }
            DateTimeOffset? dueDate = null;
            // A null or 0 DueInHours means no due date. For example, 48 gives Bucharest now plus
            // 48 hours, which is sent as UTC.
            if (cfg.DueInHours.HasValue && cfg.DueInHours.Value > 0)
                dueDate = OraRomanieiOffset().AddHours(cfg.DueInHours.Value);

            try
            {
                // The task service call receives the raw assignee ids exactly as stored.
                createdTaskId = await CreateTaskInTasksModuleAsync(
                    encodedTicketId: encodedTicketId,
                    subject: subject,
                    description: desc,
                    assigneeIds: assigneeIds,
                    priorityId: cfg.PriorityId,
                    progressId: cfg.ProgressId,
                    taskSolutionTypeId: solutionTypeId,
                    solutionHint: solutionHint,
                    dueDate: dueDate,
                    bearerToken: bearerToken
                );
                // A result of 0 means either a non-success status or a response body that is not a
                // bare integer.
                if (createdTaskId <= 0)
                {
                    Console.WriteLine($"[WF_STEP_TASK] Task NOT created for cfg={cfg.Id}. Skipping run insert.");
                    continue;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_STEP_TASK] CreateTaskInTasksModuleAsync failed: {ex}");
                continue;
            }
            // Each run is saved inside the loop, so tasks already created are recorded even if a
            // later config throws outside the try block.
            var run = new DmsFlowStepTaskRun
            {
                UnitId = unitId,
                FileFolderId = stepInstance.FileFolderId,
                FilesStepId = stepInstance.Id,
                FlowTemplateStepId = stepInstance.FlowTamplateStepId,
                Trigger = trg.ToLowerInvariant(),
                ConfigId = cfg.Id,
                CreatedTaskId = (createdTaskId > 0 ? createdTaskId : (int?)null),
                CreatedAt = OraRomaniei()
            };

            _dmsDB.DmsFlowStepTaskRuns.Add(run);
            await _dmsDB.Instance.SaveChangesAsync();
        }
    }
    /// <summary>
    /// Finishes every task recorded for this step instance, regardless of trigger or unit. Failures
    /// are only logged, and the run rows are left unchanged.
    /// </summary>
    public async Task CompleteTasksForStepAsync(DmsFilesStep stepInstance, string bearerToken = null)
    {
        if (bearerToken is null)
            bearerToken = TryGetBearerFromCurrentRequest();

        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            Console.WriteLine("[WF_STEP_TASK_COMPLETE] Missing user bearer token. Skipping tasks completion.");
            return;
        }
        // Distinct ids avoid sending duplicate finish calls when several runs point to the same
        // task.
        var taskIds = await _dmsDB.DmsFlowStepTaskRuns
            .Where(run => run.FilesStepId == stepInstance.Id && run.CreatedTaskId != null)
            .Select(run => run.CreatedTaskId!.Value)
            .Distinct()
            .ToListAsync();

        if (taskIds.Count == 0)
            return;

        var baseUrl = ResolveTasksApiBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            Console.WriteLine("[WF_STEP_TASK_COMPLETE] Cannot resolve TasksApi base url.");
            return;
        }

        // A new client is created per call, and the bearer header is set on its default headers so
        // that every request in the loop carries it.
        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", bearerToken);

        foreach (var taskId in taskIds)
        {
            try
            {
                // Each task is posted on its own inside a try block, so one failing id does not
                // stop the remaining ones.
                var url = $"{baseUrl.TrimEnd('/')}/api/Tasks/finish-task/{taskId}";
                var response = await client.PostAsync(url, null);

                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[WF_STEP_TASK_COMPLETE] taskId={taskId} status={response.StatusCode} body={body}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WF_STEP_TASK_COMPLETE] taskId={taskId} failed: {ex}");
            }
        }
    }

    /// <summary>
    /// Posts one task to the task service and returns its new id, or 0 on failure. It throws when
    /// no base URL can be resolved, and the caller catches that.
    /// </summary>
    private async Task<int> CreateTaskInTasksModuleAsync(
    string? encodedTicketId,
    string subject,
    string description,
    List<int>? assigneeIds,
    int? priorityId,
    int? progressId,
    int taskSolutionTypeId,
    string solutionHint,
    DateTimeOffset? dueDate,
    string bearerToken
)
    {
        var baseUrl = ResolveTasksApiBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new Exception("Nu pot determina TasksApi base url.");

        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", bearerToken);

        // ===== defaults “engine-safe” =====
        var prio = priorityId ?? 2;  // default 2
        // A null priority defaults to 2 and a null progress defaults to 1, so neither is ever sent
        // as null.
        var prog = progressId ?? 1;  // default 1

        // Empty arrays serialize as [], so the assignment lists are always present in the payload.
        object[] assignmentsBefore = Array.Empty<object>();
        object[] assignmentsAfter = Array.Empty<object>();

        // ticketId is always null in the body; a ticket is passed only through the URL segment
        // below. Assignees go out as objects such as [{"id":5}].
        var taskDto = new
        {
            id = 0,
            subject,
            description,

            taskSolutionTypeId = taskSolutionTypeId,     // 1=none, 2=html, 3=word
            solutionHint = solutionHint ?? "",

            ticketId = (int?)null,

            dueDate = dueDate?.UtcDateTime,

            assignees = assigneeIds.Select(id => new { id }).ToList(),
            assignmentsBefore,
            assignmentsAfter,

            progress = new { id = prog },
            priority = new { id = prio }
        };

        var json = JsonSerializer.Serialize(taskDto, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        // A non-blank encoded ticket id is appended as an extra path segment without further
        // encoding.
        var url = baseUrl.TrimEnd('/') + "/api/Tasks/addTask";
        if (!string.IsNullOrWhiteSpace(encodedTicketId))
            url += "/" + encodedTicketId;

        // The task JSON is sent as a multipart form field named "task", not as the request body.
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(json, Encoding.UTF8, "application/json"), "task");

        var resp = await client.PostAsync(url, form);
        var body = await resp.Content.ReadAsStringAsync();

        Console.WriteLine($"[WF_STEP_TASK] status={resp.StatusCode} body={body}");
        if (!resp.IsSuccessStatusCode)
            return 0;

        // The body must be a bare integer, so "123" yields 123 while a JSON object or quoted text
        // yields 0.
        return int.TryParse(body, out var id) ? id : 0;
    }

    /// <summary>
    /// Reads the Authorization header of the current request. For example, "Bearer abc " yields
    /// "abc"; other schemes, a missing header or no HTTP context yield null.
    /// </summary>
    private string? TryGetBearerFromCurrentRequest()
    {
        try
        {
            var auth = _httpContextAccessor?.HttpContext?.Request?.Headers["Authorization"].ToString();
            if (string.IsNullOrWhiteSpace(auth)) return null;

            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return auth["Bearer ".Length..].Trim();

            return null;
        }
        catch
        {
            return null;
        }
    }

    // =========================
    // Helpers
    // =========================
    private static string RenderTemplate(string tpl, Dictionary<string, string> tokens)
    {
        // A null or empty template renders as "", which is what makes the default description and
        // the hint checks above apply.
        if (string.IsNullOrEmpty(tpl)) return "";

        var s = tpl;
        // The double-brace form is replaced first. Otherwise "{{StepName}}" would become
        // "{Review}" instead of "Review". Null values render as "".
        foreach (var kv in tokens)
        {
            // {{Token}}
            s = s.Replace("{{" + kv.Key + "}}", kv.Value ?? "", StringComparison.OrdinalIgnoreCase);
            // {Token}
            s = s.Replace("{" + kv.Key + "}", kv.Value ?? "", StringComparison.OrdinalIgnoreCase);
        }
        return s;
    }

    /// <summary>
    /// A missing folder gives unit 0, and a missing folder or null name gives a label such as
    /// "#42".
    /// </summary>
    private async Task<(int unitId, string name)> GetUnitAndNameAsync(int fileFolderId)
    {
        var row = await _dmsDB.DmsFilesFolders
            .Where(f => f.Id == fileFolderId)
            .Select(f => new { unitId = f.UnitId ?? 0, name = f.Name })
            .FirstOrDefaultAsync();

        return (row?.unitId ?? 0, row?.name ?? $"#{fileFolderId}");
    }

    /// <summary>
    /// Converts UTC now to Bucharest wall-clock time, using TimeZoneConverter to resolve the IANA
    /// zone name on any platform.
    /// </summary>
    private DateTime OraRomaniei()
    {
        var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
    }

    /// <summary>
    /// Hosts are matched by substring, so any host containing a known name maps to that fixed base.
    /// Unmatched hosts use the request scheme and host without port, because Host.Host excludes the
    /// port.
    /// </summary>
    private string? ResolveClientPublicBaseUrl()
    {
        try
        {
            var request = _httpContextAccessor?.HttpContext?.Request;
            var host = request?.Host.Host?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(host))
                return null;

            if (host == "localhost" || host.Contains("localhost"))
                return "http://localhost:4200";

            if (host.Contains("dev.docflow.example"))
                return "https://dev.docflow.example/dms";
            if (host.Contains("main.docflow.example"))
                return "https://main.docflow.example/dms";
            if (host.Contains("app.docflow.example"))
                return "https://app.docflow.example/dms";

            var scheme = request?.Scheme ?? "https";
            return $"{scheme}://{host}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Local hosts map to the same task API as the dev host, not to a local one. Any other host
    /// gets /tasks_api on its own scheme and host, again without the port.
    /// </summary>
    private string? ResolveTasksApiBaseUrl()
    {
        try
        {
            var request = _httpContextAccessor?.HttpContext?.Request;
            var host = request?.Host.Host?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(host))
                return null;

            if (host == "localhost" || host.Contains("localhost") ||host.Contains("dev.docflow.example"))
                return "https://dev.docflow.example/tasks_api";
            if (host.Contains("main.docflow.example"))
                return "https://main.docflow.example/tasks_api";
            if (host.Contains("app.docflow.example"))
                return "https://app.docflow.example/tasks_api";

            var scheme = request?.Scheme ?? "https";
            return $"{scheme}://{host}/tasks_api";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The client uses hash routing, so the path follows "/#/"; without it the route would be sent
    /// to the server.
    /// </summary>
    private string BuildWorkflowRespondLink(int fileFolderId)
    {
        var publicBase = ResolveClientPublicBaseUrl();
        if (string.IsNullOrWhiteSpace(publicBase))
            return "";

        // ✅ IMPORTANT: /#/ inainte de workflow (Angular hash routing)
        return $"{publicBase}/#/workflow/respond/{fileFolderId}";
    }

    /// <summary>
    /// Accepts only a JSON array of integers. Blank, malformed or non-array input gives an empty
    /// list.
    /// </summary>
    private static List<int> ParseIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<int>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
        }
        catch
        {
            return new List<int>();
        }
    }

    private static string? ToJson(List<int>? ids)
    {
        var clean = (ids ?? new List<int>()).Where(x => x > 0).Distinct().ToList();
        return clean.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(clean);
    }

    /// <summary>
    /// Unlike OraRomaniei, this keeps the Bucharest offset, so adding hours and then reading
    /// UtcDateTime gives the correct UTC instant.
    /// </summary>
    private DateTimeOffset OraRomanieiOffset()
    {
        var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");
        return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
    }
}
