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
        var registers = await client.GetFromJsonAsync<JsonElement>("/api/registration/registers");
        Assert.Contains(registers.EnumerateArray(), r => r.GetProperty("id").GetInt32() == secondaryId && r.GetProperty("registryFormat").GetString() == "S{nr}-{tip}");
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

    /// <summary>A scanned folder with a kept page and a page deleted from it, each with a blob and a metadata value.</summary>
    private async Task<(int FolderId, int KeptId, int DeletedId, string DeletedUrl)> SeedScannedFolderAsync()
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var blobs = scope.ServiceProvider.GetRequiredService<IAzureBlobService>();
        var folder = new DmsFilesFolder { Name = "Scanare", UnitId = Unit, IsFolder = true };
        db.DmsFilesFolders.Add(folder);
        await db.SaveChangesAsync();
        DmsFilesFolder Page(string name, DateTime? deleted) => new()
        {
            Name = name, ParentId = folder.Id, UnitId = Unit, UserId = 1, IsFolder = false, DeletedDate = deleted,
            FilePath = blobs.UploadFileToBlob(blobs.GenerateFileName(["scan"], name, true), [1, 2, 3], Unit).Result
        };
        var (kept, deleted) = (Page("pagina1.pdf", null), Page("pagina2.pdf", DateTime.Now));
        db.DmsFilesFolders.AddRange(kept, deleted);
        await db.SaveChangesAsync();
        db.DmsExtraFieldValues.AddRange(new DmsExtraFieldValue { UnitId = Unit, FileFolderId = kept.Id, StringValue = "a" },
            new DmsExtraFieldValue { UnitId = Unit, FileFolderId = deleted.Id, StringValue = "b" });
        await db.SaveChangesAsync();
        return (folder.Id, kept.Id, deleted.Id, deleted.FilePath!);
    }

    [Fact]
    public async Task Saving_a_scanned_folder_keeps_the_petitioner_and_removes_the_deleted_pages()
    {
        var client = await app.SignInAsync();
        var (folderId, keptId, deletedId, deletedUrl) = await SeedScannedFolderAsync();
        var petent = new { tax_NUMBER = "4521", first_NAME = "Ana", fam_NAME = "Pop", building_NUMBER = "7" };
        var r = await client.PostAsJsonAsync($"/api/registration/scanned/{folderId}", petent);
        Assert.True(await r.Content.ReadFromJsonAsync<bool>(), await r.Content.ReadAsStringAsync());

        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        Assert.Equal([keptId], await db.DmsFilesFolders.Where(f => f.ParentId == folderId).Select(f => f.Id).ToListAsync());
        Assert.False(await db.DmsExtraFieldValues.AnyAsync(v => v.FileFolderId == deletedId || v.FileFolderId == keptId));
        Assert.Null(await scope.ServiceProvider.GetRequiredService<IAzureBlobService>().ReadBlobInByteArray(deletedUrl));
        var person = await db.DmsPetentDirectories.SingleAsync(p => p.PERS_ID == 4521);
        Assert.Equal(("Ana", "Pop", 7), (person.FIRST_NAME, person.FAM_NAME, person.BUILDING_NUMBER));
        Assert.Equal(["DocumentDeleted", "FileDownload"], await db.DmsActivityLogs.Where(l => l.DocumentId == folderId)
            .OrderBy(l => l.Id).Select(l => l.ActionType!).ToListAsync());

        // A known personal number is not added twice; one that is not a number is refused.
        var (again, _, _, _) = await SeedScannedFolderAsync();
        Assert.True(await (await client.PostAsJsonAsync($"/api/registration/scanned/{again}", petent)).Content.ReadFromJsonAsync<bool>());
        Assert.Equal(1, await db.DmsPetentDirectories.CountAsync(p => p.PERS_ID == 4521));
        var refused = await client.PostAsJsonAsync($"/api/registration/scanned/{again}", new { tax_NUMBER = "X12" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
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
