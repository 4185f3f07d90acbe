/*
 * Tests the unit AI-key endpoints and the OCR usage service against the shared test host. They
 * cover saving keys, checking that the database holds them encrypted, reading them back,
 * resetting, refusing an incomplete save, and costing OCR pages. Each test signs in or opens its
 * own DI scope. All tests in the class share the fixture's database because the class belongs to
 * the AppCollection collection, and xUnit does not run tests of one collection in parallel.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class AiTests(AppFixture app)
{
    [Fact]
    public async Task Unit_keys_are_saved_encrypted_read_back_and_reset()
    {
        var client = await app.SignInAsync();
        // The key is sent with spaces around it, and the read-back below expects "sk-test", so the
        // save must trim it.
        var saved = await client.PostAsJsonAsync("/api/ai-keys/save", new
        {
            openAiEnabled = true, openAiApiKey = " sk-test ", azureOcrEnabled = true, azureOcrEndpoint = app.HostsAddress,
            azureOcrKey = "ocr-key", azureOcrUseOcr = true, azureOcrPricePer1000PagesUsd = 2m, chatbotAssistantEnabled = false
        });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());

        using (var scope = app.Factory.Services.CreateScope())
        {
            var row = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsUnitAiSettings.SingleAsync(x => x.UnitId == 1);
            // The stored column must differ from the trimmed key, which shows it was not written
            // as entered.
            Assert.NotEqual("sk-test", row.OpenAiApiKeyEncrypted);
            Assert.False(string.IsNullOrEmpty(row.AzureOcrKeyEncrypted));
        }
        var read = await client.GetFromJsonAsync<JsonElement>("/api/ai-keys/get");
        Assert.Equal("sk-test", read.GetProperty("openAiApiKey").GetString());
        Assert.Equal("ocr-key", read.GetProperty("azureOcrKey").GetString());
        // The runtime settings report the model name checked below even though the save sent no
        // model.
        var runtime = await client.GetFromJsonAsync<JsonElement>("/api/ai-keys/runtime");
        Assert.Equal("gpt-4o-mini", runtime.GetProperty("openAiModel").GetString());
        // The save set chatbotAssistantEnabled to false, so the flag reads false here and true
        // only after the reset.
        Assert.False(await client.GetFromJsonAsync<bool>("/api/ai-keys/chatbot-enabled"));

        (await client.PostAsync("/api/ai-keys/reset", null)).EnsureSuccessStatusCode();
        Assert.True(await client.GetFromJsonAsync<bool>("/api/ai-keys/chatbot-enabled"));
    }

    [Fact]
    public async Task Enabled_openai_without_key_is_refused()
    {
        var client = await app.SignInAsync();
        var response = await client.PostAsJsonAsync("/api/ai-keys/save", new { openAiEnabled = true });
        Assert.False(response.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Ocr_usage_costs_pages_times_price_per_thousand()
    {
        using var scope = app.Factory.Services.CreateScope();
        // The first call records 2500 pages at 1.5 per thousand pages.
        await scope.ServiceProvider.GetRequiredService<IOcrUsageService>().RecordAsync(1, 1, "prebuilt-read", "ocr-usage-test", 2500, 1.5m);
        await scope.ServiceProvider.GetRequiredService<IOcrUsageService>().RecordAsync(1, 1, "prebuilt-read", "ocr-usage-test", 0, 1.5m);
        var rows = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsOcrUsages.Where(x => x.Operation == "ocr-usage-test").ToListAsync();
        // 2500 / 1000 × 1.5 = 3.75, and Single also requires that the zero-page call left no row
        // of its own for this operation.
        Assert.Equal(3.75m, Assert.Single(rows).CostUsd);
    }
}
