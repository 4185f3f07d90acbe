/*
 * Integration tests for the WorkflowSide step settings and the document tools, in two classes
 * sharing the AppFixture. WorkflowSideTests seeds a template step with a document on it. It then
 * checks step tasks, API triggers, the refusal of archived templates and the public document
 * status lookup; created tasks and received webhooks are read back from the hosts service.
 * WorkflowSideDocumentTests builds PDF and DOCX files in memory with PdfSharpCore and the Open XML
 * SDK and posts them to the letterhead, watermark and upload-check endpoints. It inspects the
 * results with SkiaSharp and PdfPig.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxroNex.Models.DocumentManageement;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>
/// Both classes belong to AppCollection, so xUnit gives them the same fixture instance and does not
/// run them in parallel with the other members.
/// </summary>
[Collection(nameof(AppCollection))]
public class WorkflowSideTests(AppFixture app)
{
    /// <summary>A template step of unit 1 and a document standing on it.</summary>
    private async Task<(int TemplateStepId, int FilesStepId, int FileFolderId)> SeedStepAsync(bool archived = false)
    {
        // The scope and its DbContext are disposed on return; the API reads the rows through
        // contexts of its own.
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The archived flag sits on the template, not on the step; the archived-version test
        // passes true to get settings refused.
        var step = new DmsFlowTamplateStep { Name = "Avizare", FlowTamplate = new DmsFlowTamplate { Name = "Flux", IsArchived = archived } };
        // The folder name "cerere.pdf" is what the {{FileName}} placeholder renders in the task
        // and trigger tests.
        var folder = new DmsFilesFolder { Name = "cerere.pdf", UnitId = 1, IsCurrentVersion = true };
        db.AddRange(step, folder);
        await db.SaveChangesAsync();
        // The files step needs the ids generated by the first save; it has no user, so the task
        // test's assignee comes only from the saved setting.
        var filesStep = new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateStepId = step.Id, Status = "In Progress" };
        db.Add(filesStep);
        await db.SaveChangesAsync();
        return (step.Id, filesStep.Id, folder.Id);
    }

    /// <summary>
    /// The hosts service is called with the same Authorization header as the signed-in client, so
    /// its task and hook listings accept the request.
    /// </summary>
    private HttpClient Hosts(HttpClient signedIn) =>
        new() { BaseAddress = new Uri(app.HostsAddress), DefaultRequestHeaders = { Authorization = signedIn.DefaultRequestHeaders.Authorization } };

    [Fact]
    public async Task Step_task_settings_are_saved_listed_and_deleted()
    {
        var client = await app.SignInAsync();
        var (stepId, _, _) = await SeedStepAsync();
        // Saves an "on_enter" task setting with a templated name and user 2 as the only assignee;
        // the response body is the setting's id.
        var save = await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = stepId, trigger = "on_enter", nameTemplate = "Verifică {{FileName}}", assigneeIds = new[] { 2 } });
        var id = await save.Content.ReadFromJsonAsync<int>();

        var list = await client.GetFromJsonAsync<List<FlowStepTaskDTO>>($"/api/WorkflowSide/step-tasks?flowTemplateStepId={stepId}");
        // The assignee list must round-trip exactly as [2].
        Assert.Equal([2], Assert.Single(list!).AssigneeIds);
        // Deleting answers true, and the following listing for the step must then be empty.
        Assert.True(await (await client.DeleteAsync($"/api/WorkflowSide/step-tasks/{id}")).Content.ReadFromJsonAsync<bool>());
        Assert.Empty((await client.GetFromJsonAsync<List<FlowStepTaskDTO>>($"/api/WorkflowSide/step-tasks?flowTemplateStepId={stepId}"))!);
    }

    [Fact]
    public async Task Settings_of_an_archived_template_version_are_refused()
    {
        var client = await app.SignInAsync();
        // The step belongs to an archived template, so both kinds of setting below must be
        // refused.
        var (stepId, _, _) = await SeedStepAsync(archived: true);
        // Both calls are sent before either assertion, so both endpoints are exercised even if one
        // refusal fails.
        var task = await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = stepId, trigger = "on_enter", nameTemplate = "x" });
        var trigger = await client.PostAsJsonAsync("/api/WorkflowSide/api-triggers", new { flowTemplateStepId = stepId, trigger = "on_enter" });
        Assert.Equal(HttpStatusCode.BadRequest, task.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, trigger.StatusCode);
    }

    [Fact]
    public async Task Step_tasks_are_made_and_finished_in_the_tasks_module()
    {
        var client = await app.SignInAsync();
        var (stepId, filesStepId, _) = await SeedStepAsync();
        // "Verifică {{FileName}} la {{StepName}}" renders with the folder "cerere.pdf" and step
        // "Avizare" as "Verifică cerere.pdf la Avizare".
        await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = stepId, trigger = "on_enter", nameTemplate = "Verifică {{FileName}} la {{StepName}}", assigneeIds = new[] { 2 } });

        (await client.PostAsync($"/api/WorkflowSide/step-tasks/create/{filesStepId}?trigger=on_enter", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/WorkflowSide/step-tasks/create/{filesStepId}?trigger=on_enter", null)).EnsureSuccessStatusCode();
        // The create call is sent twice; filtering the tasks by the rendered subject and then
        // using Assert.Single shows the second call made no duplicate.
        var made = (await Hosts(client).GetFromJsonAsync<JsonElement[]>("/tasks_api/api/Tasks"))!
            .Where(t => t.GetProperty("subject").GetString() == "Verifică cerere.pdf la Avizare").ToList();
        // The one task carries user 2 as its first assignee.
        Assert.Equal(2, Assert.Single(made).GetProperty("assignees")[0].GetProperty("id").GetInt32());

        (await client.PostAsync($"/api/WorkflowSide/step-tasks/complete/{filesStepId}", null)).EnsureSuccessStatusCode();
        // The task's id is kept so the same task can be found after completion.
        var id = made[0].GetProperty("id").GetInt32();
        var finished = (await Hosts(client).GetFromJsonAsync<JsonElement[]>("/tasks_api/api/Tasks"))!.Single(t => t.GetProperty("id").GetInt32() == id);
        // Completing the step must mark the task it created as finished.
        Assert.True(finished.GetProperty("finished").GetBoolean());
    }

    [Fact]
    public async Task Api_triggers_are_saved_and_called_with_the_step_values()
    {
        var client = await app.SignInAsync();
        var (stepId, filesStepId, folderId) = await SeedStepAsync();
        // The URL and the body are templates; {{FileFolderId}} in the URL and {{FileName}} in the
        // body are filled from the step's document when the trigger fires.
        var save = await client.PostAsJsonAsync("/api/WorkflowSide/api-triggers", new
        {
            flowTemplateStepId = stepId, trigger = "on_complete", isApiDriven = true, apiMethod = "POST", apiKey = "cheie-1",
            apiUrl = app.HostsAddress + "/hooks/done/{{FileFolderId}}", apiBodyTemplate = "{\"file\":\"{{FileName}}\"}"
        });
        save.EnsureSuccessStatusCode();
        // Listing the triggers for the step must return exactly the one saved.
        Assert.Single((await client.GetFromJsonAsync<List<FlowStepApiTriggerDTO>>($"/api/WorkflowSide/api-triggers?flowTemplateStepId={stepId}"))!);

        (await client.PostAsync($"/api/WorkflowSide/api-triggers/run/{filesStepId}?trigger=on_enter", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/WorkflowSide/api-triggers/run/{filesStepId}?trigger=on_complete", null)).EnsureSuccessStatusCode();
        // The setting fires only on "on_complete", so the "on_enter" run before it must not call
        // the hook. Assert.Single on the calls recorded for "/done/{folderId}" proves both points.
        var calls = (await Hosts(client).GetFromJsonAsync<JsonElement[]>("/hooks"))!.Where(h => h.GetProperty("path").GetString() == $"/done/{folderId}").ToList();
        // The body template renders with the folder name as {"file":"cerere.pdf"}.
        Assert.Equal("{\"file\":\"cerere.pdf\"}", Assert.Single(calls).GetProperty("body").GetString());
        // The call must carry a Bearer token and the configured API key, which the hook host
        // records separately.
        Assert.StartsWith("Bearer ", calls[0].GetProperty("authorization").GetString());
        Assert.Equal("cheie-1", calls[0].GetProperty("apiKey").GetString());
    }

    [Fact]
    public async Task Public_status_is_found_by_registration_number_and_cnp()
    {
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var folder = new DmsFilesFolder { Name = "petitie.pdf", UnitId = 1, IsCurrentVersion = true };
            // Petitioner: person 2 of the directory (CNP 2850202123457).
            db.Add(new DmsRegister { UnitId = 1, FileFolder = folder, Number = 731, Year = 2025, RegistrationNumber = "731/2025", Date = new DateTime(2025, 3, 4), PetentType = "person", PetentId = 2, DeadlineDate = new DateTime(2025, 4, 3) });
            await db.SaveChangesAsync();
        }

        // The public lookup runs without signing in and needs unit, registration number and the
        // personal number to match.
        var found = await app.Client.GetFromJsonAsync<JsonElement>("/api/public/WorkflowSide/document-status?unitId=1&registrationNumber=731/2025&cnp=2850202123457");
        Assert.Equal("OVERDUE", found.GetProperty("statusCode").GetString());
        // The same registration number with a different personal number must answer 404, so the
        // number alone does not reveal a document.
        var wrongCnp = await app.Client.GetAsync("/api/public/WorkflowSide/document-status?unitId=1&registrationNumber=731/2025&cnp=1900101123457");
        Assert.Equal(HttpStatusCode.NotFound, wrongCnp.StatusCode);
        // The public link for unit 1 ends in the client-side route for the document status page of
        // that unit.
        Assert.EndsWith("/#/public/document-status/1", await app.Client.GetFromJsonAsync<string>("/api/public/WorkflowSide/document-status-link/1?actionType=documentStatus"));
    }
}

/// <summary>
/// Tests for the document-processing endpoints, building their input files in memory.
/// </summary>
[Collection(nameof(AppCollection))]
public class WorkflowSideDocumentTests(AppFixture app)
{
    /// <summary>
    /// Builds a one-page PDF with a line of text. The optional callback can draw more or change the
    /// document's dictionaries before it is saved.
    /// </summary>
    private static byte[] Pdf(Action<PdfSharpCore.Pdf.PdfDocument, PdfSharpCore.Pdf.PdfPage>? edit = null)
    {
        using var doc = new PdfSharpCore.Pdf.PdfDocument();
        var page = doc.AddPage();
        using (var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page))
            gfx.DrawString("Cerere de informatii", new PdfSharpCore.Drawing.XFont("Arial", 12), PdfSharpCore.Drawing.XBrushes.Black, 72, 100);
        // The callback runs after the text graphics are disposed, so it can open its own XGraphics
        // on the same page.
        edit?.Invoke(doc, page);
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a minimal DOCX with one paragraph, section properties and a settings part.
    /// </summary>
    private static byte[] Docx()
    {
        using var ms = new MemoryStream();
        // The WordprocessingDocument must be disposed before ToArray, since disposing writes the
        // package into the stream; reading earlier would give incomplete bytes.
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
                new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("Decizie"))),
                new DocumentFormat.OpenXml.Wordprocessing.SectionProperties()));
            main.AddNewPart<DocumentFormat.OpenXml.Packaging.DocumentSettingsPart>().Settings = new DocumentFormat.OpenXml.Wordprocessing.Settings();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Wraps the bytes as one multipart file with its content type. The field name defaults to
    /// "file"; the upload check is sent the name "files".
    /// </summary>
    private static MultipartFormDataContent Form(byte[] bytes, string name, string contentType, string field = "file")
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        return new MultipartFormDataContent { { file, field, name } };
    }

    [Fact]
    public async Task Unit_letterhead_is_applied_once_to_docx_and_pdf()
    {
        // This test signs in as a named user with a password rather than the fixture's default
        // user.
        var client = await app.SignInAsync("ion.ionescu", "parola123");
        // The letterhead template is a PDF with a navy band drawn near the top of the page.
        var template = Pdf((doc, page) => { using var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page); gfx.DrawRectangle(PdfSharpCore.Drawing.XBrushes.Navy, 72, 20, 450, 40); });
        // Preparing returns a DTO with the rendered letterhead as a base64 image.
        var prepared = (await (await client.PostAsync("/api/WorkflowSide/unit-header/prepare", Form(template, "antet.pdf", "application/pdf"))).Content.ReadFromJsonAsync<UnitDocumentHeaderDto>())!;
        // The pixel at the middle of the image's width and row 20 must be navy, showing the band
        // was rendered into the image.
        using (var band = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(prepared.ImageBase64!)))
            Assert.Equal(SkiaSharp.SKColors.Navy, band.GetPixel(band.Width / 2, 20));
        (await client.PostAsJsonAsync("/api/WorkflowSide/unit-header/save", prepared)).EnsureSuccessStatusCode();
        Assert.Equal("antet.pdf", (await client.GetFromJsonAsync<UnitDocumentHeaderDto>("/api/WorkflowSide/unit-header"))!.FileName);

        var docx = await (await client.PostAsync("/api/WorkflowSide/unit-header/apply-docx", Form(Docx(), "d.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"))).Content.ReadAsByteArrayAsync();
        // DocxMarker returning non-null shows the header was applied and marked in the document.
        Assert.NotNull(LandeLor.Services.UnitDocumentHeaderService.DocxMarker(docx));
        var again = await (await client.PostAsync("/api/WorkflowSide/unit-header/apply-docx", Form(docx, "d.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"))).Content.ReadAsByteArrayAsync();
        // Applying the header to a document that already has it must return identical bytes, so
        // the letterhead is added only once.
        Assert.Equal(docx, again);

        var pdf = await (await client.PostAsync("/api/WorkflowSide/unit-header/apply", Form(Pdf(), "p.pdf", "application/pdf"))).Content.ReadAsByteArrayAsync();
        using var read = UglyToad.PdfPig.PdfDocument.Open(pdf);
        // The applied PDF carries the service's marker as a key of its document information
        // dictionary.
        Assert.True(read.Information.DocumentInformationDictionary.Data.ContainsKey(LandeLor.Services.UnitDocumentHeaderService.Marker));
        // The letterhead is placed as an image on page 1.
        Assert.NotEmpty(read.GetPage(1).GetImages());
    }

    [Fact]
    public async Task Watermark_and_header_uploads_are_checked()
    {
        var client = await app.SignInAsync();
        // A text watermark at opacity 20 and angle 30 renders to a PNG.
        var render = await client.PostAsJsonAsync("/api/WorkflowSide/unit-watermark/render", new { kind = "text", text = "CONFIDENȚIAL", opacity = 20, angle = 30 });
        Assert.Equal("image/png", render.Content.Headers.ContentType!.MediaType);
        // Opacity 90 is refused with 400.
        var tooOpaque = await client.PostAsJsonAsync("/api/WorkflowSide/unit-watermark/render", new { kind = "text", text = "X", opacity = 90 });
        Assert.Equal(HttpStatusCode.BadRequest, tooOpaque.StatusCode);

        // A blank 300×200 bitmap encoded as PNG is enough for an image watermark; preparing it
        // must report kind "image".
        using var bitmap = new SkiaSharp.SKBitmap(300, 200);
        var image = await client.PostAsync("/api/WorkflowSide/unit-watermark/prepare", Form(bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray(), "sigla.png", "image/png"));
        Assert.Equal("image", (await image.Content.ReadFromJsonAsync<UnitDocumentWatermarkDto>())!.Kind);
        // A plain-text file is not accepted as a letterhead template.
        var template = await client.PostAsync("/api/WorkflowSide/unit-header/prepare", Form([1, 2, 3], "antet.txt", "text/plain"));
        Assert.Equal(HttpStatusCode.BadRequest, template.StatusCode);
    }

    [Fact]
    public async Task Uploads_are_renamed_and_pdfs_with_actions_refused()
    {
        var client = await app.SignInAsync();
        // The upload check returns the cleaned file names: "<" and ">" are replaced with "_", so
        // "cerere<1>.pdf" becomes "cerere_1_.pdf".
        var clean = await client.PostAsync("/api/WorkflowSide/upload-check?allowedExtensions=.pdf", Form(Pdf(), "cerere<1>.pdf", "application/pdf", "files"));
        Assert.Equal(["cerere_1_.pdf"], await clean.Content.ReadFromJsonAsync<string[]>());

        // Adds a JavaScript action to the page's additional actions under the /O entry, which a
        // reader runs when the page opens.
        var script = Pdf((doc, page) =>
        {
            var action = new PdfSharpCore.Pdf.PdfDictionary(doc);
            action.Elements["/S"] = new PdfSharpCore.Pdf.PdfName("/JavaScript");
            action.Elements["/JS"] = new PdfSharpCore.Pdf.PdfString("app.alert(1)");
            var aa = new PdfSharpCore.Pdf.PdfDictionary(doc);
            aa.Elements["/O"] = action;
            page.Elements["/AA"] = aa;
        });
        var refused = await client.PostAsync("/api/WorkflowSide/upload-check?allowedExtensions=.pdf", Form(script, "a.pdf", "application/pdf", "files"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The refusal's text names "scripts or actions".
        Assert.Contains("scripts or actions", await refused.Content.ReadAsStringAsync());
        // A JavaScript action set as the catalog's /OpenAction, run when the document opens, must
        // be refused as well.
        var onOpen = Pdf((doc, page) =>
        {
            var action = new PdfSharpCore.Pdf.PdfDictionary(doc);
            action.Elements["/S"] = new PdfSharpCore.Pdf.PdfName("/JavaScript");
            action.Elements["/JS"] = new PdfSharpCore.Pdf.PdfString("app.alert(1)");
            doc.Internals.Catalog.Elements["/OpenAction"] = action;
        });
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/WorkflowSide/upload-check?allowedExtensions=.pdf", Form(onOpen, "b.pdf", "application/pdf", "files"))).StatusCode);
        // An ".exe" file outside the allowed ".pdf" extension is refused with 400.
        var wrongType = await client.PostAsync("/api/WorkflowSide/upload-check?allowedExtensions=.pdf", Form([1], "a.exe", "application/octet-stream", "files"));
        Assert.Equal(HttpStatusCode.BadRequest, wrongType.StatusCode);
        // The endpoint strips HTML tags from the posted string: "<b>Salut</b>" comes back as
        // "Salut".
        Assert.Equal("Salut", await (await client.PostAsJsonAsync("/api/WorkflowSide/remove-html", "<b>Salut</b>")).Content.ReadAsStringAsync());
    }
}
