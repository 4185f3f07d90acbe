using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxroNex.Models.DocumentManageement;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class WorkflowSideTests(AppFixture app)
{
    /// <summary>A template step of unit 1 and a document standing on it.</summary>
    private async Task<(int TemplateStepId, int FilesStepId, int FileFolderId)> SeedStepAsync(bool archived = false)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var step = new DmsFlowTamplateStep { Name = "Avizare", FlowTamplate = new DmsFlowTamplate { Name = "Flux", IsArchived = archived } };
        var folder = new DmsFilesFolder { Name = "cerere.pdf", UnitId = 1, IsCurrentVersion = true };
        db.AddRange(step, folder);
        await db.SaveChangesAsync();
        var filesStep = new DmsFilesStep { FileFolderId = folder.Id, FlowTamplateStepId = step.Id, Status = "In Progress" };
        db.Add(filesStep);
        await db.SaveChangesAsync();
        return (step.Id, filesStep.Id, folder.Id);
    }

    private HttpClient Hosts(HttpClient signedIn) =>
        new() { BaseAddress = new Uri(app.HostsAddress), DefaultRequestHeaders = { Authorization = signedIn.DefaultRequestHeaders.Authorization } };

    [Fact]
    public async Task Step_task_settings_are_saved_listed_and_deleted()
    {
        var client = await app.SignInAsync();
        var (stepId, _, _) = await SeedStepAsync();
        var save = await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = stepId, trigger = "on_enter", nameTemplate = "Verifică {{FileName}}", assigneeIds = new[] { 2 } });
        var id = await save.Content.ReadFromJsonAsync<int>();

        var list = await client.GetFromJsonAsync<List<FlowStepTaskDTO>>($"/api/WorkflowSide/step-tasks?flowTemplateStepId={stepId}");
        Assert.Equal([2], Assert.Single(list!).AssigneeIds);
        Assert.True(await (await client.DeleteAsync($"/api/WorkflowSide/step-tasks/{id}")).Content.ReadFromJsonAsync<bool>());
        Assert.Empty((await client.GetFromJsonAsync<List<FlowStepTaskDTO>>($"/api/WorkflowSide/step-tasks?flowTemplateStepId={stepId}"))!);
    }

    [Fact]
    public async Task Settings_of_an_archived_template_version_are_refused()
    {
        var client = await app.SignInAsync();
        var (stepId, _, _) = await SeedStepAsync(archived: true);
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
        await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = stepId, trigger = "on_enter", nameTemplate = "Verifică {{FileName}} la {{StepName}}", assigneeIds = new[] { 2 } });

        (await client.PostAsync($"/api/WorkflowSide/step-tasks/create/{filesStepId}?trigger=on_enter", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/WorkflowSide/step-tasks/create/{filesStepId}?trigger=on_enter", null)).EnsureSuccessStatusCode();
        var made = (await Hosts(client).GetFromJsonAsync<JsonElement[]>("/tasks_api/api/Tasks"))!
            .Where(t => t.GetProperty("subject").GetString() == "Verifică cerere.pdf la Avizare").ToList();
        Assert.Equal(2, Assert.Single(made).GetProperty("assignees")[0].GetProperty("id").GetInt32());

        (await client.PostAsync($"/api/WorkflowSide/step-tasks/complete/{filesStepId}", null)).EnsureSuccessStatusCode();
        var id = made[0].GetProperty("id").GetInt32();
        var finished = (await Hosts(client).GetFromJsonAsync<JsonElement[]>("/tasks_api/api/Tasks"))!.Single(t => t.GetProperty("id").GetInt32() == id);
        Assert.True(finished.GetProperty("finished").GetBoolean());
    }

    [Fact]
    public async Task Api_triggers_are_saved_and_called_with_the_step_values()
    {
        var client = await app.SignInAsync();
        var (stepId, filesStepId, folderId) = await SeedStepAsync();
        var save = await client.PostAsJsonAsync("/api/WorkflowSide/api-triggers", new
        {
            flowTemplateStepId = stepId, trigger = "on_complete", isApiDriven = true, apiMethod = "POST",
            apiUrl = app.HostsAddress + "/hooks/done/{{FileFolderId}}", apiBodyTemplate = "{\"file\":\"{{FileName}}\"}"
        });
        save.EnsureSuccessStatusCode();
        Assert.Single((await client.GetFromJsonAsync<List<FlowStepApiTriggerDTO>>($"/api/WorkflowSide/api-triggers?flowTemplateStepId={stepId}"))!);

        (await client.PostAsync($"/api/WorkflowSide/api-triggers/run/{filesStepId}?trigger=on_enter", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/WorkflowSide/api-triggers/run/{filesStepId}?trigger=on_complete", null)).EnsureSuccessStatusCode();
        var calls = (await Hosts(client).GetFromJsonAsync<JsonElement[]>("/hooks"))!.Where(h => h.GetProperty("path").GetString() == $"/done/{folderId}").ToList();
        Assert.Equal("{\"file\":\"cerere.pdf\"}", Assert.Single(calls).GetProperty("body").GetString());
        Assert.StartsWith("Bearer ", calls[0].GetProperty("authorization").GetString());
    }

    [Fact]
    public async Task Public_status_is_found_by_registration_number_and_cnp()
    {
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var folder = new DmsFilesFolder { Name = "petitie.pdf", UnitId = 1, IsCurrentVersion = true };
            db.AddRange(new PersonsView { Id = 9101, UnitId = 1, PersonalIdentificationNumber = "1900101123456" },
                new DmsRegister { UnitId = 1, FileFolder = folder, Number = 731, Year = 2025, RegistrationNumber = "731/2025", Date = new DateTime(2025, 3, 4), PetentType = "person", PetentId = 9101, DeadlineDate = new DateTime(2025, 4, 3) });
            await db.SaveChangesAsync();
        }

        var found = await app.Client.GetFromJsonAsync<JsonElement>("/api/public/WorkflowSide/document-status?unitId=1&registrationNumber=731/2025&cnp=1900101123456");
        Assert.Equal("OVERDUE", found.GetProperty("statusCode").GetString());
        var wrongCnp = await app.Client.GetAsync("/api/public/WorkflowSide/document-status?unitId=1&registrationNumber=731/2025&cnp=1900101123457");
        Assert.Equal(HttpStatusCode.NotFound, wrongCnp.StatusCode);
        Assert.EndsWith("/#/public/document-status/1", await app.Client.GetFromJsonAsync<string>("/api/public/WorkflowSide/document-status-link/1?actionType=documentStatus"));
    }
}
