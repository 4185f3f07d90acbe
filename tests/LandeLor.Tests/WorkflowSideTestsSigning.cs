using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class WorkflowSideTestsSigning(AppFixture app)
{
    private static byte[] Pdf()
    {
        using var doc = new PdfSharpCore.Pdf.PdfDocument();
        using (var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(doc.AddPage()))
            gfx.DrawString("Contract de furnizare", new PdfSharpCore.Drawing.XFont("Arial", 12), PdfSharpCore.Drawing.XBrushes.Black, 72, 100);
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    private static MultipartFormDataContent Form(byte[] pdf, string field = "file")
    {
        var file = new ByteArrayContent(pdf);
        file.Headers.ContentType = new("application/pdf");
        return new MultipartFormDataContent { { file, field, "contract.pdf" } };
    }

    /// <summary>A dossier of unit 1 with one PDF, standing on an external signing step.</summary>
    private async Task<int> SeedSigningStepAsync(string dossier)
    {
        var folder = await (await app.Client.PostAsync($"/api/public/WorkflowSide/folder?unitId=1&name={dossier}", null)).Content.ReadFromJsonAsync<int>();
        (await app.Client.PostAsync($"/api/public/WorkflowSide/upload-files/1/{folder}", Form(Pdf(), field: "files"))).EnsureSuccessStatusCode();
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var step = new DmsFilesStep { FileFolderId = folder, Status = "In Progress", FlowTamplateStep = new DmsFlowTamplateStep { Name = "Semnare furnizor", StepType = "Semnare externă", FlowTamplate = new DmsFlowTamplate { Name = "Contracte" } } };
        db.Add(step);
        await db.SaveChangesAsync();
        return step.Id;
    }

    private async Task<string> InvitationTokenAsync(string to)
    {
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        var mails = Array.Empty<JsonElement>();
        for (var i = 0; i < 40 && mails.Length == 0; i++, await Task.Delay(250))
            mails = (await hosts.GetFromJsonAsync<JsonElement[]>($"/v3/mail/send?to={to}"))!;
        var mail = Assert.Single(mails);
        return Regex.Match(mail.GetRawText(), @"/public/sign/([\w-]+)").Groups[1].Value;
    }

    [Fact]
    public async Task External_signer_named_at_the_previous_step_is_invited_shown_the_document_and_signs()
    {
        var client = await app.SignInAsync();
        int categoryId, fileFolderId;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var url = await scope.ServiceProvider.GetRequiredService<LandeLor.Interfaces.IAzureBlobService>().UploadFileToBlob("contract.pdf", Pdf(), 1);
            // A signing step has no assignee of its own: the unit's admin stands for it.
            if (!await db.DmsUsers.AnyAsync(u => u.Id == 1)) db.DmsUsers.Add(new DmsUser { Id = 1, UnitId = 1, AdminType = 1 });
            // Starting a flow registers the file: unit 1 needs a register.
            foreach (var code in new[] { "IN_PROGRESS", "CANCELED", "FINALIZED" })
                if (!db.DmsRegisterStatuses.Any(r => r.Code == code)) db.DmsRegisterStatuses.Add(new DmsRegisterStatus { Code = code, Name = code });
            if (!db.DmsConfigs.Any(c => c.UnitId == 1)) db.DmsConfigs.Add(new DmsConfig { UnitId = 1, RegistryFormat = "{nr}/{tip}/{an}" });
            var category = new DmsCategory { UnitId = 1, Name = "Contracte semnare" };
            var entry = new DmsFilesFolder { UnitId = 1, Name = "contract.pdf", Category = category, UserId = 1, IsCurrentVersion = true, File = new DmsFile { Name = "contract.pdf", Url = url, UnitId = 1, Category = category } };
            db.Add(entry);
            await db.SaveChangesAsync();
            (categoryId, fileFolderId) = (category.Id, entry.Id);
        }
        var template = await (await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Contract furnizor", categoryIds = new[] { categoryId },
            steps = new[]
            {
                new { clientKey = "s1", name = "Pregătire", stepType = "System", orderIndex = 1, isMainPath = true, personId = (int?)1 },
                new { clientKey = "s2", name = "Semnare furnizor", stepType = "Semnare externă", orderIndex = 2, isMainPath = true, personId = (int?)null },
            }
        })).Content.ReadFromJsonAsync<int>();
        var steps = (await client.GetFromJsonAsync<JsonElement>($"/api/workflow/templates/{template}")).GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("id").GetInt32()).ToArray();
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Add(new DmsFlowStepRoute { FromStepId = steps[0], FlowTemplateStepId = steps[1] });
            await db.SaveChangesAsync();
        }
        var root = (await (await client.PostAsJsonAsync("/api/workflow/flows/start", new { fileFolderId, flowTemplateId = template })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("flowRootFileFolderId").GetInt32();
        var entered = await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = root, previousFileFolderId = root, externalSigningRecipients = new[] { new { flowTemplateStepId = steps[1], email = "furnizor@extern.example" } } });
        Assert.True(entered.IsSuccessStatusCode, await entered.Content.ReadAsStringAsync());
        var token = await InvitationTokenAsync("furnizor@extern.example");

        var info = await app.Client.GetFromJsonAsync<JsonElement>($"/api/public/WorkflowSide/external-signing/{token}");
        Assert.Equal("Semnare furnizor", info.GetProperty("stepName").GetString());
        var documentId = Assert.Single(info.GetProperty("documents").EnumerateArray()).GetProperty("id").GetInt32();
        var document = await app.Client.GetAsync($"/api/public/WorkflowSide/external-signing/{token}/documents/{documentId}");
        Assert.Equal("application/pdf", document.Content.Headers.ContentType!.MediaType);

        var sign = await app.Client.PostAsJsonAsync($"/api/public/WorkflowSide/external-signing/{token}/sign", new { documentId, fullName = "Ion Furnizor", pageIndex = 0, mode = "stamp", x = 0.1, y = 0.7 });
        Assert.True(sign.IsSuccessStatusCode, await sign.Content.ReadAsStringAsync());
        var signedId = (await app.Client.GetFromJsonAsync<JsonElement>($"/api/public/WorkflowSide/external-signing/{token}")).GetProperty("documents")[0].GetProperty("signedFileFolderId").GetInt32();
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var signed = await db.DmsFilesFolders.Include(f => f.File).SingleAsync(f => f.Id == signedId);
            var bytes = await scope.ServiceProvider.GetRequiredService<LandeLor.Interfaces.IAzureBlobService>().ReadBlobInByteArray(signed.File!.Url!);
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
            Assert.NotEmpty(pdf.GetPage(1).GetImages());
        }
    }

    [Fact]
    public async Task External_signing_refuses_unknown_links_unsigned_completion_and_unsigned_uploads()
    {
        var client = await app.SignInAsync();
        var filesStepId = await SeedSigningStepAsync("Contract nesemnat");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/WorkflowSide/external-signing/prepare-for/{filesStepId}", new { email = "", phone = "" })).StatusCode);
        (await client.PostAsJsonAsync($"/api/WorkflowSide/external-signing/prepare-for/{filesStepId}", new { email = "nesemnat@extern.example" })).EnsureSuccessStatusCode();
        var token = await InvitationTokenAsync("nesemnat@extern.example");

        Assert.Equal(HttpStatusCode.BadRequest, (await app.Client.GetAsync("/api/public/WorkflowSide/external-signing/necunoscut")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Client.PostAsJsonAsync($"/api/public/WorkflowSide/external-signing/{token}/complete", new object[0])).StatusCode);
        var documentId = (await app.Client.GetFromJsonAsync<JsonElement>($"/api/public/WorkflowSide/external-signing/{token}")).GetProperty("documents")[0].GetProperty("id").GetInt32();
        var check = await (await app.Client.PostAsync($"/api/public/WorkflowSide/external-signing/{token}/verify/{documentId}", Form(Pdf()))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(check.GetProperty("ok").GetBoolean());
        var upload = await app.Client.PostAsync($"/api/public/WorkflowSide/external-signing/{token}/upload/{documentId}?fullName=Ion%20Furnizor", Form(Pdf()));
        Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
    }

    [Fact]
    public async Task A_folder_takes_the_category_and_metadata_of_a_chosen_file()
    {
        var client = await app.SignInAsync();
        int folderId, fileId, plainId, fieldId;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var category = new DmsCategory { Name = "Autorizații", UnitId = 1 };
            var field = new DmsExtraField { Name = "Beneficiar", UnitId = 1, Category = category };
            var folder = new DmsFilesFolder { Name = "Dosar autorizație", UnitId = 1, UserId = 1, IsFolder = true, IsCurrentVersion = true };
            db.AddRange(field, folder);
            await db.SaveChangesAsync();
            var file = new DmsFilesFolder { Name = "cerere.pdf", UnitId = 1, ParentId = folder.Id, IsCurrentVersion = true, CategoryId = category.Id };
            var plain = new DmsFilesFolder { Name = "anexa.pdf", UnitId = 1, ParentId = folder.Id, IsCurrentVersion = true };
            db.AddRange(file, plain);
            await db.SaveChangesAsync();
            db.Add(new DmsExtraFieldValue { FileFolderId = file.Id, UnitId = 1, ExtraFieldId = field.Id, StringValue = "SC Construct SRL" });
            await db.SaveChangesAsync();
            (folderId, fileId, plainId, fieldId) = (folder.Id, file.Id, plain.Id, field.Id);
        }

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/WorkflowSide/folder-metadata/{folderId}/apply/{plainId}", null)).StatusCode);
        (await client.PostAsync($"/api/WorkflowSide/folder-metadata/{folderId}/apply/{fileId}", null)).EnsureSuccessStatusCode();
        var selection = await client.GetFromJsonAsync<JsonElement>($"/api/WorkflowSide/folder-metadata/{folderId}");
        Assert.False(selection.GetProperty("needsSelection").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/WorkflowSide/folder-metadata/{folderId}/apply/{fileId}", null)).StatusCode);

        using var check = app.Factory.Services.CreateScope();
        var value = await check.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsExtraFieldValues.SingleAsync(v => v.FileFolderId == folderId);
        Assert.Equal((fieldId, "SC Construct SRL"), (value.ExtraFieldId, value.StringValue));
    }

    [Fact]
    public async Task A_units_configuration_tags_categories_and_templates_are_cloned_to_another_unit()
    {
        var client = await app.SignInAsync();
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var category = new DmsCategory { Name = "Achiziții", UnitId = 50 };
            db.AddRange(new DmsConfig { UnitId = 50, RegistryFormat = "{nr}/{an}", SendEmail = true }, new DmsFileTag { Name = "Urgent", Color = "red", UnitId = 50 },
                new DmsCategory { Name = " achiziții ", UnitId = 51 }, new DmsCategory { Name = "Urbanism", UnitId = 50 }, new DmsFlowTamplate { Name = "Aprobare achiziție", Category = category });
            await db.SaveChangesAsync();
        }
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/WorkflowSide/admin-clone/49/51", null)).StatusCode);
        (await client.PostAsync("/api/WorkflowSide/admin-clone/50/51", null)).EnsureSuccessStatusCode();

        using var check = app.Factory.Services.CreateScope();
        var cloned = check.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        Assert.Equal("{nr}/{an}", (await cloned.DmsConfigs.SingleAsync(c => c.UnitId == 51)).RegistryFormat);
        Assert.Equal("red", (await cloned.DmsFileTags.SingleAsync(t => t.UnitId == 51)).Color);
        Assert.Equal(["Achiziții", "Urbanism"], await cloned.DmsCategories.Where(c => c.UnitId == 51).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync());
        Assert.True(await cloned.DmsFlowTamplates.AnyAsync(t => t.Name == "Aprobare achiziție" && t.Category!.UnitId == 51));
    }
}
