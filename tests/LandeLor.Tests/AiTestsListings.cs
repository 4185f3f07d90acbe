/*
 * Integration tests for the category-listing routes. Each test seeds rows through a DbContext
 * taken from a new scope of the shared fixture's services, signs in through the fixture to get an
 * HTTP client, calls a listing route with grid-style query parameters (filter, sort, skip/take,
 * requireTotalCount, totalSummary) and checks the JSON page. SeedCategoryAsync builds a category
 * whose documents carry values in one meta column, so the first two tests can filter and sort by
 * that column.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>
/// Shares AppFixture and its database with the other classes of AppCollection, so seeded rows stay
/// for later tests; random name suffixes keep the seeded categories apart.
/// </summary>
[Collection(nameof(AppCollection))]
public class AiTestsListings(AppFixture app)
{
    /// <summary>A category of unit 1 with a decimal meta column and documents A1 (50), B2 (150), C3 (250) and a hidden D4.</summary>
    private async Task<(int Category, int Meta)> SeedCategoryAsync()
    {
        // The scope, and the context it yields, are disposed when the method returns.
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Six hex digits of a new GUID keep repeated seeds from colliding on the name.
        var category = new DmsCategory { UnitId = 1, Name = "Lista " + Guid.NewGuid().ToString("N")[..6] };
        db.DmsCategories.Add(category);
        // Saved first because the meta row needs category.Id, which is only known after the save.
        await db.SaveChangesAsync();
        var meta = new DmsTypesExtraFieldsMetum { Categoryid = category.Id, Description = "Suma", TypeCode = 3, Active = 1 };
        db.DmsTypesExtraFieldsMeta.Add(meta);
        await db.SaveChangesAsync();
        // D4 has Display 0, so the listing is expected to hide it even though its 500 passes a ">
        // 100" filter; the later expected count of 2 depends on that.
        foreach (var (name, sum, display) in new[] { ("A1", 50m, 1), ("B2", 150m, 1), ("C3", 250m, 1), ("D4", 500m, 0) })
        {
            var file = new DmsFilesFolder { Name = name, UnitId = 1, CategoryId = category.Id, IsFolder = false, Display = display };
            db.DmsFilesFolders.Add(file);
            // Each file is saved inside the loop because its meta value row needs file.Id.
            await db.SaveChangesAsync();
            // Invariant culture writes the amount with a dot and no grouping, so the stored text
            // does not depend on the machine's culture.
            db.DmsFilesMetaTypes.Add(new DmsFilesMetaType { Fileid = file.Id, TypeId = meta.Id, Value = sum.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }
        // Writes the meta value of the last file, which the loop added after its final save.
        await db.SaveChangesAsync();
        return (category.Id, meta.Id);
    }

    [Fact]
    public async Task Category_grid_filters_by_metadata_sorts_pages_and_counts()
    {
        var (category, meta) = await SeedCategoryAsync();
        var client = await app.SignInAsync();
        // The meta column is addressed as ExtraField_{id}. With "> 100", B2 (150) and C3 (250)
        // pass, A1 (50) fails, and D4 (500) is hidden.
        var filter = Uri.EscapeDataString($"[\"ExtraField_{meta}\",\">\",100]");
        // A descending Name sort puts C3 before B2.
        var sort = Uri.EscapeDataString("[{\"selector\":\"Name\",\"desc\":true}]");
        var page = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/documents/{category}?requireTotalCount=true&skip=0&take=10&filter={filter}&sort={sort}");

        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        var rows = page.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(new[] { "C3", "B2" }, rows.Select(r => r.GetProperty("name").GetString()));
        // Each row's memo is expected to hold "{metaId}=value" pairs, so with meta id 12, C3's
        // memo contains "12=250".
        Assert.Contains($"{meta}=250", rows[0].GetProperty("memo").GetString());
    }

    [Fact]
    public async Task Category_grid_combines_metadata_and_column_filters()
    {
        var (category, meta) = await SeedCategoryAsync();
        var client = await app.SignInAsync();
        // "<= 150" keeps A1 and B2, and Name contains "A" keeps only A1, so "and" leaves A1.
        var filter = Uri.EscapeDataString($"[[\"ExtraField_{meta}\",\"<=\",150],\"and\",[\"Name\",\"contains\",\"A\"]]");
        var page = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/documents/{category}?requireTotalCount=true&filter={filter}");
        Assert.Equal(new[] { "A1" }, page.GetProperty("data").EnumerateArray().Select(r => r.GetProperty("name").GetString()));

        // With "or", "> 200" gives C3 and contains "A" gives A1. D4 would also pass "> 200" but is
        // hidden, and the ascending Name sort puts A1 before C3.
        filter = Uri.EscapeDataString($"[[\"ExtraField_{meta}\",\">\",200],\"or\",[\"Name\",\"contains\",\"A\"]]");
        page = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/documents/{category}?requireTotalCount=true&filter={filter}&sort={Uri.EscapeDataString("[{\"selector\":\"Name\"}]")}");
        Assert.Equal(new[] { "A1", "C3" }, page.GetProperty("data").EnumerateArray().Select(r => r.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Registry_tree_letter_counts_group_the_units_documents()
    {
        // Seeding happens in its own block so the context is disposed before the HTTP calls.
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Unit 1 of the directory; its key names its root folder.
            var unit = await db.DmsUnits.SingleAsync(u => u.Id == 1);
            var root = new DmsFilesFolder { Name = "Registratura", UnitId = 1, IsFolder = true };
            // Ties the root folder to unit 1 through a unit person row whose code is the unit's
            // IntegrationToken.
            root.People.Add(new DmsFilesFolderPerson { Code = unit.IntegrationToken, IsUnit = true });
            db.DmsFilesFolders.Add(root);
            await db.SaveChangesAsync();
            // Two names start with X and one with Y, so the letter groups should count at least 2
            // and 1.
            foreach (var name in new[] { "Xenon", "Xilofon", "Yoga" })
                db.DmsFilesFolders.Add(new DmsFilesFolder { Name = name, UnitId = 1, IsFolder = false, ParentId = root.Id });
            await db.SaveChangesAsync();
        }
        var client = await app.SignInAsync();
        // Groups are keyed by first letter, and the filter key >= "X" keeps X and every later
        // letter.
        var sums = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/documents-sums/5?requireTotalCount=true&filter={Uri.EscapeDataString("[\"key\",\">=\",\"X\"]")}");
        var groups = sums.GetProperty("items").EnumerateArray().ToDictionary(g => g.GetProperty("key").GetString()!, g => g.GetProperty("count").GetInt32());
        // Uses >= because earlier tests in the shared database may have added other X or Y
        // documents. The response text becomes the failure message.
        Assert.True(groups["X"] >= 2 && groups["Y"] >= 1, sums.ToString());
    }

    [Fact]
    public async Task Registry_grid_lists_folders_and_documents_with_labels_and_totals()
    {
        int category;
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var cat = new DmsCategory { UnitId = 1, Name = "Registru " + Guid.NewGuid().ToString("N")[..6] };
            var field = new DmsExtraField { UnitId = 1, Name = "Nr inregistrare", TypeCode = 1 };
            db.AddRange(cat, field);
            await db.SaveChangesAsync();
            category = cat.Id;
            var now = DateTime.Now;
            var folder = new Dmsdocuments { UnitId = 1, Name = "Dosar", DocumentsTypeId = 32, IsActive = "1", CategorizedBy = category, DocumentsToId = 0, CreatedAt = now, UpdatedAt = now };
            db.Dmsdocuments.Add(folder);
            await db.SaveChangesAsync();
            var doc = new Dmsdocuments { UnitId = 1, Name = "Cerere", DocumentsTypeId = 1, IsActive = "1", IsTmp = true, CategorizedBy = category, DocumentsToId = folder.Id, CreatedAt = now, UpdatedAt = now };
            // This row is dated three years back and has no IsActive. With dateMin set one year
            // back, the expected totalCount of 2 counts only the folder and Cerere.
            var old = new Dmsdocuments { UnitId = 1, Name = "Veche", DocumentsTypeId = 1, CategorizedBy = category, DocumentsToId = folder.Id, CreatedAt = now.AddYears(-3), UpdatedAt = now.AddYears(-3) };
            db.Dmsdocuments.AddRange(doc, old);
            await db.SaveChangesAsync();
            // The meta row pointing at the field is what should give Cerere its _Metas label, the
            // field's name.
            db.Dmsdocumentsmeta.Add(new Dmsdocumentsmeta { DocumentId = doc.Id, ExtraFieldId = field.Id });
            await db.SaveChangesAsync();
        }
        var client = await app.SignInAsync();
        var from = DateTime.Now.AddYears(-1).ToString("yyyy-MM-dd");
        var grid = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/registratura/{category}?requireTotalCount=true&dateMin={from}");
        Assert.Equal(2, grid.GetProperty("totalCount").GetInt32());
        var request = grid.GetProperty("data").EnumerateArray().Single(r => r.GetProperty("_Name").GetString() == "Cerere");
        Assert.Equal("Nr inregistrare", request.GetProperty("_Metas").GetString());
        // IsTmp true is expected to come back as the integer 1.
        Assert.Equal(1, request.GetProperty("_IsTmp").GetInt32());

        // Asks for two totals: a sum over _SumCount and a count over _CountProiect.
        var summary = Uri.EscapeDataString("[{\"selector\":\"_SumCount\",\"summaryType\":\"sum\"},{\"selector\":\"_CountProiect\",\"summaryType\":\"count\"}]");
        var sums = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/registratura-sums/{category}?dateMin={from}&totalSummary={summary}");
        // The sums route answers an array of named rows; the test expects exactly these two, in
        // this order, each with _CountProiect 1.
        Assert.Equal(new[] { ("TotalF", 1), ("NumaracubranteD", 1) },
            sums.EnumerateArray().Select(r => (r.GetProperty("_Name").GetString()!, r.GetProperty("_CountProiect").GetInt32())));
    }

    [Fact]
    public async Task Configured_agreement_and_report_categories_come_from_the_ALOP_API()
    {
        var client = await app.SignInAsync();
        // Nothing is seeded here, so the titles and the two agreement categories must come from
        // the fixture's configured sources.
        var agreements = await client.GetFromJsonAsync<JsonElement>("/api/category-listings/configured-agreement-categories");
        Assert.Equal("Acorduri", agreements.GetProperty("title").GetString());
        Assert.Equal(2, agreements.GetProperty("categories").GetArrayLength());
        var reports = await client.GetFromJsonAsync<JsonElement>("/api/category-listings/configured-reports-categories");
        Assert.Equal("Rapoarte", reports.GetProperty("title").GetString());
    }
}
