using System.Net.Http.Json;
using System.Text.Json;
using LandeLor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class WorkflowSideTestsFlow(AppFixture app)
{
    [Fact]
    public async Task Starting_a_flow_makes_the_first_steps_tasks_and_calls_its_trigger_after_the_commit()
    {
        var client = await app.SignInAsync();
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress), DefaultRequestHeaders = { Authorization = client.DefaultRequestHeaders.Authorization } };
        int categoryId, fileFolderId;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var url = await scope.ServiceProvider.GetRequiredService<IAzureBlobService>().UploadFileToBlob("aviz.pdf", "%PDF-1.4"u8.ToArray(), 1);
            // Starting a flow registers the file: unit 1 needs a register.
            foreach (var code in new[] { "IN_PROGRESS", "CANCELED", "FINALIZED" })
                if (!db.DmsRegisterStatuses.Any(r => r.Code == code)) db.DmsRegisterStatuses.Add(new DmsRegisterStatus { Code = code, Name = code });
            if (!db.DmsConfigs.Any(c => c.UnitId == 1)) db.DmsConfigs.Add(new DmsConfig { UnitId = 1, RegistryFormat = "{nr}/{tip}/{an}" });
            var category = new DmsCategory { UnitId = 1, Name = "Avize T9" };
            var entry = new DmsFilesFolder { UnitId = 1, Name = "aviz.pdf", Category = category, UserId = 1, IsCurrentVersion = true, File = new DmsFile { Name = "aviz.pdf", Url = url, UnitId = 1, Category = category } };
            db.Add(entry);
            await db.SaveChangesAsync();
            (categoryId, fileFolderId) = (category.Id, entry.Id);
        }
        var template = await (await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Aviz T9", categoryIds = new[] { categoryId },
            steps = new[] { new { clientKey = "s1", name = "Verificare T9", stepType = "System", orderIndex = 1, isMainPath = true, personId = 1 } }
        })).Content.ReadFromJsonAsync<int>();
        var step = (await client.GetFromJsonAsync<JsonElement>($"/api/workflow/templates/{template}")).GetProperty("steps")[0].GetProperty("id").GetInt32();
        (await client.PostAsJsonAsync("/api/WorkflowSide/step-tasks", new { flowTemplateStepId = step, trigger = "on_enter", nameTemplate = "Sarcina T9", assigneeIds = new[] { 2 } })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/WorkflowSide/api-triggers", new { flowTemplateStepId = step, trigger = "on_enter", isApiDriven = true, apiMethod = "POST", apiUrl = app.HostsAddress + "/hooks/flux-t9/{{FileFolderId}}", apiBodyTemplate = "{}" })).EnsureSuccessStatusCode();

        var started = await client.PostAsJsonAsync("/api/workflow/flows/start", new { fileFolderId, flowTemplateId = template });
        Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync());
        var root = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("flowRootFileFolderId").GetInt32();
        var task = Assert.Single((await hosts.GetFromJsonAsync<JsonElement[]>("/tasks_api/api/Tasks"))!, t => t.GetProperty("subject").GetString() == "Sarcina T9");
        Assert.Equal(2, task.GetProperty("assignees")[0].GetProperty("id").GetInt32());
        var hooks = Array.Empty<JsonElement>();
        for (var i = 0; i < 40 && !hooks.Any(h => h.GetProperty("path").GetString() == $"/flux-t9/{root}"); i++, await Task.Delay(250))
            hooks = (await hosts.GetFromJsonAsync<JsonElement[]>("/hooks"))!;
        Assert.Contains(hooks, h => h.GetProperty("path").GetString() == $"/flux-t9/{root}");
    }
}
