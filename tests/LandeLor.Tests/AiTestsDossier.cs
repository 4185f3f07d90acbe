/*
 * Tests the AI dossier endpoints: checking a dossier against a category prompt, leaving out
 * documents a flow step may not view, and drafting, previewing and saving a reply letter. A
 * further test checks which extra fields the workflow service reports as viewable. DossierAsync
 * builds each scenario from AiTestsImport.SetUpAsync, the document service and direct database
 * rows. The result is a unit 1 folder with a request document, an optional annex, and a one-step
 * flow template whose step is recorded as running on the folder. Ok asserts success before
 * parsing, so a failing call shows the server's message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxroNex.Models.DocumentManageement;
using LandeLor.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class AiTestsDossier(AppFixture app)
{
    /// <summary>
    /// Keys on the stand-ins and a dossier of unit 1 on a running flow step: a request (Facturi)
    /// and, when asked, an annex (Contracte) that the step does not let anyone view.
    /// </summary>
    private async Task<(HttpClient Client, int Folder, int Facturi)> DossierAsync(bool hiddenAnnex = false)
    {
        // Reuses the import tests' setup, so the keys are saved and both categories with their
        // extra fields exist before the folder is made.
        var (client, facturi, contracte) = await AiTestsImport.SetUpAsync(app);
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var documents = scope.ServiceProvider.GetRequiredService<IDocumentManagementServices>();
        // A random six-character suffix keeps folder names apart across tests that share the
        // database.
        var folder = await documents.GetOrCreateFolderAsync(1, 1, "Dosar " + Guid.NewGuid().ToString("N")[..6]);
        folder.CategoryId = facturi;
        await Upload(documents, folder.Id, "cerere.docx", "Cerere de autorizare depusa de Ion Popescu", facturi);
        if (hiddenAnnex) await Upload(documents, folder.Id, "anexa.docx", "Contract de inchiriere confidential", contracte);
        var template = new DmsFlowTamplate { Name = "Autorizari", CategoryId = facturi };
        db.DmsFlowTamplates.Add(template);
        // The template is saved first so that its generated Id can serve as the step's
        // FlowTamplateId; the step is saved before the step record for the same reason.
        await db.SaveChangesAsync();
        var step = new DmsFlowTamplateStep { FlowTamplateId = template.Id, Name = "Analiza", StepType = "Manual" };
        db.DmsFlowTamplateSteps.Add(step);
        await db.SaveChangesAsync();
        // This "In Progress" record places the folder on the Analiza step for user 1; the last
        // test reads FlowTamplateStepId back from it.
        db.DmsFilesSteps.Add(new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateId = template.Id, FlowTamplateStepId = step.Id, UserId = 1, Status = "In Progress", EntryDate = DateTime.Now });
        // Viewing of the Contracte category is denied on this step, so the hidden-annex test
        // expects only cerere.docx among the checked documents.
        if (hiddenAnnex) db.DmsDocumentsPermissionsOnFlowSteps.Add(new DmsDocumentsPermissionsOnFlowStep { FlowTemplateStepId = step.Id, UnitId = 1, CategoryId = contracte, CanView = false });
        await db.SaveChangesAsync();
        return (client, folder.Id, facturi);
    }

    private static Task Upload(IDocumentManagementServices documents, int folder, string name, string text, int category)
    {
        // Each upload is a one-paragraph DOCX, sent with the DOCX content type and Exists = true
        // and filed under the given category.
        var bytes = AiTestsImport.Docx(text);
        return documents.UploadFilesToAzure(folder, 1, new List<FormFileLikeDTO> { new() { FileBytes = bytes, FileName = name, Name = name, Length = bytes.Length,
            ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", Exists = true } }, category);
    }

    /// <summary>
    /// The reply-letter endpoints take url-encoded form fields, so the tuples become key/value
    /// pairs in the order given.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) => new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        // The response body becomes the failure message, so a failed call shows the server's error
        // text.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Dossier_check_answers_from_the_documents_with_verified_evidence()
    {
        var (client, folder, facturi) = await DossierAsync();
        (await client.PostAsJsonAsync($"/api/ai-dossier/category-prompt/{facturi}", " Cererea trebuie semnata. ")).EnsureSuccessStatusCode();
        // The prompt was posted with spaces around it, and the read-back expects it trimmed.
        Assert.Equal("Cererea trebuie semnata.", await client.GetStringAsync($"/api/ai-dossier/category-prompt/{facturi}"));

        var context = await Ok(await client.GetAsync($"/api/ai-dossier/context/{folder}"));
        Assert.Equal("Cererea trebuie semnata.", context.GetProperty("prompt").GetString());
        // The check is posted with no body; the context call above has already returned the stored
        // category prompt under "prompt".
        var result = await Ok(await client.PostAsync($"/api/ai-dossier/check/{folder}", null));
        Assert.Equal("passed", result.GetProperty("status").GetString());
        var evidence = result.GetProperty("checks")[0].GetProperty("evidence")[0];
        // The evidence must point at the same document the context lists first, and its quote must
        // contain a name from the uploaded request.
        Assert.Equal(context.GetProperty("documents")[0].GetProperty("fileFolderId").GetInt32(), evidence.GetProperty("fileFolderId").GetInt32());
        Assert.Contains("Ion Popescu", evidence.GetProperty("quote").GetString());
        Assert.Equal("read", result.GetProperty("documents")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task Dossier_check_hides_what_the_step_does_not_show_and_stays_inconclusive()
    {
        var (client, folder, _) = await DossierAsync(hiddenAnnex: true);
        // Here an explicit prompt is sent as the JSON body instead of relying on the category
        // prompt.
        var result = await Ok(await client.PostAsync($"/api/ai-dossier/check/{folder}", JsonContent.Create("Verifica anexele.")));
        Assert.Equal(new[] { "cerere.docx" }, result.GetProperty("documents").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
        Assert.Equal("inconclusive", result.GetProperty("status").GetString());
        // The warning starts with the count of documents left out, which is 1 here for the hidden
        // annex.
        Assert.Contains(result.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.StartsWith("1 documente nu au fost incluse"));

        // A 12001-character prompt is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/ai-dossier/check/{folder}", JsonContent.Create(new string('x', 12001)))).StatusCode);
        var other = await app.SignInAsync("ion.ionescu", "parola123");
        // A user signed in with other credentials is refused for this folder with 400, not 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await other.PostAsync($"/api/ai-dossier/check/{folder}", null)).StatusCode);
    }

    [Fact]
    public async Task Reply_letter_is_drafted_previewed_and_saved_once_in_the_dossier()
    {
        var (client, folder, _) = await DossierAsync();
        // The response context proposes this default file name before any draft exists.
        Assert.Equal("Raspuns solicitare.pdf", (await Ok(await client.GetAsync($"/api/ai-dossier/response-context/{folder}"))).GetProperty("fileName").GetString());
        var draft = await Ok(await client.PostAsync($"/api/ai-dossier/response/{folder}/generate", Form(("additionalInstructions", "Cererea se aproba."), ("fileName", "Raspuns.pdf"))));
        // "JVBER" is the base64 form of "%PDF", so the draft carries a PDF file.
        Assert.StartsWith("JVBER", draft.GetProperty("pdfBase64").GetString());
        // The drafted text must quote the same name as the uploaded request.
        Assert.Contains("Ion Popescu", draft.GetProperty("text").GetString());
        var token = draft.GetProperty("draftToken").GetString()!;
        // Each call of this local function builds a new form with the same edited fields, so each
        // request gets its own content object.
        FormUrlEncodedContent edited() => Form(("token", token), ("title", "Raspuns"), ("text", "Va comunicam aprobarea.\n\nCu stima."), ("fileName", "Raspuns"));

        // Save takes only the text of the last preview, and only for the dossier the draft was made for.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/ai-dossier/response/{folder}/save", edited())).StatusCode);
        // The preview records the edited text for this token; the save before it was refused, and
        // the saves after it succeed.
        await Ok(await client.PostAsync($"/api/ai-dossier/response/{folder}/preview", edited()));
        // The same token used on a different folder id is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync($"/api/ai-dossier/response/{folder + 1000}/save", edited())).StatusCode);
        var saved = await Ok(await client.PostAsync($"/api/ai-dossier/response/{folder}/save", edited()));
        // The second save returns the first save's fileFolderId, and the query below finds a
        // single PDF, so a repeated save adds no file.
        Assert.Equal(saved.GetProperty("fileFolderId").GetInt32(), (await Ok(await client.PostAsync($"/api/ai-dossier/response/{folder}/save", edited()))).GetProperty("fileFolderId").GetInt32());

        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Only PDF children are listed, which leaves out cerere.docx; the edited name "Raspuns"
        // ends up as "Raspuns.pdf".
        Assert.Equal(new[] { "Raspuns.pdf" }, await db.DmsFilesFolders.Where(f => f.ParentId == folder && f.Name!.EndsWith(".pdf")).Select(f => f.Name!).ToListAsync());
        // Drafting the letter writes an AI usage row under this operation name.
        Assert.True(await db.DmsAiUsages.AnyAsync(u => u.Operation == "ai-dossier-response"));
    }

    [Fact]
    public async Task Reply_letter_reads_only_the_fields_the_step_lets_view()
    {
        var (client, folder, facturi) = await DossierAsync();
        using var scope = app.Factory.Services.CreateScope();
        // A hand-made HttpContext carries the client's bearer Authorization header, so the
        // workflow service call below runs with the same header outside a real request.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { Request = { Headers = { Authorization = client.DefaultRequestHeaders.Authorization!.ToString() } } };
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The step id comes from the record DossierAsync added; it is nullable, hence step!.Value
        // below.
        var step = await db.DmsFilesSteps.Where(s => s.FileFolderId == folder).Select(s => s.FlowTamplateStepId).FirstAsync();
        var fields = await db.DmsExtraFields.Where(f => f.CategoryId == facturi).OrderBy(f => f.DisplayOrder).ToListAsync();
        // Each Facturi field gets a value on this folder equal to its own name.
        db.DmsExtraFieldValues.AddRange(fields.Select(f => new DmsExtraFieldValue { UnitId = 1, ExtraFieldId = f.Id, FileFolderId = folder, StringValue = f.Name }));
        // Only the first field by DisplayOrder, Furnizor, gets a CanView row on the step; Total
        // gets none.
        db.DmsMetadataPermissionsOnFlowSteps.Add(new DmsMetadataPermissionsOnFlowStep { FlowTemplateStepId = step!.Value, UnitId = 1, ExtraFieldId = fields[0].Id, CanView = true });
        await db.SaveChangesAsync();

        var flow = await scope.ServiceProvider.GetRequiredService<IWorkFlowService>().GetAssignedUserForFileFolderAsync(folder, 1);
        // Only Furnizor comes back viewable, so a field without a permission row is reported as
        // not viewable.
        Assert.Equal(new[] { "Furnizor" }, flow.ExtraFields.Where(f => f.CanView).Select(f => f.ExtraFieldName));
        // User 1 from the step record is reported as the only one working on the folder.
        Assert.Equal(new[] { 1 }, flow.InWorkUsers);
    }
}
