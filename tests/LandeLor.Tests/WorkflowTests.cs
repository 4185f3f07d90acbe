/*
 * Integration tests for the /api/workflow template API: creating and reading templates and listing
 * them, grid filtering, version saving and restore, rule snapshots, deletion, cloning and
 * duplication, step permissions and action types. Template builds one request body: two main
 * steps, the first with an assignee and a default transition into a one-step branch. Rows the API
 * does not expose are seeded through AddAsync or changed by NestAsync straight in the database.
 * JsonAsync turns any failed response into an assertion failure carrying the server's text, so
 * each call either yields parsed JSON or stops the test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>
/// Shares the AppFixture of AppCollection; xUnit does not run this class in parallel with the other
/// members.
/// </summary>
[Collection(nameof(AppCollection))]
public class WorkflowTests(AppFixture app)
{
    /// <summary>
    /// Saves one row in its own scope and returns it with its generated Id filled in. Its context
    /// is disposed on return, so later changes to the returned object are not saved.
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
    /// Each call makes a new category, by default named "Cereri" in unit 1, so every test gets an
    /// id of its own.
    /// </summary>
    private Task<DmsCategory> CategoryAsync(int unitId = 1, string name = "Cereri") => AddAsync(new DmsCategory { UnitId = unitId, Name = name });

    // Two main steps: the first assigned to a person, with a default branch of one step that resumes at the second.
    private static object Template(string name, int categoryId, int personId = 7) => new
    {
        name,
        categoryIds = new[] { categoryId },
        steps = new object[]
        {
            new { clientKey = "s1", name = "Verificare", stepType = "System", orderIndex = 1, isMainPath = true,
                  assignees = new[] { new { personId } },
                  transitions = new[] { new { name = "corectare", isDefault = true, isActive = true, priority = 1,
                      branchSteps = new[] { new { clientKey = "b1", name = "Corectare", stepType = "System", orderIndex = 1 } } } } },
            new { clientKey = "s2", name = "Aprobare", stepType = "System", orderIndex = 2, isMainPath = true },
        }
    };

    /// <summary>
    /// Fails with the response body as the message when the status is not a success, then parses
    /// that body; the response can be read twice because its content is buffered.
    /// </summary>
    private static async Task<JsonNode> JsonAsync(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// The create endpoint's body is the bare new template id, which the JsonNode cast turns into
    /// an int.
    /// </summary>
    private static async Task<int> CreateAsync(HttpClient client, object body) =>
        (int)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/templates", body));

    // Nests a version's later steps under its first one; the second step becomes an anchor with the given folder.
    private async Task NestAsync(int templateId, FileFolder? anchorFolder = null)
    {
        // The DbContext comes from a new scope and is disposed on return, so its changes reach the
        // database only through the save below.
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Steps are taken by OrderIndex with Id breaking ties, since the first main step and the
        // branch step both have OrderIndex 1.
        var steps = db.DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == templateId).OrderBy(s => s.OrderIndex).ThenBy(s => s.Id).ToList();
        // The first step gets no parent and every other step gets the first as its parent.
        foreach (var step in steps) step.ParentFlowTamplateStep = step == steps[0] ? null : steps[0];
        // Only the second main step has OrderIndex 2, so Single picks it; the folder is inserted
        // with it and gets an Id that callers can read.
        if (anchorFolder != null) steps.Single(s => s.OrderIndex == 2).FileFolder = anchorFolder;
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task A_created_template_is_read_with_its_steps_and_listed_in_the_unit()
    {
        var client = await app.SignInAsync();
        var category = await CategoryAsync();
        // The created template has person 7 on its first step, the default of Template.
        var id = await CreateAsync(client, Template("Cerere concediu", category.Id));

        var template = await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}"));
        Assert.Equal("Cerere concediu", (string)template["name"]!);
        // The editor reads the main steps in order; a branch step is read through its transition.
        var steps = template["steps"]!.AsArray();
        // Only the two main steps are listed, in order 1, 2; the branch step is absent from this
        // list.
        Assert.Equal(new[] { 1, 2 }, steps.Select(s => (int)s!["orderIndex"]!));
        // The assignee sent at creation comes back on the first step.
        Assert.Equal(7, (int)steps[0]!["assignees"]![0]!["personId"]!);
        // The branch step is reached through the first step's transition, as its target step.
        Assert.Equal("Corectare", (string)steps[0]!["transitions"]![0]!["targetFlowTemplateStep"]!["name"]!);

        // The new template must show in all three listings: by category, in the paged grid and in
        // the unit list, where it appears under "value".
        Assert.Contains((await JsonAsync(await client.GetAsync($"/api/workflow/templates?categoryId={category.Id}"))).AsArray(), t => (int)t!["id"]! == id);
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/workflow/templates/dx?skip=0&take=50")))["data"]!.AsArray(), t => (int)t!["id"]! == id);
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/workflow/templates/byunit"))).AsArray(), t => (int)t!["value"]! == id);
    }

    [Fact]
    public async Task The_template_grid_search_keeps_a_row_matching_either_column()
    {
        var client = await app.SignInAsync();
        // One template matches "zonare" only through its category's name, the other only through
        // its own name.
        var byCategory = await CreateAsync(client, Template("Adeverință", (await CategoryAsync(name: "Zonare")).Id));
        var byName = await CreateAsync(client, Template("Zonare teren", (await CategoryAsync(name: "Urbanism")).Id));
        // The filter is a JSON array of two "contains" conditions joined by "or", escaped for the
        // query string.
        var filter = Uri.EscapeDataString("""[["name","contains","zonare"],"or",["categoryName","contains","zonare"]]""");
        var ids = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/dx?skip=0&take=50&filter={filter}")))["data"]!.AsArray().Select(t => (int)t!["id"]!).ToList();
        // Both rows survive the "or" search despite the lowercase term, and the later-created
        // template comes first in the expected order.
        Assert.Equal(new[] { byName, byCategory }, ids);
    }

    [Fact]
    public async Task A_template_needs_a_category_of_the_callers_unit()
    {
        var client = await app.SignInAsync();
        // A category of unit 2 does not belong to the signed-in caller's unit.
        var other = await CategoryAsync(unitId: 2);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/workflow/templates", Template("Străin", other.Id))).StatusCode);
        // Category id 0 matches no category, so creating is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/workflow/templates", Template("Fără categorie", 0))).StatusCode);
    }

    [Fact]
    public async Task Saving_keeps_the_old_version_which_can_be_restored()
    {
        var client = await app.SignInAsync();
        var category = await CategoryAsync();
        var id = await CreateAsync(client, Template("Contract", category.Id));
        // The steps are nested before the save so the version that gets kept has parent links to
        // copy.
        await NestAsync(id);
        // The PUT answers true and becomes the current version with person 8; the earlier version
        // is kept.
        Assert.True((bool)await JsonAsync(await client.PutAsJsonAsync($"/api/workflow/templates/{id}", Template("Contract v2", category.Id, personId: 8))));

        var versions = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}/versions"))).AsArray();
        Assert.Equal(2, versions.Count);
        var old = versions.Single(v => !(bool)v!["isCurrent"]!);
        // The kept version still reads with person 7, so saving did not change it.
        Assert.Equal(7, (int)(await JsonAsync(await client.GetAsync($"/api/workflow/templates/{(int)old!["id"]!}")))["steps"]![0]!["assignees"]![0]!["personId"]!);
        // The kept version's steps hang under its own first step.
        var oldId = (int)old["id"]!;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var kept = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == oldId).ToList();
            // All but one kept step must have its parent in the same version. With three steps,
            // two must point at a step of that version, so copying remapped the parents rather
            // than leaving them on the current steps.
            Assert.Equal(kept.Count - 1, kept.Count(s => kept.Any(p => p.Id == s.ParentFlowTamplateStepId)));
        }

        // Both versions' second steps are anchors with a folder; the restored one takes over the current one's.
        var anchorFolder = new FileFolder { FlowTamplateId = id, Status = "In Progress" };
        await NestAsync(id, anchorFolder);
        // The kept version gets an anchor folder of its own, which the restore must replace with
        // the current one's.
        await NestAsync(oldId, new FileFolder { FlowTamplateId = oldId, Status = "In Progress" });

        // The restore URL carries the version number the caller expects, and the server checks it
        // before restoring.
        var restore = $"/api/workflow/templates/{id}/versions/{(int)old["id"]!}/restore?expectedVersionNumber=";
        // A version number that does not match, here off by 5, must be refused.
        Assert.False((await client.PostAsync(restore + ((int)old["versionNumber"]! + 5), null)).IsSuccessStatusCode);
        await JsonAsync(await client.PostAsync(restore + (int)old["versionNumber"]!, null));
        var current = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}/versions"))).AsArray().Where(v => (bool)v!["isCurrent"]!).ToList();
        // Exactly one version is current after the restore, with the old version's name
        // "Contract".
        Assert.Equal("Contract", (string)Assert.Single(current)!["name"]!);
        using var check = app.Factory.Services.CreateScope();
        var checkDb = check.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The restored version's second step now points at the folder that anchored the version
        // current before the restore.
        Assert.Equal(anchorFolder.Id, checkDb.DmsFlowTamplateSteps.Single(s => s.FlowTamplateId == oldId && s.OrderIndex == 2).FileFolderId);
        // The folder itself is moved to the restored version.
        Assert.Equal(oldId, checkDb.FileFolders.Single(f => f.Id == anchorFolder.Id).FlowTamplateId);
    }

    [Fact]
    public async Task Restoring_a_frozen_version_copies_its_expression_values()
    {
        var client = await app.SignInAsync();
        var category = await CategoryAsync();
        var id = await CreateAsync(client, Template("Aviz", category.Id));
        Assert.True((bool)await JsonAsync(await client.PutAsJsonAsync($"/api/workflow/templates/{id}", Template("Aviz v2", category.Id))));
        var old = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}/versions"))).AsArray().Single(v => !(bool)v!["isCurrent"]!)!;
        var oldId = (int)old["id"]!;
        // Adds an entity body and a rule value holding an expression to the kept version, so the
        // restore has values to copy.
        await AddAsync(new DmsFlowTemplateEntityBody { FlowTamplateId = oldId, CreatedAt = DateTime.Now });
        await AddAsync(new DmsRuleValue { FlowTamplateId = oldId, RuleValue = "#999999# > 3" });
        await NestAsync(oldId);
        int lastSourceStepId;
        using (var nest = app.Factory.Services.CreateScope())
            lastSourceStepId = nest.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == oldId).Max(s => s.Id);

        await JsonAsync(await client.PostAsync($"/api/workflow/templates/{id}/versions/{oldId}/restore?expectedVersionNumber={(int)old["versionNumber"]!}", null));
        using var scope = app.Factory.Services.CreateScope();
        var values = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsRuleValues.Where(v => v.FlowTamplateId == oldId).ToList();
        // The source rule value and its copy both remain with the same expression, two rows in
        // all.
        Assert.Equal(2, values.Count);
        Assert.All(values, v => Assert.Equal("#999999# > 3", v.RuleValue));
        // The copied steps hang under the copy of their parent, not under the source step.
        var copies = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsFlowTamplateSteps.Where(s => s.FlowTamplateId == oldId && s.Id > lastSourceStepId).ToList();
        // At least one copied step has a parent, so the check below cannot pass on an empty set.
        Assert.NotEmpty(copies.Where(s => s.ParentFlowTamplateStepId != null));
        // Every copied step with a parent points at another copy.
        Assert.All(copies.Where(s => s.ParentFlowTamplateStepId != null), s => Assert.Contains(copies, p => p.Id == s.ParentFlowTamplateStepId));
    }

    [Fact]
    public async Task Saving_keeps_the_old_trigger_expression_for_a_document_still_in_the_flow()
    {
        var client = await app.SignInAsync();
        var category = await CategoryAsync();
        var id = await CreateAsync(client, Template("Autorizație", category.Id));
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Rule field 1 is inserted with an explicit id only when absent, since the row may
            // already exist.
            if (!db.DmsRuleFields.Any(f => f.Id == 1)) db.DmsRuleFields.Add(new DmsRuleField { Id = 1, Name = "Expresie" });
            // The template gets a trigger expression and a snapshot of the same raw fields, so a
            // save has a snapshot to pin documents to.
            db.DmsFlowTamplateRuleValues.Add(new DmsFlowTamplateRuleValue { FlowTemplateId = id, RuleFieldId = 1, RuleValues = "#1#" });
            db.DmsFlowTemplateRuleSnapshots.Add(new DmsFlowTemplateRuleSnapshot { FlowTamplateId = id, FieldsRaw = "#1#", CapturedAt = DateTime.Now });
            await db.SaveChangesAsync();
        }
        var folder = await AddAsync(new DmsFilesFolder { UnitId = 1, Name = "Cerere", FlowTemplateId = id, CategoryId = category.Id, UserId = 1, IsCurrentVersion = true });
        // An open step on the template stands for a document still going through the flow when the
        // first save happens.
        var open = await AddAsync(new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateId = id, UserId = 1, Status = "In Progress", EntryDate = DateTime.Now });
        Assert.True((bool)await JsonAsync(await client.PutAsJsonAsync($"/api/workflow/templates/{id}", Template("Autorizație v2", category.Id))));

        // A document started afterwards is kept as well at the next save.
        var later = await AddAsync(new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateId = id, UserId = 1, Status = "In Progress", EntryDate = DateTime.Now });
        Assert.True((bool)await JsonAsync(await client.PutAsJsonAsync($"/api/workflow/templates/{id}", Template("Autorizație v3", category.Id))));

        using var check = app.Factory.Services.CreateScope();
        // Both open steps must end up pointing at a rule snapshot, keeping the expression that
        // applied to them.
        Assert.NotNull(check.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsFilesSteps.Single(s => s.Id == open.Id).FlowTemplateRuleSnapshotId);
        Assert.NotNull(check.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsFilesSteps.Single(s => s.Id == later.Id).FlowTemplateRuleSnapshotId);
    }

    [Fact]
    public async Task A_template_is_deleted_when_no_flow_uses_it()
    {
        var client = await app.SignInAsync();
        var category = await CategoryAsync();
        var id = await CreateAsync(client, Template("De șters", category.Id));
        // A fresh template with no flows is not in use, so the delete answers true.
        Assert.False((bool)await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}/inuse")));
        Assert.True((bool)await JsonAsync(await client.DeleteAsync($"/api/workflow/templates/{id}")));
        // The deleted template no longer appears in its category's listing.
        Assert.DoesNotContain((await JsonAsync(await client.GetAsync($"/api/workflow/templates?categoryId={category.Id}"))).AsArray(), t => (int)t!["id"]! == id);
    }

    [Fact]
    public async Task A_template_is_cloned_to_another_unit_and_duplicated_as_an_archived_copy()
    {
        var client = await app.SignInAsync();
        var id = await CreateAsync(client, Template("Circulară", (await CategoryAsync(name: "Circulare")).Id));
        // The copy goes into the target unit's category of the same name, which must exist.
        Assert.False((await client.PostAsync($"/api/workflow/templates/{id}/clone?targetUnitId=2", null)).IsSuccessStatusCode);
        await CategoryAsync(unitId: 2, name: "Circulare");

        // Once the category exists the clone succeeds and returns a new template id.
        var clone = (int)await JsonAsync(await client.PostAsync($"/api/workflow/templates/{id}/clone?targetUnitId=2", null));
        Assert.NotEqual(id, clone);
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var copy = db.DmsFlowTamplates.Single(t => t.Id == clone);
            // The copy sits in unit 2's category and keeps the source name.
            Assert.Equal((2, "Circulară"), (db.DmsCategories.Single(c => c.Id == copy.CategoryId).UnitId, copy.Name));
            // Both main steps and the branch step are copied: three in all.
            Assert.Equal(3, db.DmsFlowTamplateSteps.Count(s => s.FlowTamplateId == clone));
            // The branch step stays off the main path, resumes at the copy's second step and is entered through the copied branch.
            var branch = db.DmsFlowTamplateSteps.Single(s => s.FlowTamplateId == clone && s.Name == "Corectare");
            // The copied branch stays off the main path and resumes at the copy's own "Aprobare"
            // step; SingleOrDefault gives null here if no such step exists.
            Assert.Equal((false, "Aprobare"), (branch.IsMainPath, db.DmsFlowTamplateSteps.Where(s => s.Id == branch.ResumeFlowTemplateStepId).Select(s => s.Name).SingleOrDefault()));
            // The copied transition belongs to the clone, targets the copied branch step and is
            // stamped with unit 2.
            Assert.True(db.DmsFlowStepTransitions.Any(t => t.FlowTemplateId == clone && t.TargetFlowTemplateStepId == branch.Id && t.UnitId == 2));
        }

        var duplicate = (int)await JsonAsync(await client.PostAsync($"/api/workflow/templates/{id}/duplicate", null));
        var read = await JsonAsync(await client.GetAsync($"/api/workflow/templates/{duplicate}"));
        // The duplicate is created archived.
        Assert.True((bool)read["isArchived"]!);
        // Reading it lists the two main steps; the branch step is not counted here.
        Assert.Equal(2, read["steps"]!.AsArray().Count);
    }

    [Fact]
    public async Task Step_permissions_and_template_fields_are_kept_per_step()
    {
        var client = await app.SignInAsync();
        var category = await CategoryAsync();
        // The extra field belongs to the same category as the template, so it can be granted on
        // the template's steps.
        var field = await AddAsync(new DmsExtraField { UnitId = 1, CategoryId = category.Id, Name = "Suma" });
        var id = await CreateAsync(client, Template("Plată", category.Id));
        // The first listed step's id is used for every permission below.
        var step = (int)(await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}")))["steps"]![0]!["id"]!;

        // Creating a document permission answers with the new permission's id.
        var permission = (int)(await JsonAsync(await client.PostAsJsonAsync("/api/workflow/documentpermissions", new { flowTemplateStepId = step, categoryId = category.Id, canView = true, canAdd = true })))["id"]!;
        Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/steps/{step}/documentpermissions"))).AsArray());
        Assert.True((bool)await JsonAsync(await client.DeleteAsync($"/api/workflow/documentpermissions/{permission}")));
        Assert.Empty((await JsonAsync(await client.GetAsync($"/api/workflow/steps/{step}/documentpermissions"))).AsArray());

        // Before any metadata permission the step lists no extra fields.
        Assert.Empty((await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}/extrafields?stepId={step}"))).AsArray());
        Assert.True((bool)await JsonAsync(await client.PostAsJsonAsync("/api/workflow/metadatapermissions", new { flowTemplateStepId = step, extraFieldId = field.Id, canView = true })));
        var metadata = Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/steps/{step}/metadatapermissions"))).AsArray());
        // After granting view on the field, the template's extra fields for the step list exactly
        // "Suma".
        Assert.Equal("Suma", (string)Assert.Single((await JsonAsync(await client.GetAsync($"/api/workflow/templates/{id}/extrafields?stepId={step}"))).AsArray())!["name"]!);

        // Templates that may follow a flow: those of the category that continue with no other template.
        var next = await CreateAsync(client, Template("Urmează", category.Id));
        // Id 0 asks for the templates that can follow, without naming a template.
        var available = (await JsonAsync(await client.GetAsync($"/api/workflow/templates/0/next?categoryId={category.Id}"))).AsArray();
        // Exactly the two templates of this fresh category are offered; the comparison ignores
        // their order.
        Assert.Equal(new[] { id, next }.Order(), available.Select(t => (int)t!["id"]!).Order());
    }

    [Fact]
    public async Task Action_types_are_saved_renamed_and_deleted_per_unit()
    {
        var client = await app.SignInAsync();
        // Saving without an id creates an action type and answers with it, including its id.
        var saved = await JsonAsync(await client.PostAsync("/api/workflow/actiontypes?name=Avizare", null));
        var id = (int)saved["id"]!;
        // Posting the same endpoint with an id renames the existing type instead of adding one.
        await JsonAsync(await client.PostAsync($"/api/workflow/actiontypes?id={id}&name=Aprobare", null));
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/workflow/actiontypes"))).AsArray(), a => (string)a!["name"]! == "Aprobare");
        // A name of only a space, "%20" once decoded, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/workflow/actiontypes?name=%20", null)).StatusCode);
        Assert.True((bool)await JsonAsync(await client.DeleteAsync($"/api/workflow/actiontypes/{id}")));
        Assert.DoesNotContain((await JsonAsync(await client.GetAsync("/api/workflow/actiontypes"))).AsArray(), a => (int)a!["id"]! == id);
        // Renaming an id that no longer exists answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/workflow/actiontypes?id={id}&name=X", null)).StatusCode);
    }
}
