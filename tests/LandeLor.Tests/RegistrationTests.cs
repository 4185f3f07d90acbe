using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class RegistrationTests(AppFixture app)
{
    private const int Unit = 1;

    /// <summary>A one-page PDF in blob storage, a folder entry for it in a new category (with a secondary register if asked).</summary>
    private async Task<(int FileFolderId, int CategoryId, int? SecondaryId)> SeedFileAsync(string abbreviation, bool secondary = false)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var blobs = scope.ServiceProvider.GetRequiredService<IAzureBlobService>();
        if (!await db.DmsRegisterStatuses.AnyAsync(s => s.Code == "IN_PROGRESS"))
            db.DmsRegisterStatuses.Add(new DmsRegisterStatus { Code = "IN_PROGRESS", Name = "În lucru", SortOrder = 1 });
        if (!await db.DmsConfigs.AnyAsync(c => c.UnitId == Unit))
            db.DmsConfigs.Add(new DmsConfig { UnitId = Unit, RegistryFormat = "{nr}/{tip}/{an}" });
        var category = new DmsCategory { UnitId = Unit, Name = "Categorie " + abbreviation, Abbreviation = abbreviation };
        db.DmsCategories.Add(category);
        await db.SaveChangesAsync();
        DmsSecondaryRegister? register = null;
        if (secondary)
        {
            register = new DmsSecondaryRegister { UnitId = Unit, CategoryId = category.Id, RegisterName = "Registru " + abbreviation, RegistryFormat = "S{nr}-{tip}", IsActive = true };
            db.DmsSecondaryRegisters.Add(register);
        }
        using var pdf = new PdfSharpCore.Pdf.PdfDocument();
        pdf.AddPage();
        using var stream = new MemoryStream();
        pdf.Save(stream);
        var url = await blobs.UploadFileToBlob(blobs.GenerateFileName(["registru"], abbreviation + ".pdf", true), stream.ToArray(), Unit);
        var file = new DmsFile { Name = abbreviation + ".pdf", Url = url, UnitId = Unit, Size = (int)stream.Length };
        db.DmsFiles.Add(file);
        await db.SaveChangesAsync();
        var folder = new DmsFilesFolder { Name = abbreviation + ".pdf", UnitId = Unit, CategoryId = category.Id, FileId = file.Id, IsFolder = false, IsCurrentVersion = true };
        db.DmsFilesFolders.Add(folder);
        await db.SaveChangesAsync();
        return (folder.Id, category.Id, register?.Id);
    }

    private async Task<JsonElement> NextAsync(HttpClient client, string abbreviation, int? secondaryId = null)
    {
        var r = await client.GetAsync($"/api/registration/next-number?abbreviation={abbreviation}" + (secondaryId is { } s ? $"&secondaryRegisterId={s}" : ""));
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<string> NextTextAsync(HttpClient client, string abbreviation) => (await NextAsync(client, abbreviation)).GetRawText();

    private static readonly object Petent = new { petentType = "person", petentId = 1, petentOutgoingNumber = "12", petentObservations = "cerere" };

    [Fact]
    public async Task Registering_a_file_gives_it_the_next_number_and_stamps_its_pdf()
    {
        var client = await app.SignInAsync();
        var (id, _, _) = await SeedFileAsync("RGA");
        var next = await NextAsync(client, "RGA");
        Assert.Equal(next.GetRawText(), await NextTextAsync(client, "RGA")); // reading the next number takes none

        var response = await client.PostAsJsonAsync($"/api/registration/register/{id}", Petent);
        Assert.True(await response.Content.ReadFromJsonAsync<bool>());

        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var entry = await db.DmsRegisters.SingleAsync(r => r.FileFolderId == id);
        Assert.Equal(next.GetProperty("formatted").GetString(), entry.RegistrationNumber);
        Assert.Equal($"{next.GetProperty("number").GetInt32()}/RGA/{DateTime.Now.Year}", entry.RegistrationNumber);
        var url = (await db.DmsFiles.SingleAsync(f => f.Name == "RGA.pdf")).Url!;
        var bytes = await scope.ServiceProvider.GetRequiredService<IAzureBlobService>().ReadBlobInByteArray(url);
        using var stamped = UglyToad.PdfPig.PdfDocument.Open(bytes);
        Assert.Contains(entry.RegistrationNumber!, stamped.GetPage(1).Text);

        // A second registration of the same file takes no new number.
        await client.PostAsJsonAsync($"/api/registration/register/{id}", Petent);
        Assert.Equal(1, await db.DmsRegisters.CountAsync(r => r.FileFolderId == id));
        var label = await client.GetFromJsonAsync<JsonElement>($"/api/registration/label/{id}");
        Assert.Equal(entry.RegistrationNumber, label.GetProperty("registrationNumber").GetString());
        Assert.StartsWith("data:image/png;base64,", label.GetProperty("qrDataUrl").GetString());
    }

    [Fact]
    public async Task Register_numbers_restart_each_year_and_count_on_within_it()
    {
        var client = await app.SignInAsync();
        var (id, _, secondaryId) = await SeedFileAsync("RGY", secondary: true);
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.DmsRegisterNumbers.Add(new DmsRegisterNumber { UnitId = Unit, SecoundaryRegisterId = secondaryId, Year = DateTime.Now.Year - 1, Number = 41 });
            await db.SaveChangesAsync();
        }
        Assert.Equal("S1-RGY", (await NextAsync(client, "RGY", secondaryId)).GetProperty("formatted").GetString());

        await client.PostAsJsonAsync($"/api/registration/register/{id}", Petent);
        Assert.Equal(2, (await NextAsync(client, "RGY", secondaryId)).GetProperty("number").GetInt32());
    }

    [Fact]
    public async Task A_secondary_register_lists_its_entries_with_the_primary_number()
    {
        var client = await app.SignInAsync();
        var (id, _, secondaryId) = await SeedFileAsync("RGS", secondary: true);
        await client.PostAsJsonAsync($"/api/registration/register/{id}", Petent);

        var items = await client.GetFromJsonAsync<JsonElement>($"/api/registration/items?secondaryRegisterId={secondaryId}");
        var item = Assert.Single(items.EnumerateArray());
        Assert.Equal("S1-RGS", item.GetProperty("registrationNumber").GetString());
        Assert.EndsWith($"/RGS/{DateTime.Now.Year}", item.GetProperty("primaryRegistrationNumber").GetString());
        Assert.Equal("IN_PROGRESS", item.GetProperty("statusCode").GetString());

        var inTray = await client.GetFromJsonAsync<JsonElement>($"/api/registration/secondary-registers/file/{id}");
        Assert.Equal("Registru RGS", Assert.Single(inTray.EnumerateArray()).GetProperty("secondaryRegisterName").GetString());
        var stats = await client.GetFromJsonAsync<JsonElement>("/api/registration/stats");
        Assert.True(stats.GetProperty("registered").GetInt32() >= 1);
    }

    [Fact]
    public async Task A_registered_file_routed_to_a_secondary_register_gets_its_number_once()
    {
        var client = await app.SignInAsync();
        var (id, _, _) = await SeedFileAsync("RGR");
        var (_, _, secondaryId) = await SeedFileAsync("RGT", secondary: true);
        await client.PostAsJsonAsync($"/api/registration/register/{id}", Petent);

        var url = $"/api/registration/register/{id}/secondary/{secondaryId}?observations=rezolutie";
        Assert.True(await (await client.PostAsync(url, null)).Content.ReadFromJsonAsync<bool>());
        Assert.False(await (await client.PostAsync(url, null)).Content.ReadFromJsonAsync<bool>());
        using var scope = app.Factory.Services.CreateScope();
        var entry = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsRegisters.SingleAsync(r => r.FileFolderId == id && r.SecoundaryRegisterId == secondaryId);
        Assert.Equal(("S1-RGT", "rezolutie"), (entry.RegistrationNumber, entry.PetentObservations));
    }

    [Fact]
    public async Task Status_and_label_refuse_unknown_codes_and_unregistered_files()
    {
        var client = await app.SignInAsync();
        var (id, _, _) = await SeedFileAsync("RGE");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/registration/label/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/registration/status/{id}?statusCode=NU_EXISTA", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client.GetAsync("/api/registration/stats")).StatusCode);

        // An unknown petitioner is refused before a number is taken.
        var next = await NextTextAsync(client, "RGE");
        var refused = await client.PostAsJsonAsync($"/api/registration/register/{id}", new { petentType = "person", petentId = 999 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(next, await NextTextAsync(client, "RGE"));
    }
}
