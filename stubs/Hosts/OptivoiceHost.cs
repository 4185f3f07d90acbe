// Stand-in for the Optivoice SMS API (api.optivoice.ro): POST /v1/sms {phoneNumber, text} with a
// bearer key keeps the message and answers its id; GET /v1/sms lists the kept messages (?phone=
// filters by number).
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Stubs.Hosts;

public static class OptivoiceHost
{
    public record SmsRequest(string? PhoneNumber, string? Text);
    public record Sms(int Id, string PhoneNumber, string Text, DateTime ReceivedAt);

    public static WebApplication MapOptivoiceHost(this WebApplication app)
    {
        var sent = new ConcurrentQueue<Sms>();
        int nextId = 0;
        app.MapPost("/v1/sms", (HttpRequest request, SmsRequest body) =>
        {
            if (request.Headers.Authorization.ToString().Length <= "Bearer ".Length)
                return Results.Json(new { status = "error", message = "API key missing" }, statusCode: 401);
            var phone = Regex.Replace(body.PhoneNumber ?? "", @"[\s()\-]", "");
            if (!Regex.IsMatch(phone, @"^\+?[0-9]{7,15}$") || string.IsNullOrWhiteSpace(body.Text))
                return Results.Json(new { status = "error", message = "Invalid phone number or empty text" }, statusCode: 400);
            int id = Interlocked.Increment(ref nextId);
            sent.Enqueue(new Sms(id, phone, body.Text!, DateTime.UtcNow));
            return Results.Json(new { id, status = "queued" });
        });
        app.MapGet("/v1/sms", (string? phone) => Results.Json(sent.Where(m => phone is null || m.PhoneNumber == phone)));
        return app;
    }
}
