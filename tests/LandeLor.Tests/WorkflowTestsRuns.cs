/*
 * Integration tests that drive the workflow HTTP endpoints with signed-in clients from a shared
 * fixture and check the results through JSON responses and direct reads of ApplicationDbContext.
 * Helpers seed rows in their own DI scopes, build a running two-step flow without the start
 * endpoint, and render step progress as "name:status" strings. Tests in the collection share one
 * fixture and database, so each test seeds its own categories, folders and templates and looks
 * rows up by the new ids. Work that finishes in the background is awaited by polling the database
 * or the fixture's hosts endpoint up to 40 times, 250 ms apart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LandeLor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

// Most flows here are started by rows; the starts through their endpoints register the file (RegistrationService).
[Collection(nameof(AppCollection))]
public class WorkflowTestsRuns(AppFixture app)
{
    /// <summary>
    /// Saves one row in a fresh scope and context and returns the same instance, so callers can
    /// read its Id straight after the save has filled it in. Disposing the scope drops the context,
    /// so no tracked state carries over into later reads.
    /// </summary>
    private async Task<T> AddAsync<T>(T row) where T : class
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        db.Add(row);
        await db.SaveChangesAsync();
        return row;
    }

    /// <summary>
    /// Asserts success before parsing and passes the raw body as the failure message, so a failing
    /// request shows the server's own text in the test output.
    /// </summary>
    private static async Task<JsonNode> JsonAsync(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // JsonNode.Parse gives null for a body of literal null and the ! only silences the
        // warning, which is why the test of a hidden file compares the raw string instead of
        // calling this helper.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    // A one-page PDF entry of unit 1 in the category, its bytes in blob storage; unit 1 has a register.
    private async Task<DmsFilesFolder> FileAsync(int categoryId)
    {
        // The URL is declared outside the block so the two AddAsync calls below run after the
        // seeding scope is disposed, each in a scope of its own.
        string url;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The three register status codes and the unit's DmsConfig are added only when
            // missing, so calling this helper from many tests on one database never duplicates
            // them.
            foreach (var code in new[] { "IN_PROGRESS", "CANCELED", "FINALIZED" })
                if (!db.DmsRegisterStatuses.Any(r => r.Code == code)) db.DmsRegisterStatuses.Add(new DmsRegisterStatus { Code = code, Name = code });
            if (!db.DmsConfigs.Any(c => c.UnitId == 1)) db.DmsConfigs.Add(new DmsConfig { UnitId = 1, RegistryFormat = "{nr}/{tip}/{an}" });
            await db.SaveChangesAsync();
            // A blank one-page PDF is built in memory and uploaded under unit 1; the URL the blob
            // service returns is what the DmsFile row stores.
            using var pdf = new PdfSharpCore.Pdf.PdfDocument();
            pdf.AddPage();
            using var stream = new MemoryStream();
            pdf.Save(stream);
            url = await scope.ServiceProvider.GetRequiredService<IAzureBlobService>().UploadFileToBlob("petitie.pdf", stream.ToArray(), 1);
        }
        // The file row points at the uploaded blob, and the folder entry links to it as the
        // current version owned by user 1 in the given category.
        var file = await AddAsync(new DmsFile { Name = "petitie.pdf", Url = url, UnitId = 1, CategoryId = categoryId });
        return await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "petitie.pdf", FileId = file.Id, CategoryId = categoryId, UserId = 1, IsCurrentVersion = true });
    }

    // A template of two steps routed one after the other, and a folder whose first step is in progress for the admin.
    private async Task<(HttpClient Client, int Folder, int[] Steps)> RunningAsync(string firstStepType = "System")
    {
        // The template POST returns the new template's id as a bare JSON number, which the int
        // cast reads.
        var client = await app.SignInAsync();
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Avize" });
        var template = (int)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Aviz",
            categoryIds = new[] { category.Id },
            steps = new[]
            {
                new { clientKey = "s1", name = "Verificare", stepType = firstStepType, orderIndex = 1, isMainPath = true, personId = 1 },
                new { clientKey = "s2", name = "Aprobare", stepType = "System", orderIndex = 2, isMainPath = true, personId = 2 },
            }
        }));
        // Reads the template back for the step ids; index 0 and index 1 are taken to be s1 and s2,
        // the order the steps were posted in.
        var steps = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/{template}")))["steps"]!.AsArray().Select(s => (int)s!["id"]!).ToArray();
        // The template payload carries no routes, so the route from the first step to the second
        // is written as a row here.
        await AddAsync(new DmsFlowStepRoute { FromStepId = steps[0], FlowTemplateStepId = steps[1] });
        // The folder is bound to the template directly, and the next row opens the first step for
        // user 1; together they stand for a flow that is already running.
        var folder = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Cerere", FlowTemplateId = template, CategoryId = category.Id, UserId = 1, IsCurrentVersion = true });
        await AddAsync(new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateId = template, FlowTamplateStepId = steps[0], UserId = 1, Status = "In Progress", EntryDate = DateTime.Now });
        return (client, folder.Id, steps);
    }

    /// <summary>
    /// The first step is completed by its holder, the progress shows it Completed with the second
    /// step In Progress, and a second completion by the same user is refused.
    /// </summary>
    [Fact]
    public async Task Completing_the_current_step_enters_the_next_one()
    {
        var (client, folder, _) = await RunningAsync();
        Assert.True((bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/active")));
        // The same folder is passed as both the new and the previous file folder, because the flow
        // stays on one folder here.
        var result = await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = folder, previousFileFolderId = folder, comments = "ok" }));
        // On failure the whole response JSON becomes the assertion message.
        Assert.True((bool)result["success"]!, result.ToJsonString());
        var progress = (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/progress"))).AsArray();
        // Progress lists steps in the order they were entered, so the completed step comes before
        // the one just opened.
        Assert.Equal(new[] { "Verificare:Completed", "Aprobare:In Progress" }, progress.Select(p => $"{p!["stepName"]}:{p["status"]}"));
        // The next step belongs to ana.popescu (person 2): the admin has nothing left to complete.
        Assert.False((bool)(await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = folder, previousFileFolderId = folder })))["success"]!);
    }

    /// <summary>
    /// History, preview, plain-text status and the assigned work lists are read for a flow whose
    /// only open step belongs to the admin.
    /// </summary>
    [Fact]
    public async Task A_running_flow_shows_its_history_status_and_work_list()
    {
        var (client, folder, steps) = await RunningAsync();
        using (var scope = app.Factory.Services.CreateScope())
        {
            // The step names the next step chosen for it.
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Chosen next steps are stored as ids wrapped in pipes; with a second step id of 42
            // the value is "|42|", and history is expected to resolve it to that step's name.
            db.DmsFilesSteps.Single(s => s.FileFolderId == folder).NextStepTemplateIds = $"|{steps[1]}|";
            await db.SaveChangesAsync();
        }
        // Only one step has been entered, so history holds exactly one entry.
        var history = Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/history"))).AsArray())!;
        Assert.Equal(("Verificare", "In Progress", "admin", "Aprobare"), ((string)history["stepName"]!, (string)history["status"]!, (string)history["userFullName"]!, (string)history["chosenNextStepTemplateName"]!));
        Assert.Equal("Verificare", (string)Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/preview"))).AsArray())!["stepName"]!);
        // The status endpoint answers with plain text rather than JSON, so the body is read raw
        // and compared to the status string.
        Assert.Equal("In Progress", await (await client.GetAsync($"/api/workflow/flows/{folder}/status")).Content.ReadAsStringAsync());
        // The admin holds the open step and sees the folder among assigned files; the second user,
        // who holds no step of it yet, must not.
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/workflow/files?scope=assigned"))).AsArray(), f => (int)f!["fileFolderId"]! == folder);
        Assert.DoesNotContain((await JsonAsync(await (await app.SignInAsync("ana.popescu", "parola123")).GetAsync("/api/workflow/files?scope=assigned"))).AsArray(), f => (int)f!["fileFolderId"]! == folder);
    }

    /// <summary>
    /// The second step's holder returns it; the step is expected to be Canceled and the first step
    /// reopened In Progress.
    /// </summary>
    [Fact]
    public async Task A_step_is_returned_to_the_previous_one()
    {
        var (client, folder, _) = await RunningAsync();
        // The admin completes the first step so the second user holds an open step they are
        // allowed to return.
        await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = folder, previousFileFolderId = folder, comments = "ok" }));
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        // The return body carries only a reason, so the server picks the target itself; the
        // response is a bare boolean.
        Assert.True((bool)await JsonAsync(await ana.PostAsJsonAsync($"/api/workflow/flows/{folder}/return", new { reason = "incomplet" })));
        var progress = (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/progress"))).AsArray().Select(p => $"{p!["stepName"]}:{p["status"]}").ToList();
        Assert.Contains("Aprobare:Canceled", progress);
        Assert.Contains("Verificare:In Progress", progress);

        // An external signing step is returned to as well, though it has no signer record of the file's version to refresh.
        (client, folder, _) = await RunningAsync("Semnare externă");
        // The same complete-then-return sequence is repeated on a flow whose first step is an
        // external signing step, reusing the second user's client.
        await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = folder, previousFileFolderId = folder, comments = "ok" }));
        Assert.True((bool)await JsonAsync(await ana.PostAsJsonAsync($"/api/workflow/flows/{folder}/return", new { reason = "incomplet" })));
        Assert.Contains("Verificare:In Progress", (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/progress"))).AsArray().Select(p => $"{p!["stepName"]}:{p["status"]}"));
    }

    /// <summary>
    /// One individual step and one notification are expected per assignee, with tags normalized and
    /// a separate manual key for each step.
    /// </summary>
    [Fact]
    public async Task An_individual_step_is_added_for_each_assignee_and_notified()
    {
        var client = await app.SignInAsync();
        var folder = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Memoriu", UserId = 1 });
        // The tag text mixes ";" and "," and repeats "urgent"; the stored tags are expected as
        // "urgent, intern", split on both separators, trimmed, with the duplicate dropped and the
        // first order kept.
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/individual/steps", new
        {
            fileFolderId = folder.Id, tags = "urgent; intern, urgent", comments = "de analizat",
            assignees = new[] { new { userId = 2, requireComment = true }, new { userId = 3, requireComment = false } }
        })));
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Ordering by user id makes the later comparisons independent of insertion order.
        var steps = db.DmsFilesSteps.Where(s => s.FileFolderId == folder.Id).OrderBy(s => s.UserId).ToList();
        Assert.Equal(new int?[] { 2, 3 }, steps.Select(s => s.UserId));
        Assert.All(steps, s => Assert.Equal(("In Progress", "urgent, intern", "de analizat"), (s.Status, s.Tags, s.Comments)));
        Assert.Equal(new[] { true, false }, steps.Select(s => s.RequireComment));
        // Two distinct keys show that each assignee's step is keyed on its own rather than sharing
        // one.
        Assert.Equal(2, steps.Select(s => s.ManualStepKey).Distinct().Count());
        // Notifications are matched by folder, so exactly users 2 and 3 must be notified, once
        // each.
        Assert.Equal(new int?[] { 2, 3 }, db.DmsNotifications.Where(n => n.FileFolderId == folder.Id).Select(n => n.UserId).OrderBy(u => u));
        // An individual step has no template step; it is still on the assignee's work list.
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        Assert.Contains((await JsonAsync(await ana.GetAsync("/api/workflow/files?scope=assigned"))).AsArray(), f => (int)f!["fileFolderId"]! == folder.Id);
    }

    /// <summary>
    /// An assignee given a distributed group id is expected to get a step placed in that group.
    /// </summary>
    [Fact]
    public async Task A_required_assignee_of_a_distributed_group_gets_a_step_in_that_group()
    {
        var client = await app.SignInAsync();
        var folder = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Referat", UserId = 1 });
        var group = await AddAsync(new DmsStepGroup { FileFolderId = folder.Id, Name = "Avizare", Status = "In Progress" });
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/individual/steps", new
        {
            fileFolderId = folder.Id, comments = "de avizat",
            assignees = new[] { new { userId = 2, distributedStepGroupId = group.Id, required = true } }
        })));
        using var scope = app.Factory.Services.CreateScope();
        var step = Assert.Single(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsFilesSteps.Where(s => s.FileFolderId == folder.Id).ToList());
        // Single above also proves that no step outside the group was added for the same folder.
        Assert.Equal((2, group.Id), (step.UserId!.Value, step.StepGroupId!.Value));
    }

    /// <summary>
    /// Adding observers to a group while an earlier round's step is still open must answer false
    /// and leave the earlier group In Progress.
    /// </summary>
    [Fact]
    public async Task An_observed_group_without_a_choice_leaves_the_earlier_round_open()
    {
        var client = await app.SignInAsync();
        var folder = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Notă", UserId = 1 });
        var earlier = await AddAsync(new DmsStepGroup { FileFolderId = folder.Id, Name = "Runda 1", Status = "In Progress" });
        var observed = await AddAsync(new DmsStepGroup { FileFolderId = folder.Id, Name = "Observatori", Status = "In Progress" });
        // A lead of department 9301 holds the earlier round's open step.
        await AddAsync(new DmsFilesStep { FileFolderId = folder.Id, UserId = 4, DmsDepartmentId = 9301, StepGroupId = earlier.Id, ManualStepKey = Guid.NewGuid(), Status = "In Progress", EntryDate = DateTime.Now });
        // Both assignees go to the observed group with the permission check bypassed and the
        // department of the open lead step, yet the call is expected to return false.
        Assert.False((bool)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/individual/steps", new
        {
            fileFolderId = folder.Id, departmentId = 9301,
            assignees = new[] { 2, 3 }.Select(userId => new { userId, distributedStepGroupId = observed.Id, bypassPermissionValidation = true, required = true })
        })));
        using var scope = app.Factory.Services.CreateScope();
        // A fresh scope reads the group from the database, so the status reflects what the request
        // stored.
        Assert.Equal("In Progress", scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsStepGroups.Single(g => g.Id == earlier.Id).Status);
    }

    /// <summary>
    /// Starting a new round for a department cancels that department lead's open step on this
    /// folder and must not touch steps of other folders.
    /// </summary>
    [Fact]
    public async Task A_new_round_cancels_the_leads_open_step_of_this_folder_only()
    {
        var client = await app.SignInAsync();
        var folder = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Adresă", UserId = 1 });
        var other = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Alt dosar", UserId = 1 });
        var otherStep = await AddAsync(new DmsFilesStep { FileFolderId = other.Id, UserId = 3, Status = "In Progress", EntryDate = DateTime.Now });
        // The lead's user id happens to equal the other folder's id.
        var lead = await AddAsync(new DmsFilesStep { FileFolderId = folder.Id, UserId = other.Id, DmsDepartmentId = 9302, ManualStepKey = Guid.NewGuid(), Status = "In Progress", EntryDate = DateTime.Now });
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/individual/steps", new
        {
            fileFolderId = folder.Id, departmentId = 9302, assignees = new[] { new { userId = 2 } }
        })));
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Both statuses are read in one tuple so a single assertion shows the cancelled lead and
        // the untouched step together.
        Assert.Equal(("Canceled", "In Progress"), (db.DmsFilesSteps.Single(s => s.Id == lead.Id).Status, db.DmsFilesSteps.Single(s => s.Id == otherStep.Id).Status));
    }

    /// <summary>
    /// The directory lookups filter the caller's unit by partial text; each search is expected to
    /// match exactly one seeded entry, or none.
    /// </summary>
    [Fact]
    public async Task Directory_lookups_for_flows_list_the_callers_unit_and_match_the_search()
    {
        var client = await app.SignInAsync();
        // The directory's seed: department 1 (Registratură) and group 1 (Secretariat) of unit 1, ana.popescu in both.
        var departments = (await JsonAsync(await client.GetAsync("/api/workflow/directory/departments?search=Registr"))).AsArray();
        // Assert.Single also fails if the search matched more than the one seeded department.
        Assert.Equal(1, (int)Assert.Single(departments)!["id"]!);
        Assert.Equal(1, (int)Assert.Single((await JsonAsync(await client.GetAsync("/api/workflow/directory/groups?search=Secret"))).AsArray())!["id"]!);
        var persons = (await JsonAsync(await client.GetAsync("/api/workflow/directory/persons?search=popescu"))).AsArray();
        Assert.Equal("ana.popescu", (string)Assert.Single(persons)!["userName"]!);
        Assert.Equal("ana.popescu", (string)Assert.Single((await JsonAsync(await client.GetAsync("/api/workflow/directory/departments/1/persons"))).AsArray())!["userName"]!);
        // A search for a user name with no matching person returns an empty array rather than an
        // error.
        Assert.Empty((await JsonAsync(await client.GetAsync("/api/workflow/directory/persons?search=ion.ionescu"))).AsArray());
    }

    /// <summary>
    /// The tree lists only subfolders, and the files list keeps file entries whose DeletedDate is
    /// unset.
    /// </summary>
    [Fact]
    public async Task The_files_and_subfolders_of_a_flow_folder_are_listed()
    {
        var client = await app.SignInAsync();
        var root = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Dosar", IsFolder = true, IsCurrentVersion = true });
        await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Anexe", IsFolder = true, IsCurrentVersion = true, ParentId = root.Id });
        var file = await AddAsync(new DmsFile { Name = "cerere.pdf", UnitId = 1 });
        var entry = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "cerere.pdf", FileId = file.Id, IsFolder = false, IsCurrentVersion = true, ParentId = root.Id });
        // A second entry pointing at the same file but marked deleted must be left out of the
        // files list.
        await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "veche.pdf", FileId = file.Id, IsCurrentVersion = true, ParentId = root.Id, DeletedDate = DateTime.Now });

        var tree = await JsonAsync(await client.GetAsync($"/api/workflow/folders/{root.Id}/tree"));
        // Only the "Anexe" folder is a child in the tree; the file entries under the root are not.
        Assert.Equal("Anexe", (string)Assert.Single(tree["children"]!.AsArray())!["name"]!);
        var files = (await JsonAsync(await client.GetAsync($"/api/workflow/folders/{root.Id}/files"))).AsArray();
        // The subfolder and the deleted entry are both excluded, leaving only the live file entry.
        Assert.Equal(entry.Id, (int)Assert.Single(files)!["fileFolderId"]!);
        Assert.Equal("cerere.pdf", (string)(await JsonAsync(await client.GetAsync($"/api/workflow/filefolders/{entry.Id}")))["fileName"]!);
    }

    /// <summary>
    /// A restart needs a non-blank reason and the id of the step currently open; afterwards the
    /// restart is no longer offered.
    /// </summary>
    [Fact]
    public async Task A_flow_is_restarted_from_its_current_step_with_a_reason()
    {
        var (client, folder, _) = await RunningAsync();
        var state = await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/restart"));
        Assert.True((bool)state["canRestart"]!, state.ToJsonString());
        var current = (int)state["currentStepId"]!;
        // A whitespace-only reason is rejected with 400 even though the step id is the current
        // one.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/workflow/flows/{folder}/restart", new { expectedStepId = current, reason = " " })).StatusCode);
        // A step id other than the current one is rejected the same way, so a restart based on a
        // stale view of the flow fails.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/workflow/flows/{folder}/restart", new { expectedStepId = current + 1000, reason = "greșit" })).StatusCode);
        Assert.True((await client.PostAsJsonAsync($"/api/workflow/flows/{folder}/restart", new { expectedStepId = current, reason = "date greșite" })).IsSuccessStatusCode);
        var progress = (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/progress"))).AsArray();
        // The first progress entry is marked Restarted and the last one is the step reopened In
        // Progress.
        Assert.Equal("Restarted", (string)progress[0]!["status"]!);
        Assert.Equal("In Progress", (string)progress[^1]!["status"]!);
        Assert.False((bool)(await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/restart")))["canRestart"]!);
    }

    /// <summary>
    /// A file entry under a flow folder is returned to a user who holds a step of the flow, while
    /// another user gets a literal null body.
    /// </summary>
    [Fact]
    public async Task A_file_of_a_flow_is_shown_to_the_flows_users_only()
    {
        var (client, folder, _) = await RunningAsync();
        var file = await AddAsync(new DmsFile { Name = "anexa.pdf", UnitId = 1 });
        // ParentId ties the file entry to the flow folder, and that link is what decides who may
        // see it.
        var entry = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "anexa.pdf", FileId = file.Id, ParentId = folder, IsCurrentVersion = true });
        Assert.Equal(entry.Id, (int)(await JsonAsync(await client.GetAsync($"/api/workflow/files/{entry.Id}")))["filesFolderId"]!);
        var other = await (await app.SignInAsync("ana.popescu", "parola123")).GetAsync($"/api/workflow/files/{entry.Id}");
        // The request still succeeds for the other user; only the body is the JSON literal null.
        Assert.Equal("null", await other.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Starting a template flow on a registered file creates a flow root whose files include the
    /// original file, and a template not offered for the category is refused.
    /// </summary>
    [Fact]
    public async Task A_file_is_registered_and_its_template_flow_started_in_a_copy_of_it()
    {
        var client = await app.SignInAsync();
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Petiții", Abbreviation = "PET" });
        var template = (int)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Petiție", categoryIds = new[] { category.Id },
            steps = new[] { new { clientKey = "s1", name = "Analiză", stepType = "System", orderIndex = 1, isMainPath = true, personId = 2 } }
        }));
        // The entry gets the blob-backed PDF and the seeded register setup that registration
        // needs.
        var entry = await FileAsync(category.Id);

        var started = await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/start", new { fileFolderId = entry.Id, flowTemplateId = template }));
        Assert.True((bool)started["success"]!);
        // The flow runs on the root folder the start returns, not on the entry that was passed in.
        var root = (int)started["flowRootFileFolderId"]!;
        Assert.Contains("Analiză:In Progress", (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{root}/progress"))).AsArray().Select(p => $"{p!["stepName"]}:{p["status"]}"));
        // The root holds exactly one file, carrying the uploaded file's name.
        Assert.Equal("petitie.pdf", (string)Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/folders/{root}/files"))).AsArray())!["fileName"]!);
        // A template not offered for the file's category is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/workflow/flows/start", new { fileFolderId = entry.Id, flowTemplateId = template + 1000 })).StatusCode);
    }

    /// <summary>
    /// A three-step template with an assignee list on its middle step, step tasks, API triggers and
    /// email alerts, with mails, tasks and hook calls read back from the fixture's hosts service.
    /// </summary>
    [Fact]
    public async Task A_flow_started_from_a_saved_template_enters_its_assignee_list_step_with_the_follow_ups_and_returns()
    {
        var client = await app.SignInAsync();
        // A second client points at the hosts service with the admin's authorization header; it
        // reads the mails, tasks and hook calls recorded there.
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress), DefaultRequestHeaders = { Authorization = client.DefaultRequestHeaders.Authorization } };
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Sesizări" });
        var template = (int)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Sesizare", categoryIds = new[] { category.Id },
            steps = new object[]
            {
                new { clientKey = "s1", name = "Înregistrare", stepType = "System", orderIndex = 1, isMainPath = true, personId = 1 },
                new { clientKey = "s2", name = "Soluționare", stepType = "System", orderIndex = 2, isMainPath = true, sendEmailOnEnter = true, assignees = new[] { new { approvalType = "person", personId = 2 } } },
                new { clientKey = "s3", name = "Arhivare", stepType = "System", orderIndex = 3, isMainPath = true, personId = 1 },
            }
        }));
        // The steps endpoint returns the steps with their type in posted order, so indexes 0 and 1
        // are the first two steps.
        var steps = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/{template}/steps")))["steps"]!.AsArray();
        Assert.Equal(new[] { "Înregistrare:System", "Soluționare:System", "Arhivare:System" }, steps.Select(s => $"{s!["name"]}:{s["stepType"]}"));
        var (s1, s2) = ((int)steps[0]!["id"]!, (int)steps[1]!["id"]!);
        // A task is added on entering the second step and one on completing the first, both for
        // user 2; the name's fixed prefix is what the later assertions match.
        foreach (var (step, trigger, name) in new[] { (s2, "on_enter", "Soluționează"), (s1, "on_complete", "Înregistrată") })
            await JsonAsync(await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = step, trigger, nameTemplate = name + " {{FileName}}", assigneeIds = new[] { 2 } }));
        // Each trigger calls a hooks path ending in the flow folder id; for a root id of 120 the
        // expected path is "/sesizare-on_enter/120".
        foreach (var (step, trigger) in new[] { (s2, "on_enter"), (s1, "on_complete") })
            await JsonAsync(await client.PostAsJsonAsync("/api/WorkflowSide/api-triggers", new { flowTemplateStepId = step, trigger, isApiDriven = true, apiMethod = "POST", apiUrl = $"{app.HostsAddress}/hooks/sesizare-{trigger}/" + "{{FileFolderId}}", apiBodyTemplate = "{}" }));
        // Both alerts hang on the first step and differ only in recipient type; their subject's
        // step name placeholder is expected to resolve to "Înregistrare".
        foreach (var type in new[] { "next_step", "registratura_petent" })
            await JsonAsync(await client.PostAsJsonAsync("/api/WorkflowSide/email-alerts", new { flowTemplateStepId = s1, recipientType = type, subjectTemplate = "Sesizare după {{StepName}}", bodyTemplate = "b" }));
        using (var scope = app.Factory.Services.CreateScope())
        {
            // The unit mails the people of an entered step.
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The module and its notification texts are seeded only once per database, because
            // other tests may already have added them.
            if (!db.DmsModuleSetups.Any(m => m.UnitId == 1 && m.CodeName == "SendEmailOnStepEntered"))
            {
                var module = new DmsModuleSetup { UnitId = 1, CodeName = "SendEmailOnStepEntered", Status = StatusEnum.Activ };
                db.Add(module);
                // The module is saved first so its generated Id exists before the notification row
                // refers to it.
                await db.SaveChangesAsync();
                db.AddRange(new DmsNotificationSetting { UnitId = 1 }, new DmsNotification { UnitId = 1, ModuleSetupId = module.Id, Body = "b", BodyAssigned = "Aveți un pas nou.", CreatedAt = DateTime.Now });
                await db.SaveChangesAsync();
            }
        }
        var entry = await FileAsync(category.Id);
        var petentData = new { petentType = "person", petentId = 1 };
        // The petitioner data names person 1, which later makes the admin the recipient of the
        // petitioner alert.
        var root = (int)(await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/start", new { fileFolderId = entry.Id, flowTemplateId = template, petentData })))["flowRootFileFolderId"]!;
        // The admin completes the first step, which fires its on_complete task, trigger and alerts
        // and enters the second step.
        Assert.True((bool)(await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = root, previousFileFolderId = root, comments = "ok" })))["success"]!);
        Assert.Contains("Soluționare:In Progress", await ProgressAsync(client, root));

        // ana.popescu, from the assignee list, gets the step mail (the dossier's file only), the next_step alert, one notice and her
        // tasks; the admin gets the first step's mail and, as the register's petitioner, the registratura_petent alert.
        var mails = (await hosts.GetFromJsonAsync<JsonArray>("/v3/mail/send?to=ana.popescu@primaria.example"))!;
        Assert.Contains("Sesizare după Înregistrare", mails.Select(m => (string)m!["subject"]!));
        // The step mail is matched by the quoted step name in its subject, and its attachments
        // must be the dossier's single file.
        Assert.Equal("[\"petitie.pdf\"]", Assert.Single(mails, m => ((string)m!["subject"]!).Contains("\"Soluționare\""))!["attachments"]!.ToJsonString());
        List<string> adminMails = [];
        // The admin's mail arrives after the request returns, so the list is fetched up to 40
        // times; the delay runs only after a check fails, so the first fetch is immediate.
        for (var i = 0; i < 40 && !adminMails.Any(m => m.Contains("pas \"Înregistrare\"")); i++, await Task.Delay(250))
            adminMails = (await hosts.GetFromJsonAsync<JsonArray>("/v3/mail/send?to=admin@primaria.example"))!.Select(m => (string)m!["subject"]!).ToList();
        Assert.Contains(adminMails, m => m.Contains("pas \"Înregistrare\""));
        Assert.Contains("Sesizare după Înregistrare", adminMails);
        // Exactly one notification with this title must exist for user 2 on the root folder.
        using (var scope = app.Factory.Services.CreateScope())
            Assert.Single(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsNotifications, n => n.FileFolderId == root && n.UserId == 2 && n.Title == "Ai primit un pas de flux");
        var tasks = (await hosts.GetFromJsonAsync<JsonArray>("/tasks_api/api/Tasks"))!;
        var task = Assert.Single(tasks, t => ((string)t!["subject"]!).StartsWith("Soluționează"))!;
        // The task created on entering the step must be assigned to user 2, as configured.
        Assert.Equal(2, (int)task["assignees"]![0]!["id"]!);
        Assert.Single(tasks, t => ((string)t!["subject"]!).StartsWith("Înregistrată"));
        var hooks = (await hosts.GetFromJsonAsync<JsonArray>("/hooks"))!.Select(h => (string)h!["path"]!).ToList();
        // Both hook calls must have reached the hosts service with the placeholder replaced by the
        // root id.
        Assert.Contains($"/sesizare-on_enter/{root}", hooks);
        Assert.Contains($"/sesizare-on_complete/{root}", hooks);

        // ana returns the file: the earlier step is offered and reopened once.
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        // The check for a return to the first step must offer exactly that step as executed.
        var offered = await JsonAsync(await ana.GetAsync($"/api/workflow/flows/{root}/return?targetFlowTemplateStepId={s1}"));
        Assert.Equal(s1, (int)Assert.Single(offered["executedSteps"]!.AsArray())!["templateStepId"]!);
        Assert.True((bool)await JsonAsync(await ana.PostAsJsonAsync($"/api/workflow/flows/{root}/return", new { reason = "incomplet" })));
        var progress = await ProgressAsync(client, root);
        // Filtering to open and cancelled entries leaves the cancelled second step followed by the
        // reopened first step.
        Assert.Equal(new[] { "Soluționare:Canceled", "Înregistrare:In Progress" }, progress.Where(p => p.EndsWith("Progress") || p.EndsWith("Canceled")));
        // The first step has nothing before it: the return is refused and the step stays open.
        Assert.False((bool)await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{root}/return", new { reason = "inapoi" })));
        // The progress must be unchanged, showing the refused return altered nothing.
        Assert.Equal(progress, await ProgressAsync(client, root));
    }

    /// <summary>
    /// A return to a chosen earlier step is accepted only from the holder of the open step and
    /// marks the left step Returned.
    /// </summary>
    [Fact]
    public async Task A_step_is_returned_to_the_earlier_step_its_holder_chose()
    {
        var client = await app.SignInAsync();
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Autorizații" });
        var template = (int)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Autorizare", categoryIds = new[] { category.Id },
            steps = new[]
            {
                new { clientKey = "s1", name = "Verificare", stepType = "System", orderIndex = 1, isMainPath = true, personId = 1 },
                new { clientKey = "s2", name = "Aviz arhitect", stepType = "System", orderIndex = 2, isMainPath = true, personId = 2 },
                new { clientKey = "s3", name = "Aprobare", stepType = "System", orderIndex = 3, isMainPath = true, personId = 1 },
            }
        }));
        // Only the first step's id is needed, as the return target.
        var s1 = (int)(await JsonAsync(await client.GetAsync($"/api/workflow/templates/{template}/steps")))["steps"]![0]!["id"]!;
        var root = (int)(await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/start", new { fileFolderId = (await FileAsync(category.Id)).Id, flowTemplateId = template })))["flowRootFileFolderId"]!;
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        // The order matters: the admin holds the first step and the second user the second, so
        // each completes the step they hold and the third step opens for the admin.
        foreach (var user in new[] { client, ana })
            await JsonAsync(await user.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = root, previousFileFolderId = root, comments = "ok" }));

        // From "Aprobare" the check offers "Verificare"; ana does not hold the step and is refused, the admin returns it there.
        Assert.True((bool)(await JsonAsync(await client.GetAsync($"/api/workflow/flows/{root}/return?targetFlowTemplateStepId={s1}")))["success"]!);
        var back = new { reason = "de reverificat", targetFlowTemplateStepId = s1 };
        // The second user no longer holds an open step after completing theirs, so the return is
        // refused.
        Assert.False((bool)await JsonAsync(await ana.PostAsJsonAsync($"/api/workflow/flows/{root}/return", back)));
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{root}/return", back)));
        // Unlike the default return, which leaves the step Canceled, a return to a chosen step
        // leaves it Returned.
        Assert.Equal(new[] { "Aprobare:Returned", "Verificare:In Progress" }, (await ProgressAsync(client, root)).TakeLast(2));
    }

    /// <summary>
    /// Renders progress as "name:status" strings, such as "Verificare:In Progress", in the order
    /// the endpoint returns them.
    /// </summary>
    private async Task<List<string>> ProgressAsync(HttpClient client, int folder) =>
        (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/progress"))).AsArray().Select(p => $"{p!["stepName"]}:{p["status"]}").ToList();

    /// <summary>
    /// Cancelling a registered flow cancels its open step with the comment and ends the flow; a
    /// flow with no register row can be cancelled too.
    /// </summary>
    [Fact]
    public async Task A_registered_flow_is_cancelled_with_its_open_steps()
    {
        var (client, folder, _) = await RunningAsync();
        // The entry is not used; the call is made to seed the register statuses and unit config
        // that the register row below relies on.
        await FileAsync((await AddAsync(new DmsCategory { UnitId = 1, Name = "Anulări" })).Id);
        await AddAsync(new DmsRegister { FileFolderId = folder, UnitId = 1, Number = 1, Year = 2026, Date = DateTime.Now });
        // The cancel body's comment ends up on the cancelled step, as the next assertion checks.
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{folder}/cancel", new { comment = "retras" })));
        // Only the first step was ever entered, so progress holds exactly one entry.
        var step = Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/progress"))).AsArray())!;
        Assert.Equal(("Canceled", "retras"), ((string)step["status"]!, (string)step["comments"]!));
        Assert.False((bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/active")));
        // A flow with no registered folder is cancelled as well; it has no register status to set.
        var (_, unregistered, _) = await RunningAsync();
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{unregistered}/cancel", new { comment = "retras" })));
    }

    /// <summary>
    /// An individual flow opens a "Flux individual" step, and an official registration either ends
    /// at once or stays open.
    /// </summary>
    [Fact]
    public async Task An_individual_flow_and_an_official_registration_start_from_a_file()
    {
        var client = await app.SignInAsync();
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Adrese", Abbreviation = "ADR" });
        // The assignee is named by person id, and the advance policy is "all" here, while a later
        // test uses "any".
        var individual = await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/individual", new
        {
            fileFolderId = (await FileAsync(category.Id)).Id, comments = "vă rog", advancePolicy = "all", categoryId = category.Id,
            assignees = new[] { new { personId = 2 } }
        }));
        Assert.Contains("Flux individual:In Progress", (await JsonAsync(await client.GetAsync($"/api/workflow/flows/{(int)individual["flowRootFileFolderId"]!}/progress"))).AsArray().Select(p => $"{p!["stepName"]}:{p["status"]}"));

        // An official registration is finalized at once, or kept in progress.
        var finalized = (int)(await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{(await FileAsync(category.Id)).Id}/finalize", new { })))["flowRootFileFolderId"]!;
        var kept = (int)(await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{(await FileAsync(category.Id)).Id}/official", new { })))["flowRootFileFolderId"]!;
        // Finalize leaves no active flow, while the official start keeps one open.
        Assert.Equal((false, true), ((bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{finalized}/active")), (bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{kept}/active"))));
    }

    /// <summary>
    /// Completing the only step of an official registration left in progress is its final step and
    /// marks the register FINALIZED.
    /// </summary>
    [Fact]
    public async Task An_official_registration_kept_in_progress_is_finalized_by_its_check_out()
    {
        var client = await app.SignInAsync();
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Oficiale", Abbreviation = "OFI" });
        var kept = (int)(await JsonAsync(await client.PostAsJsonAsync($"/api/workflow/flows/{(await FileAsync(category.Id)).Id}/official", new { })))["flowRootFileFolderId"]!;
        var done = await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/complete", new { newFileFolderId = kept, previousFileFolderId = kept, comments = "gata" }));
        // The full response is the failure message, so a missing isFinalStep flag shows what the
        // server did return.
        Assert.True((bool)done["isFinalStep"]!, done.ToJsonString());
        Assert.False((bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{kept}/active")));
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Single requires exactly one register row for the flow root.
        var status = db.DmsRegisters.Where(r => r.FileFolderId == kept).Select(r => r.StatusId).Single();
        Assert.Equal("FINALIZED", db.DmsRegisterStatuses.Single(s => s.Id == status).Code);
    }

    /// <summary>
    /// Participants are notified by background work after the individual flow starts, so the test
    /// polls for the notification.
    /// </summary>
    [Fact]
    public async Task After_an_individual_flow_starts_the_background_work_notifies_its_participants()
    {
        var client = await app.SignInAsync();
        var category = await AddAsync(new DmsCategory { UnitId = 1, Name = "Note", Abbreviation = "NOT" });
        var root = (int)(await JsonAsync(await client.PostAsJsonAsync("/api/workflow/flows/individual", new
        {
            fileFolderId = (await FileAsync(category.Id)).Id, comments = "spre știință", advancePolicy = "any", categoryId = category.Id,
            assignees = new[] { new { personId = 2 } }
        })))["flowRootFileFolderId"]!;
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        List<int?> notified = [];
        // Up to 40 tries 250 ms apart; each pass runs a fresh query on the same context and stops
        // once any notification shows up.
        for (var i = 0; i < 40 && notified.Count == 0; i++, await Task.Delay(250))
            notified = db.DmsNotifications.Where(n => n.FileFolderId == root && n.Title == "Pas nou în flux").Select(n => n.UserId).ToList();
        // Exactly user 2, the only assignee, must be notified.
        Assert.Equal(new int?[] { 2 }, notified);
    }

    /// <summary>
    /// Moving the current step to another folder succeeds once, moves the active flow with it, and
    /// a second move answers false.
    /// </summary>
    [Fact]
    public async Task The_current_step_moves_to_another_folder_once()
    {
        var (client, folder, _) = await RunningAsync();
        var copy = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Cerere v2", IsCurrentVersion = true });
        // Both ids travel in the query string, and the POST is sent with no body.
        var move = $"/api/workflow/steps/filefolder?oldFileFolderId={folder}&newFileFolderId={copy.Id}";
        Assert.True((bool)await JsonAsync(await client.PostAsync(move, null)));
        Assert.Equal((false, true), ((bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{folder}/active")), (bool)await JsonAsync(await client.GetAsync($"/api/workflow/flows/{copy.Id}/active"))));
        // The old folder has no step left after the first move, so repeating it is expected to
        // fail.
        Assert.False((bool)await JsonAsync(await client.PostAsync(move, null)));
    }
}
