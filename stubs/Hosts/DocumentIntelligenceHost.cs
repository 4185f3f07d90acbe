// Stand-in for Azure AI Document Intelligence, prebuilt-read model (api-version 2024-11-30): POST
// .../prebuilt-read:analyze takes a PDF and answers 202 with an Operation-Location; a GET of that
// location answers the read result: the PDF's text and lines, and its words read with PdfPig, each
// with its polygon in inches from the page's top-left corner, as the service gives them for PDFs.
// A key is required.
using System.Collections.Concurrent;
using UglyToad.PdfPig;

namespace Stubs.Hosts;

public static class DocumentIntelligenceHost
{
    public static WebApplication MapDocumentIntelligenceHost(this WebApplication app)
    {
        var results = new ConcurrentDictionary<string, object>();
        const string Models = "/documentintelligence/documentModels/prebuilt-read";

        app.MapPost(Models + ":analyze", async (HttpRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Headers["Ocp-Apim-Subscription-Key"])) return Results.Unauthorized();
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            object result;
            try { result = Read(body.ToArray()); }
            catch (Exception) { return Results.BadRequest(new { error = new { code = "InvalidContent", message = "The file is corrupted or format is unsupported." } }); }
            var id = Guid.NewGuid().ToString("N");
            results[id] = result;
            var host = request.Headers["X-Original-Host"].FirstOrDefault() is { Length: > 0 } original ? "https://" + original : $"{request.Scheme}://{request.Host}";
            request.HttpContext.Response.Headers["Operation-Location"] = $"{host}{Models}/analyzeResults/{id}?api-version=2024-11-30";
            return Results.StatusCode(StatusCodes.Status202Accepted);
        });

        app.MapGet(Models + "/analyzeResults/{id}", (string id, HttpRequest request) =>
            string.IsNullOrWhiteSpace(request.Headers["Ocp-Apim-Subscription-Key"]) ? Results.Unauthorized()
            : results.TryGetValue(id, out var result) ? Results.Ok(result) : Results.NotFound());
        return app;
    }

    /// <summary>The page's words grouped into lines (same baseline, left to right), top to bottom.</summary>
    private static IEnumerable<string> Lines(UglyToad.PdfPig.Content.Page page) =>
        page.GetWords().GroupBy(w => Math.Round(w.BoundingBox.Bottom)).OrderByDescending(g => g.Key)
            .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));

    private static object Read(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        var pages = document.GetPages().Select(page => new
        {
            lines = Lines(page).Select(line => new { content = line }).ToList(),
            pageNumber = page.Number,
            width = page.Width / 72,
            height = page.Height / 72,
            unit = "inch",
            words = page.GetWords().Select(w => new
            {
                content = w.Text,
                polygon = new[] { w.BoundingBox.Left, page.Height - w.BoundingBox.Top, w.BoundingBox.Right, page.Height - w.BoundingBox.Top,
                    w.BoundingBox.Right, page.Height - w.BoundingBox.Bottom, w.BoundingBox.Left, page.Height - w.BoundingBox.Bottom }.Select(v => Math.Round(v / 72, 4)),
                confidence = 0.99
            }).ToList()
        }).ToList();
        return new
        {
            status = "succeeded",
            analyzeResult = new { apiVersion = "2024-11-30", modelId = "prebuilt-read", content = string.Join("\n", pages.SelectMany(p => p.lines.Select(l => l.content))), pages }
        };
    }
}
