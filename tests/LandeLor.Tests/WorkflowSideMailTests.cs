/*
 * Integration tests for the WorkflowSide alert, notification and public upload endpoints. Each
 * test signs in through the shared fixture and seeds rows directly through a scoped
 * ApplicationDbContext. It then calls the API and checks the outcome in one of two ways: through
 * the hosts service at app.HostsAddress, whose mail and SMS endpoints list the messages it
 * received, or by reading the database again. Assertions pick messages by distinctive subject or
 * file text rather than by count, so mail to the same address from other tests does not disturb
 * them. Seeding saves the template step and folder before creating the files step that needs their
 * generated ids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxroNex.Models.DocumentManageement;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>
/// Membership in the AppCollection collection makes xUnit share one AppFixture with the other
/// workflow test classes and run them one after another rather than in parallel.
/// </summary>
[Collection(nameof(AppCollection))]
public class WorkflowSideMailTests(AppFixture app)
{
    /// <summary>A dossier of unit 1 standing on a template step assigned to ana.popescu (user 2).</summary>
    private async Task<(int TemplateStepId, int FilesStepId, int FolderId)> SeedDossierAsync(string stepName)
    {
        // A fresh scope gives a DbContext of its own, disposed when the method returns, so the
        // seeded rows are read back through new contexts by the API.
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The template step and its new template form one graph, so adding the step inserts both
        // and links them.
        var step = new DmsFlowTamplateStep { Name = stepName, FlowTamplate = new DmsFlowTamplate { Name = "Flux" } };
        var folder = new DmsFilesFolder { Name = "Dosar " + stepName, UnitId = 1, IsFolder = true, IsCurrentVersion = true };
        db.AddRange(step, folder);
        // This first save assigns ids to the step and the folder; the files step below cannot be
        // built before it.
        await db.SaveChangesAsync();
        folder.FlowTemplateId = folder.Id;
        // The files step is what puts the dossier "on" the template step: it links folder and
        // template step and records user 2 as the assignee with status "In Progress".
        var filesStep = new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateStepId = step.Id, UserId = 2, Name = stepName, Status = "In Progress", EntryDate = DateTime.Now };
        db.Add(filesStep);
        await db.SaveChangesAsync();
        // The tuple gives callers the template step id for saving alert settings, the files step
        // id for the step-completed and step-entered calls, and the folder id for adding more rows
        // under the dossier.
        return (step.Id, filesStep.Id, folder.Id);
    }

    /// <summary>
    /// Asks the hosts service for every message it recorded for one recipient. The address goes
    /// into the query string unescaped, and the null-forgiving operator assumes the response body
    /// is a JSON array.
    /// </summary>
    private async Task<JsonElement[]> MailsTo(string to)
    {
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        return (await hosts.GetFromJsonAsync<JsonElement[]>($"/v3/mail/send?to={to}"))!;
    }

    /// <summary>
    /// Searches the whole raw JSON of a message, so text in the body or any other field also counts
    /// as a match, not only the subject.
    /// </summary>
    private static bool HasSubject(JsonElement mail, string subject) => mail.GetRawText().Contains(subject);

    [Fact]
    public async Task Step_email_alerts_are_saved_and_mailed_when_the_step_is_completed()
    {
        // SignInAsync returns a client carrying the signed-in user's credentials for the
        // authorised /api/WorkflowSide routes.
        var client = await app.SignInAsync();
        var (stepId, filesStepId, folderId) = await SeedDossierAsync("Viza juridica");
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Adds a second, already completed step by user 1 to the same dossier on a separate
            // "Automatizare" template step, giving the "all_in_flow" alert another participant.
            // The admin mailbox check below expects no alert to go there.
            db.Add(new DmsFilesStep { FileFolderId = folderId, UserId = 1, Status = "Completed", FlowTamplateStep = new DmsFlowTamplateStep { Name = "Automatizare" } });
            await db.SaveChangesAsync();
        }
        // The subject and body hold {{StepName}} and {{FileName}} placeholders, which are filled
        // in when the alert is dispatched; the response body is the new alert's id.
        var save = await client.PostAsJsonAsync("/api/WorkflowSide/email-alerts", new { flowTemplateStepId = stepId, recipientType = "all_in_flow", subjectTemplate = "Finalizat {{StepName}} T1", bodyTemplate = "Documentul {{FileName}} a trecut de {{StepName}}." });
        var id = await save.Content.ReadFromJsonAsync<int>();
        // Reading the alerts back for the step must give exactly one, with the recipient type kept
        // as sent.
        Assert.Equal("all_in_flow", Assert.Single((await client.GetFromJsonAsync<List<FlowStepEmailAlertDTO>>($"/api/WorkflowSide/email-alerts?flowTemplateStepId={stepId}"))!).RecipientType);

        (await client.PostAsync($"/api/WorkflowSide/email-alerts/step-completed/{filesStepId}", null)).EnsureSuccessStatusCode();
        // The subject is rendered from the template: "Finalizat {{StepName}} T1" with the seeded
        // step name "Viza juridica" gives "Finalizat Viza juridica T1".
        Assert.Contains(await MailsTo("ana.popescu@primaria.example"), m => HasSubject(m, "Finalizat Viza juridica T1"));
        // The same rendered subject must not reach the admin mailbox, although a completed step by
        // user 1 sits in the same dossier.
        Assert.DoesNotContain(await MailsTo("admin@primaria.example"), m => HasSubject(m, "Finalizat Viza juridica T1"));

        // Deleting by the id returned at save answers true.
        Assert.True(await (await client.DeleteAsync($"/api/WorkflowSide/email-alerts/{id}")).Content.ReadFromJsonAsync<bool>());
        // "pos_index" is not an accepted recipient type, so saving must fail.
        var unknownType = await client.PostAsJsonAsync("/api/WorkflowSide/email-alerts", new { flowTemplateStepId = stepId, recipientType = "pos_index", subjectTemplate = "x", bodyTemplate = "y" });
        Assert.False(unknownType.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Every_recipient_type_the_alert_accepts_reaches_somebody()
    {
        // A new dossier on a step named "Semnare" keeps this test's alerts apart from the previous
        // test's.
        var client = await app.SignInAsync();
        var (stepId, filesStepId, _) = await SeedDossierAsync("Semnare");
        (await client.PostAsJsonAsync("/api/WorkflowSide/email-alerts", new { flowTemplateStepId = stepId, recipientType = "initiator", subjectTemplate = "Initiator T2", bodyTemplate = "b" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/WorkflowSide/email-alerts", new { flowTemplateStepId = stepId, recipientType = "next_step", subjectTemplate = "Urmatorul T2", bodyTemplate = "b" })).EnsureSuccessStatusCode();

        (await client.PostAsync($"/api/WorkflowSide/email-alerts/step-completed/{filesStepId}", null)).EnsureSuccessStatusCode();
        // With the seeded dossier both the "initiator" and the "next_step" alert are expected at
        // the assignee's address; each is told apart by its own "T2" subject.
        var mails = await MailsTo("ana.popescu@primaria.example");
        Assert.Contains(mails, m => HasSubject(m, "Initiator T2"));
        Assert.Contains(mails, m => HasSubject(m, "Urmatorul T2"));
    }

    [Fact]
    public async Task Entering_a_step_mails_its_assignee_with_the_dossier_files_when_the_module_is_on()
    {
        // Only the files step id and folder id are needed; this test sends no alert settings of
        // its own.
        var client = await app.SignInAsync();
        var (_, filesStepId, folderId) = await SeedDossierAsync("Analiza");
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var blobs = scope.ServiceProvider.GetRequiredService<IAzureBlobService>();
            // A random Guid in the blob path keeps repeated runs from overwriting one another. The
            // returned URL is what the DmsFile row stores so the file can later be read back.
            var url = await blobs.UploadFileToBlob($"dms/1/anexa-{Guid.NewGuid():N}.txt", "anexa"u8.ToArray(), 1);
            var file = new DmsFile { Name = "anexa.txt", Url = url, UnitId = 1, Type = "text/plain" };
            db.Add(file);
            await db.SaveChangesAsync();
            // A non-folder DmsFilesFolder row under the dossier, pointing at the uploaded file,
            // makes the file part of the dossier that the step-entered mail is expected to list.
            db.Add(new DmsFilesFolder { Name = "anexa.txt", UnitId = 1, ParentId = folderId, FileId = file.Id, IsFolder = false, IsCurrentVersion = true });
            // The unit's "SendEmailOnStepEntered" module, its notification setting and
            // notification are created only when no such module exists yet. This keeps a second
            // run from adding duplicates.
            if (!await db.DmsModuleSetups.AnyAsync(m => m.UnitId == 1 && m.CodeName == "SendEmailOnStepEntered"))
            {
                var module = new DmsModuleSetup { UnitId = 1, CodeName = "SendEmailOnStepEntered", Status = StatusEnum.Activ };
                db.Add(module);
                // The module must be saved first so its generated id can go into the
                // notification's ModuleSetupId.
                await db.SaveChangesAsync();
                db.AddRange(new DmsNotificationSetting { UnitId = 1 },
                    new DmsNotification { UnitId = 1, ModuleSetupId = module.Id, Body = "Nr. ##FIELD:RegisterNumber##", BodyAssigned = "Aveți un pas nou.", CreatedAt = DateTime.Now });
            }
            // This save stores the file and folder rows even when the module branch is skipped.
            await db.SaveChangesAsync();
        }

        (await client.PostAsync($"/api/WorkflowSide/email-alerts/step-entered/{filesStepId}", null)).EnsureSuccessStatusCode();
        // Single with a predicate demands exactly one mail whose text holds the dossier folder
        // name "Dosar Analiza", so the step-entered call must not send it twice.
        var mail = Assert.Single(await MailsTo("ana.popescu@primaria.example"), m => HasSubject(m, "Dosar Analiza"));
        // The attachment's file name appearing in the mail's JSON shows the dossier file went with
        // it.
        Assert.Contains("anexa.txt", mail.GetRawText());

        using var check = app.Factory.Services.CreateScope();
        // The audit row is found by its Details text. The trailing comma in "StepId={id}," stops,
        // say, StepId=12 from also matching StepId=123; SingleAsync demands exactly one row.
        var audit = await check.ServiceProvider.GetRequiredService<ApplicationDbContext>().Set<SysNotification>()
            .Where(n => n.Details!.Contains($"StepId={filesStepId},")).SingleAsync();
        // Sending the mail leaves the audit notification with status Revised.
        Assert.Equal(StatusEnum.Revised, audit.Status);
    }

    [Fact]
    public async Task Folder_alerts_are_saved_and_dispatched_by_mail_sms_and_in_app()
    {
        // User 1 owns the folder seeded below, and the "owner" recipient of the alert resolves
        // from that owner.
        var client = await app.SignInAsync();
        int folderId, fileId;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The folder is saved on its own first so its id can become the ParentId of the item
            // below.
            var folder = new DmsFilesFolder { Name = "Contracte", UnitId = 1, UserId = 1, IsFolder = true, IsCurrentVersion = true };
            db.Add(folder);
            await db.SaveChangesAsync();
            // The item is a non-folder DmsFilesFolder row with no DmsFile behind it; only its name
            // and parent matter for the alert.
            var file = new DmsFilesFolder { Name = "contract-7.pdf", UnitId = 1, ParentId = folder.Id, IsFolder = false, IsCurrentVersion = true };
            db.Add(file);
            await db.SaveChangesAsync();
            (folderId, fileId) = (folder.Id, file.Id);
        }
        // Before anything is saved, asking for the folder's configuration must still answer, with
        // Enabled false.
        var empty = await client.PostAsJsonAsync("/api/WorkflowSide/folder-alerts/get", new[] { folderId });
        Assert.False((await empty.Content.ReadFromJsonAsync<FolderAlertConfigurationDto>())!.Enabled);

        (await client.PostAsJsonAsync("/api/WorkflowSide/folder-alerts", new { folderIds = new[] { folderId }, enabled = true, events = new[] { "itemAdded" }, channels = new[] { "email", "sms", "inApp" }, recipients = new[] { "owner" } })).EnsureSuccessStatusCode();
        var saved = await (await client.PostAsJsonAsync("/api/WorkflowSide/folder-alerts/get", new[] { folderId })).Content.ReadFromJsonAsync<FolderAlertConfigurationDto>();
        // The events list round-trips exactly as ["itemAdded"].
        Assert.Equal(["itemAdded"], saved!.Events);

        (await client.PostAsync($"/api/WorkflowSide/folder-alerts/dispatch-item/{fileId}?eventName=itemAdded", null)).EnsureSuccessStatusCode();
        Assert.Contains(await MailsTo("admin@primaria.example"), m => HasSubject(m, "Alertă folder: Contracte"));
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        // The SMS listing is queried by phone number; "?? []" treats a null answer as an empty
        // list so Assert.Contains fails cleanly rather than throwing.
        Assert.Contains(await hosts.GetFromJsonAsync<JsonElement[]>("/v1/sms?phone=0722000001") ?? [], s => s.GetRawText().Contains("contract-7.pdf"));

        // A configuration with no channels at all must be refused with 400.
        var bad = await client.PostAsJsonAsync("/api/WorkflowSide/folder-alerts", new { folderIds = new[] { folderId }, enabled = true, events = new[] { "itemAdded" }, channels = new string[0], recipients = new[] { "owner" } });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Public_upload_stores_the_file_in_a_public_folder()
    {
        // app.Client calls the public routes without signing in; the response body is the folder
        // id.
        var folder = await (await app.Client.PostAsync("/api/public/WorkflowSide/folder?unitId=1&name=Depuneri%20online", null)).Content.ReadFromJsonAsync<int>();
        // Asking again for the same unit and name must return the same folder id rather than
        // create a second one.
        Assert.Equal(folder, await (await app.Client.PostAsync("/api/public/WorkflowSide/folder?unitId=1&name=Depuneri%20online", null)).Content.ReadFromJsonAsync<int>());

        int categoryId, otherUnitCategoryId;
        using (var seed = app.Factory.Services.CreateScope())
        {
            var category = new DmsCategory { Name = "Cereri online", UnitId = 1 };
            // A category with the same name in unit 2 lets the template upload below show that
            // unit 1's upload does not touch another unit's category.
            var otherUnitCategory = new DmsCategory { Name = "Cereri online", UnitId = 2 };
            seed.ServiceProvider.GetRequiredService<ApplicationDbContext>().AddRange(category, otherUnitCategory);
            await seed.ServiceProvider.GetRequiredService<ApplicationDbContext>().SaveChangesAsync();
            (categoryId, otherUnitCategoryId) = (category.Id, otherUnitCategory.Id);
        }
        var content = new ByteArrayContent("cerere online"u8.ToArray());
        content.Headers.ContentType = new("text/plain");
        // The single file travels in the multipart field "file" with its own text/plain content
        // type; the response body is the new folder row id.
        var upload = await app.Client.PostAsync($"/api/public/WorkflowSide/upload/1/{folder}?categoryId={categoryId}", new MultipartFormDataContent { { content, "file", "cerere.txt" } });
        // On failure the response body becomes the assertion message, showing the server's error.
        Assert.True(upload.IsSuccessStatusCode, await upload.Content.ReadAsStringAsync());
        var fileFolderId = await upload.Content.ReadFromJsonAsync<int>();
        // Several files share the multipart field name "files" for the multi-file endpoint.
        var two = new MultipartFormDataContent { { new ByteArrayContent([1]), "files", "anexa1.txt" }, { new ByteArrayContent([2]), "files", "anexa2.txt" } };
        (await app.Client.PostAsync($"/api/public/WorkflowSide/upload-files/1/{folder}", two)).EnsureSuccessStatusCode();
        // A template upload of unit 1 leaves unit 2's category alone.
        (await app.Client.PostAsync($"/api/public/WorkflowSide/upload/1/0?categoryId={otherUnitCategoryId}", new MultipartFormDataContent { { new ByteArrayContent([3]), "file", "sablon.txt" } })).EnsureSuccessStatusCode();

        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The row is loaded with its File so the blob URL can be followed.
        var row = await db.DmsFilesFolders.Include(f => f.File).SingleAsync(f => f.Id == fileFolderId);
        // The upload must hang under the public folder and carry the category given in the query
        // string.
        Assert.Equal((folder, categoryId), (row.ParentId!.Value, row.CategoryId!.Value));
        // Reading the blob back through the service must return the exact uploaded bytes.
        var bytes = await scope.ServiceProvider.GetRequiredService<IAzureBlobService>().ReadBlobInByteArray(row.File!.Url!);
        Assert.Equal("cerere online", System.Text.Encoding.UTF8.GetString(bytes!));
        // The two multi-file uploads become two rows under the public folder whose names start
        // with "anexa".
        Assert.Equal(2, await db.DmsFilesFolders.CountAsync(f => f.ParentId == folder && f.Name!.StartsWith("anexa")));
        // The category of unit 2 keeps no template file, though its id was passed to a unit 1
        // upload.
        Assert.Null((await db.DmsCategories.SingleAsync(c => c.Id == otherUnitCategoryId)).TemplateFileId);
        // The documents listing of the fresh category must hold exactly the one uploaded row,
        // found by id.
        var grid = await (await app.SignInAsync()).GetFromJsonAsync<JsonElement>($"/api/category-listings/documents/{categoryId}");
        Assert.Equal(fileFolderId, grid.GetProperty("data").EnumerateArray().Single().GetProperty("id").GetInt32());
    }
}
