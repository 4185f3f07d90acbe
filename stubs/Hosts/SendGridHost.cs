// Stand-in for SendGrid's v3 mail send API (api.sendgrid.com): POST /v3/mail/send keeps what it is
// sent (recipients, sender, subject, contents, attachment names) and answers 202 as SendGrid does;
// GET /v3/mail/send lists the kept mails, newest last (?to= filters by a recipient).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class SendGridHost
{
    public static WebApplication MapSendGridHost(this WebApplication app)
    {
        var sent = new ConcurrentQueue<JsonObject>();
        app.MapPost("/v3/mail/send", (HttpRequest request, JsonObject body) =>
        {
            // Any non-empty bearer value is accepted here, whereas SendGrid itself checks the API
            // key and answers 401 for a key it does not know.
            if (!(request.Headers.Authorization.ToString().StartsWith("Bearer ") && request.Headers.Authorization.ToString().Length > 7))
                return Results.Json(new { errors = new[] { new { message = "The provided authorization grant is invalid, expired, or revoked" } } }, statusCode: 401);
            var to = body["personalizations"]?.AsArray().SelectMany(p => p?["to"]?.AsArray() ?? []).Select(t => t?["email"]?.ToString()).ToArray() ?? [];
            if (to.Length == 0 || body["from"]?["email"] is null)
                return Results.Json(new { errors = new[] { new { message = "The from and to addresses are required." } } }, statusCode: 400);
            var contents = body["content"]?.AsArray() ?? [];
            sent.Enqueue(new JsonObject
            {
                ["to"] = new JsonArray(to.Select(t => (JsonNode?)t).ToArray()),
                ["from"] = body["from"]!["email"]!.ToString(),
                ["subject"] = body["subject"]?.ToString() ?? body["personalizations"]?[0]?["subject"]?.ToString(),
                ["text"] = contents.FirstOrDefault(c => c?["type"]?.ToString() == "text/plain")?["value"]?.ToString(),
                ["html"] = contents.FirstOrDefault(c => c?["type"]?.ToString() == "text/html")?["value"]?.ToString(),
                ["attachments"] = new JsonArray((body["attachments"]?.AsArray() ?? []).Select(a => (JsonNode?)a?["filename"]?.ToString()).ToArray()),
                ["receivedAt"] = DateTime.UtcNow
            });
            return Results.StatusCode(202);
        });
        // SendGrid itself answers only POST on this path; this GET exists only in the stub.
        app.MapGet("/v3/mail/send", (string? to) => Results.Json(new JsonArray(sent
            .Where(m => to is null || m["to"]!.AsArray().Any(t => string.Equals(t?.ToString(), to, StringComparison.OrdinalIgnoreCase)))
            .Select(m => (JsonNode?)m.DeepClone()).ToArray())));
        return app;
    }
}
