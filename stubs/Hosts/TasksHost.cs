// Stand-in for the tasks module's API (https://{dev,main,app}.docflow.example/tasks_api), which the
// workflow calls to make a task for a step and to finish it. Tasks are kept in memory: addTask
// takes the multipart field "task" (the task JSON) and answers the new id; finish-task marks it
// finished; GET /api/Tasks shows what was made. Every call needs a bearer token.
// It also plays the HTTP APIs that a step's API triggers call: /hooks/... keeps each request it
// gets (method, path, body, Authorization, X-Api-Key) and GET /hooks shows them.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class TasksHost
{
    public static WebApplication MapTasksHost(this WebApplication app)
    {
        var tasks = new ConcurrentDictionary<int, JsonObject>();
        var hooks = new ConcurrentQueue<object>();
        var nextId = 0;
        var api = app.MapGroup("/tasks_api/api/Tasks").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ") ? await next(context) : Results.Unauthorized());

        async Task<IResult> AddTask(HttpRequest request, string? ticket)
        {
            var form = await request.ReadFormAsync();
            if (JsonNode.Parse(form["task"].ToString()) is not JsonObject task || string.IsNullOrWhiteSpace((string?)task["subject"]))
                return Results.BadRequest("task lipsă");
            var id = Interlocked.Increment(ref nextId);
            task["id"] = id;
            task["ticket"] = ticket;
            task["finished"] = false;
            tasks[id] = task;
            return Results.Text(id.ToString());
        }
        api.MapPost("/addTask", (HttpRequest request) => AddTask(request, null)).DisableAntiforgery();
        api.MapPost("/addTask/{ticket}", (HttpRequest request, string ticket) => AddTask(request, ticket)).DisableAntiforgery();
        api.MapPost("/finish-task/{id:int}", (int id) =>
        {
            if (!tasks.TryGetValue(id, out var task)) return Results.NotFound();
            task["finished"] = true;
            return Results.Ok(true);
        });
        api.MapGet("", () => tasks.Values.OrderBy(t => (int)t["id"]!));

        app.Map("/hooks/{**path}", async (HttpRequest request, string? path) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            hooks.Enqueue(new { method = request.Method, path = "/" + path + request.QueryString, body, authorization = request.Headers.Authorization.ToString(), apiKey = request.Headers["X-Api-Key"].ToString() });
            return Results.Ok();
        });
        app.MapGet("/hooks", () => hooks.ToArray());
        return app;
    }
}
