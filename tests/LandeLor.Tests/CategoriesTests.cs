/*
 * Integration tests for the category, extra-field (metadata) and perspective routes. Db opens a
 * new DI scope for each database access. Add inserts a row and returns it with its generated key,
 * and Category, Field and Folder build on Add. Each test seeds through these helpers, signs in
 * through the shared fixture, calls the routes, and checks both the JSON answers and the rows left
 * in the database. Some tests sign in as a second account without admin rights to check refusals,
 * and a few read what the fixture's stub hosts recorded or answered. Docx builds a one-paragraph
 * Word file for the table-insertion route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LandeLor.Authenticator;
using LandeLor.Serialization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>
/// In AppCollection, so these tests share the fixture and its database with the other classes
/// there.
/// </summary>
[Collection(nameof(AppCollection))]
public class CategoriesTests(AppFixture app)
{
    /// <summary>
    /// Column configuration for the docx table tests. The expected cells in the table test show
    /// typeCode 1 kept as text, 3 formatted as a decimal and 4 as a date.
    /// </summary>
    const string Columns = """[{"name":"Produs","typeCode":1},{"name":"Cantitate","typeCode":3},{"name":"Data","typeCode":4}]""";

    /// <summary>
    /// The scope is disposed once work's task completes, so work must finish its queries before
    /// returning rather than hand back a pending query.
    /// </summary>
    async Task<T> Db<T>(Func<ApplicationDbContext, Task<T>> work)
    {
        using var scope = app.Factory.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// Accepts any entity type, saves it and returns the same instance, whose database-generated
    /// key EF sets during SaveChanges.
    /// </summary>
    Task<T> Add<T>(T row) where T : class => Db(async db => { db.Add(row); await db.SaveChangesAsync(); return row; });

    /// <summary>
    /// A six-hex-digit GUID suffix keeps repeated runs from clashing on the name; retention goes to
    /// RetentionPeriod and is null by default.
    /// </summary>
    Task<DmsCategory> Category(string name, int unit = 1, int? retention = null) =>
        Add(new DmsCategory { UnitId = unit, Name = name + " " + Guid.NewGuid().ToString("N")[..6], RetentionPeriod = retention });

    /// <summary>
    /// config goes to DataSourceProperties, which for a type 9 (Sum) field holds the JSON array of
    /// source field ids, such as "[12,13]".
    /// </summary>
    Task<DmsExtraField> Field(int categoryId, string name, int type, string? config = null, int unit = 1) =>
        Add(new DmsExtraField { UnitId = unit, CategoryId = categoryId, Name = name, TypeCode = type, DataSourceProperties = config });

    /// <summary>
    /// A non-folder file of unit 1. The entry date defaults to now and the owner to none.
    /// </summary>
    Task<DmsFilesFolder> Folder(int categoryId, DateTime? entry = null, int? userId = null) =>
        Add(new DmsFilesFolder { UnitId = 1, CategoryId = categoryId, Name = "doc.pdf", IsFolder = false, EntryDate = entry ?? DateTime.Now, UserId = userId });

    /// <summary>
    /// Fails with the response body as the message when the status is not a success, so a server
    /// error shows its text in the test output.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Categories_are_listed_and_searched_literally()
    {
        // "_" and "%" would be wildcards in a SQL LIKE pattern. The test expects the search to
        // treat them as plain characters, so "Registratura 500" must not match "_50%".
        var category = await Category("Registratura_50%");
        await Category("Registratura 500");
        var client = await app.SignInAsync();

        var page = await client.GetFromJsonAsync<JsonElement>("/api/categories/config-list?skip=0&take=50&search=" + Uri.EscapeDataString("_50%"));
        Assert.Equal([category.Id], page.GetProperty("data").EnumerateArray().Select(c => c.GetProperty("id").GetInt32()));
        // Grid filters joined by "or" match either condition; "!" leaves out what its condition matches.
        var either = await client.GetFromJsonAsync<JsonElement>("/api/categories/config-list?skip=0&take=50&filter=" + Uri.EscapeDataString("[[\"name\",\"=\",\"Registratura_50%\"],\"or\",[\"name\",\"=\",\"Registratura 500\"]]"));
        Assert.Equal(2, either.GetProperty("data").GetArrayLength());
        // search keeps names containing Registratura, and the "!" filter then drops Registratura
        // 500, leaving only the first category.
        var not = await client.GetFromJsonAsync<JsonElement>("/api/categories/config-list?skip=0&take=50&search=Registratura&filter=" + Uri.EscapeDataString("[\"!\",[\"name\",\"=\",\"Registratura 500\"]]"));
        Assert.Equal([category.Id], not.GetProperty("data").EnumerateArray().Select(c => c.GetProperty("id").GetInt32()));
        var simple = await client.GetFromJsonAsync<JsonElement>("/api/categories/simple");
        Assert.Contains(simple.EnumerateArray(), c => c.GetProperty("name").GetString() == category.Name);
        // Passes the full generated name, suffix included, and expects exactly one row.
        var byName = await client.GetFromJsonAsync<JsonElement>("/api/categories/by-name?name=" + Uri.EscapeDataString(category.Name!));
        Assert.Single(byName.GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task Category_configuration_is_read()
    {
        var category = await Category("Configurata");
        var client = await app.SignInAsync();
        var config = await client.GetFromJsonAsync<JsonElement>($"/api/categories/{category.Id}/configuration");
        Assert.Equal(category.Name, config.GetProperty("name").GetString());
        var numbering = await client.GetFromJsonAsync<JsonElement>($"/api/categories/{category.Id}/numbering");
        Assert.Equal(category.Id, numbering.GetProperty("categoryId").GetInt32());
    }

    [Fact]
    public async Task Category_translation_is_added_read_and_deleted()
    {
        var category = await Category("Tradusa");
        var client = await app.SignInAsync();
        // The post answers only true, so the new translation's id is read back from the table.
        Assert.True(await (await client.PostAsJsonAsync("/api/categories/translations", new { categoryId = category.Id, name = "Translated", language = new { id = 2 } })).Content.ReadFromJsonAsync<bool>());
        var id = await Db(db => db.DmsCategoriesTranslations.Where(t => t.CategoryId == category.Id).Select(t => t.Id).SingleAsync());

        var read = await client.GetFromJsonAsync<JsonElement>($"/api/categories/translations/{id}");
        Assert.Equal("Translated", read.GetProperty("name").GetString());
        Assert.Equal(2, read.GetProperty("language").GetProperty("id").GetInt32());
        Assert.True(await (await client.DeleteAsync($"/api/categories/translations/{id}")).Content.ReadFromJsonAsync<bool>());
        // Once deleted, reading the translation is expected to answer 500 rather than 404.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync($"/api/categories/translations/{id}")).StatusCode);
    }

    [Fact]
    public async Task Public_registry_view_is_configured_and_read_without_a_user()
    {
        var category = await Category("Publica");
        var client = await app.SignInAsync();
        // The post answers the new view key as plain text, which the public route below takes.
        var key = await (await client.PostAsJsonAsync("/api/categories/public-view", new { categoryId = category.Id, selectedCodes = new[] { "reg:Number", "reg:Date" }, headers = new[] { "Nr", "Data" } })).Content.ReadAsStringAsync();

        // app.Client carries no sign-in, so these public routes must answer without a user.
        var view = await app.Client.GetFromJsonAsync<JsonElement>($"/api/public/categories/1/public-view/{key}");
        Assert.Equal(category.Name, view.GetProperty("registryName").GetString());
        Assert.Equal(["reg:Number", "reg:Date"], view.GetProperty("selectedCodes").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(category.Name, (await app.Client.GetFromJsonAsync<JsonElement>($"/api/public/categories/{category.Id}")).GetProperty("name").GetString());
        var withView = await client.GetFromJsonAsync<JsonElement>("/api/categories/with-public-view");
        Assert.Contains(withView.EnumerateArray(), c => c.GetProperty("id").GetInt32() == category.Id);
        // Percent widths must cover every column and add up to 100.
        var bad = await client.PostAsJsonAsync("/api/categories/public-view", new { categoryId = category.Id, selectedCodes = new[] { "reg:Number", "reg:Date" }, widths = new[] { 50, 0 } });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Lookups_list_units_and_document_types()
    {
        var client = await app.SignInAsync();
        var units = await client.GetFromJsonAsync<JsonElement>("/api/categories/units");
        Assert.Contains(units.EnumerateArray(), u => u.GetProperty("name").GetString() == "Primăria Comunei Exemplu");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/categories/document-types")).StatusCode);
        // A second account without super rights, used to check the 403.
        var notSuper = await app.SignInAsync("ana.popescu", "parola123");
        Assert.Equal(HttpStatusCode.Forbidden, (await notSuper.GetAsync("/api/categories/units")).StatusCode);
    }

    [Fact]
    public async Task Payment_fee_is_saved_listed_and_disabled()
    {
        var client = await app.SignInAsync();
        var code = "T" + Guid.NewGuid().ToString("N")[..6];
        // The random code suffix avoids clashes between runs; the post answers the new fee's id.
        var id = await (await client.PostAsJsonAsync("/api/categories/payment-fees", new { code, name = "Taxă certificat", amount = 12.5m, isActive = true })).Content.ReadFromJsonAsync<int>();
        var fees = await client.GetFromJsonAsync<JsonElement>("/api/categories/payment-fees");
        Assert.Contains(fees.EnumerateArray(), f => f.GetProperty("id").GetInt32() == id && f.GetProperty("amount").GetDecimal() == 12.5m);

        // After disabling, the fee is expected to drop out of the list, so the list shows only
        // active fees.
        Assert.True(await (await client.PostAsync($"/api/categories/payment-fees/{id}/disable", null)).Content.ReadFromJsonAsync<bool>());
        fees = await client.GetFromJsonAsync<JsonElement>("/api/categories/payment-fees");
        Assert.DoesNotContain(fees.EnumerateArray(), f => f.GetProperty("id").GetInt32() == id);
    }

    [Fact]
    public async Task Files_past_the_retention_period_are_soft_deleted()
    {
        // With a retention of 5, the file from 10 days back is expected to be past it and the one
        // from 1 day back not.
        var category = await Category("Retentie", retention: 5);
        var old = await Folder(category.Id, DateTime.Now.AddDays(-10));
        var recent = await Folder(category.Id, DateTime.Now.AddDays(-1));
        var client = await app.SignInAsync();

        // The route runs for the category it is given only; without one it is refused.
        Assert.False((await client.PostAsync("/api/categories/expired-files", null)).IsSuccessStatusCode);
        // The route answers how many files it marked; 1 means only the older file.
        Assert.Equal(1, await (await client.PostAsync($"/api/categories/expired-files?categoryId={category.Id}", null)).Content.ReadFromJsonAsync<int>());
        // Soft deletion sets DeletedDate and keeps the row.
        Assert.NotNull(await Db(db => db.DmsFilesFolders.Where(f => f.Id == old.Id).Select(f => f.DeletedDate).SingleAsync()));
        Assert.Null(await Db(db => db.DmsFilesFolders.Where(f => f.Id == recent.Id).Select(f => f.DeletedDate).SingleAsync()));
    }

    [Fact]
    public async Task Category_is_emptied_and_deleted_unless_its_register_is_used()
    {
        var category = await Category("DeGolit");
        var folder = await Folder(category.Id);
        var client = await app.SignInAsync();
        // A field is added so the category holds metadata as well as a file before it is emptied.
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/create-batch/{category.Id}", new[] { new { name = "Cod", typeId = 1 } })).Content.ReadFromJsonAsync<bool>());

        Assert.True(await (await client.PostAsync($"/api/categories/{category.Id}/empty", null)).Content.ReadFromJsonAsync<bool>());
        // Emptying removes the file row outright, unlike the retention route, which only sets
        // DeletedDate.
        Assert.False(await Db(db => db.DmsFilesFolders.AnyAsync(f => f.Id == folder.Id)));
        Assert.True(await (await client.DeleteAsync($"/api/categories/{category.Id}")).Content.ReadFromJsonAsync<bool>());
        Assert.False(await Db(db => db.DmsCategories.AnyAsync(c => c.Id == category.Id)));
        var plain = await Category("FaraDate");
        // A category with no data is removed through the hard-delete route.
        Assert.True(await (await client.DeleteAsync($"/api/categories/{plain.Id}/hard")).Content.ReadFromJsonAsync<bool>());
        Assert.False(await Db(db => db.DmsCategories.AnyAsync(c => c.Id == plain.Id)));

        var used = await Category("Folosita");
        var register = await Add(new DmsSecondaryRegister { UnitId = 1, CategoryId = used.Id, RegisterName = "R", IsActive = true });
        // A number issued under the category's secondary register marks the register as used, so
        // the plain delete must answer 400 and the category must stay.
        await Add(new DmsRegisterNumber { UnitId = 1, SecoundaryRegisterId = register.Id, Year = 2026, Number = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/categories/{used.Id}")).StatusCode);
        Assert.True(await Db(db => db.DmsCategories.AnyAsync(c => c.Id == used.Id)));
        var notSuper = await app.SignInAsync("ana.popescu", "parola123");
        Assert.Equal(HttpStatusCode.Forbidden, (await notSuper.PostAsync($"/api/categories/{used.Id}/empty", null)).StatusCode);
    }

    [Fact]
    public async Task Category_is_cloned_to_another_unit_with_its_sum_sources()
    {
        var category = await Category("Clonata");
        var a = await Field(category.Id, "A", 2);
        var b = await Field(category.Id, "B", 3);
        // Total is a type 9 field summing A and B; its source list holds their ids.
        await Field(category.Id, "Total", 9, $"[{a.Id},{b.Id}]");
        await Add(new DmsSecondaryRegister { UnitId = 1, CategoryId = category.Id, RegisterName = "R", IsActive = true });
        var client = await app.SignInAsync();

        // Clones into unit 2. The copy keeps the category name, so the checks find it by unit and
        // name.
        Assert.True(await (await client.PostAsync($"/api/categories/{category.Id}/clone/2", null)).Content.ReadFromJsonAsync<bool>());
        Assert.True(await Db(db => db.DmsSecondaryRegisters.AnyAsync(r => db.DmsCategories.Any(c => c.Id == r.CategoryId && c.UnitId == 2 && c.Name == category.Name) && r.UnitId == 2 && r.IsActive)));
        var fields = await Db(db => db.DmsExtraFields.Where(f => f.UnitId == 2 && f.Category!.Name == category.Name).ToListAsync());
        Assert.Equal(3, fields.Count);
        var total = fields.Single(f => f.Name == "Total");
        // The copy's Total must list the ids of the copied A and B, not the source ids: source
        // "[10,11]" becomes "[20,21]" if the copies got 20 and 21.
        Assert.Equal($"[{fields.Single(f => f.Name == "A").Id},{fields.Single(f => f.Name == "B").Id}]", total.DataSourceProperties);
    }

    [Fact]
    public async Task Category_info_and_standard_form_are_saved_and_shown_publicly()
    {
        var category = await Category("CuInfo");
        var client = await app.SignInAsync();
        // Json asserts success and returns the saved info, which echoes the schedule.
        var saved = await Json(await client.PutAsJsonAsync($"/api/categories/{category.Id}/info", new { categoryId = category.Id, infoText = "Program", schedule = "L-V 8-16" }));
        Assert.Equal("L-V 8-16", saved.GetProperty("schedule").GetString());

        // A multipart form with the standard form's name and, as "file", a few bytes that begin
        // like a PDF.
        var form = new MultipartFormDataContent { { new StringContent("Cerere tip"), "name" }, { new ByteArrayContent("%PDF-1.4 cerere"u8.ToArray()), "file", "cerere.pdf" } };
        var added = await Json(await client.PostAsync($"/api/categories/{category.Id}/standard-forms", form));
        Assert.Equal("Cerere tip", added.GetProperty("name").GetString());
        // The info text is read back without sign-in through the public route.
        var info = await app.Client.GetFromJsonAsync<JsonElement>($"/api/public/categories/{category.Id}/info");
        Assert.Equal("Program", info.GetProperty("infoText").GetString());
    }

    [Fact]
    public async Task Fields_are_defined_listed_and_their_type_converted()
    {
        var category = await Category("CuMetadate");
        var client = await app.SignInAsync();
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/create-batch/{category.Id}", new[] { new { name = "Cod", typeId = 1 } })).Content.ReadFromJsonAsync<bool>());
        // A soft-deleted field of the category is not listed.
        await Add(new DmsExtraField { UnitId = 1, CategoryId = category.Id, Name = "Sters", TypeCode = 1, IsDeleted = true });
        var listed = await client.GetFromJsonAsync<JsonElement>($"/api/extrafields/by-category/{category.Id}");
        var field = listed.EnumerateArray().Single();
        Assert.Equal("Cod", field.GetProperty("name").GetString());
        var id = field.GetProperty("id").GetInt32();
        // Fields created together without an order are numbered one after another.
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/create-batch/{category.Id}", new[] { new { name = "An", typeId = 1 }, new { name = "Luna", typeId = 1 } })).Content.ReadFromJsonAsync<bool>());
        var ordered = await client.GetFromJsonAsync<JsonElement>($"/api/extrafields/for-category?categoryId={category.Id}");
        Assert.Equal([1, 2, 3], ordered.EnumerateArray().Select(f => f.GetProperty("displayOrder").GetInt32()));

        var folder = await Folder(category.Id);
        var value = await Add(new DmsExtraFieldValue { UnitId = 1, ExtraFieldId = id, FileFolderId = folder.Id, StringValue = "12" });
        // Two values of the text field Cod: "12" can become an integer and "abc" cannot.
        var other = await Add(new DmsExtraFieldValue { UnitId = 1, ExtraFieldId = id, FileFolderId = (await Folder(category.Id)).Id, StringValue = "abc" });
        // Builds the update that turns Cod into typeCode 2, an integer. clear decides whether
        // values that cannot convert are dropped or block the change.
        object Change(bool clear) => new { id, name = "Cod", typeCode = 2, category = new { id = category.Id }, valueList = Array.Empty<string>(), clearIncompatibleValues = clear };

        // "abc" is no integer: the change is refused and nothing is stored.
        Assert.False((await client.PostAsJsonAsync("/api/extrafields/update", Change(false))).IsSuccessStatusCode);
        // TypeCode is still 1 after the refused change.
        Assert.Equal(1, await Db(db => db.DmsExtraFields.Where(f => f.Id == id).Select(f => f.TypeCode).SingleAsync()));
        // With clearing on, "12" moves to IntValue with StringValue emptied, and "abc" ends with
        // no IntValue.
        Assert.True(await (await client.PostAsJsonAsync("/api/extrafields/update", Change(true))).Content.ReadFromJsonAsync<bool>());
        var values = await Db(db => db.DmsExtraFieldValues.Where(v => v.ExtraFieldId == id && v.UnitId == 1).ToDictionaryAsync(v => v.Id));
        Assert.Equal(12, values[value.Id].IntValue);
        Assert.Null(values[value.Id].StringValue);
        Assert.Null(values[other.Id].IntValue);

        // The batch pair: values of a folder saved with their fields, then listed.
        var batchSaved = await client.PostAsJsonAsync($"/api/extrafields/values-batch/{folder.Id}", new[] { new { name = "Nr. dosar", typeId = 1, value = "D-7" } });
        Assert.True(await batchSaved.Content.ReadFromJsonAsync<bool>());
        var batch = await client.GetFromJsonAsync<JsonElement>($"/api/extrafields/values-batch/{folder.Id}");
        Assert.Contains(batch.EnumerateArray(), v => v.GetProperty("name").GetString() == "Nr. dosar" && v.GetProperty("value").GetString() == "D-7");
        // Saving the listed value back edits it instead of adding a second field.
        var fieldId = batch.EnumerateArray().Single(v => v.GetProperty("name").GetString() == "Nr. dosar").GetProperty("extraFieldId").GetInt32();
        // Passing extraFieldId makes the save edit that field's value, so the list then holds only
        // D-8.
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/values-batch/{folder.Id}", new[] { new { extraFieldId = fieldId, name = "Nr. dosar", typeId = 1, value = "D-8" } })).Content.ReadFromJsonAsync<bool>());
        batch = await client.GetFromJsonAsync<JsonElement>($"/api/extrafields/values-batch/{folder.Id}");
        Assert.Equal(["D-8"], batch.EnumerateArray().Where(v => v.GetProperty("name").GetString() == "Nr. dosar").Select(v => v.GetProperty("value").GetString()));
        // A value for a category field with none in this folder yet goes to that field, under the unit, so a later sync edits it.
        var an = ordered.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "An").GetProperty("extraFieldId").GetInt32();
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/values-batch/{folder.Id}", new[] { new { extraFieldId = an, name = "An", typeId = 1, value = "2024" } })).Content.ReadFromJsonAsync<bool>());
        // sync-values sets the same field by id, and the check below expects one An entry still
        // under that id.
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/sync-values/{folder.Id}", new[] { new { extraFieldId = an, stringValue = "2025" } })).Content.ReadFromJsonAsync<bool>());
        batch = await client.GetFromJsonAsync<JsonElement>($"/api/extrafields/values-batch/{folder.Id}");
        Assert.Equal([an], batch.EnumerateArray().Where(v => v.GetProperty("name").GetString() == "An").Select(v => v.GetProperty("extraFieldId").GetInt32()));
        // A batch with search options fills the category's columns up to three, after the column it already has.
        await Db(db => db.DmsExtraFields.Where(f => f.Id == id).ExecuteUpdateAsync(s => s.SetProperty(f => f.ShowAsColumnInTable, true).SetProperty(f => f.AdvancedFilterOrder, 0)));
        // The expected orders [0, 1, 2] mean the route turns two more category fields into columns
        // after Cod's 0, reaching three in all.
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/values-batch/{folder.Id}", new[] { new { name = "Cautare", typeId = 1, value = "x", showInAdvancedSearch = true } })).Content.ReadFromJsonAsync<bool>());
        // "?? -1" turns a missing order into -1 so a field shown as a column without an order
        // would break the comparison.
        Assert.Equal([0, 1, 2], await Db(db => db.DmsExtraFields.Where(f => f.CategoryId == category.Id && f.ShowAsColumnInTable).OrderBy(f => f.AdvancedFilterOrder).Select(f => f.AdvancedFilterOrder ?? -1).ToListAsync()));
        // Cod is not a sum source, so deleting it answers true.
        Assert.True(await (await client.DeleteAsync($"/api/extrafields/{id}")).Content.ReadFromJsonAsync<bool>());
    }

    [Fact]
    public async Task Saved_values_recalculate_the_sum_field()
    {
        var category = await Category("Suma");
        var a = await Field(category.Id, "A", 2);
        var b = await Field(category.Id, "B", 3);
        // Total sums A (type 2) and B (type 3).
        var total = await Field(category.Id, "Total", 9, $"[{a.Id},{b.Id}]");
        var folder = await Folder(category.Id);
        var client = await app.SignInAsync();

        // The 999 posted for Total is expected to be ignored: the stored total is recomputed as 2
        // + 3.5 = 5.5.
        var saved = await client.PostAsJsonAsync($"/api/extrafields/values/{folder.Id}", new[] { new { id = a.Id, typeCode = 2, value = "2" }, new { id = b.Id, typeCode = 3, value = "3.5" }, new { id = total.Id, typeCode = 9, value = "999" } });
        Assert.True(await saved.Content.ReadFromJsonAsync<bool>());
        // SingleAsync throws if the folder has no Total value or more than one.
        Task<decimal?> Total() => Db(db => db.DmsExtraFieldValues.Where(v => v.ExtraFieldId == total.Id && v.FileFolderId == folder.Id).Select(v => v.NumberValue).SingleAsync());
        Assert.Equal(5.5m, await Total());

        // Setting B to 1.5 through the workflow route recalculates the total to 2 + 1.5 = 3.5.
        var workflow = await client.PostAsJsonAsync($"/api/extrafields/workflow-values/{folder.Id}", new[] { new { id = b.Id, extraFieldTypeCode = 3, value = "1.5" } });
        Assert.True(await workflow.Content.ReadFromJsonAsync<bool>());
        Assert.Equal(3.5m, await Total());
        // Syncing A to 4 gives 4 + 1.5 = 5.5.
        var synced = await client.PostAsJsonAsync($"/api/extrafields/sync-values/{folder.Id}", new[] { new { extraFieldId = a.Id, intValue = 4 } });
        Assert.True(await synced.Content.ReadFromJsonAsync<bool>());
        Assert.Equal(5.5m, await Total());
    }

    [Fact] // a Sum adds only numeric fields of its category, and its sources cannot be deleted
    public async Task Sum_sources_must_be_numeric_and_stay_while_summed()
    {
        var category = await Category("SumaReguli");
        var a = await Field(category.Id, "A", 2);
        var text = await Field(category.Id, "Text", 1);
        var total = await Field(category.Id, "Total", 9, $"[{a.Id}]");
        var client = await app.SignInAsync();

        // Adding the text field to Total's sources is refused with 400.
        var badSource = await client.PostAsJsonAsync("/api/extrafields/update", new { id = total.Id, name = "Total", typeCode = 9, category = new { id = category.Id }, dataSourceProperties = $"[{a.Id},{text.Id}]", valueList = Array.Empty<string>() });
        Assert.Equal(HttpStatusCode.BadRequest, badSource.StatusCode);
        // A is still summed by Total, so deleting it answers 400; Text is not a source, so it can
        // be deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/extrafields/{a.Id}")).StatusCode);
        Assert.True(await (await client.DeleteAsync($"/api/extrafields/{text.Id}")).Content.ReadFromJsonAsync<bool>());
    }

    [Fact]
    public async Task Metadata_is_copied_to_a_category_of_another_unit()
    {
        var source = await Category("Sursa");
        var target = await Category("Tinta", unit: 2);
        var amount = await Field(source.Id, "Valoare", 3);
        await Field(source.Id, "Total", 9, $"[{amount.Id}]");
        var client = await app.SignInAsync();

        // Copies the fields of the unit 1 source category into the unit 2 target.
        var copied = await client.PostAsJsonAsync("/api/extrafields/initialize", new { sourceUnitId = 1, sourceCategoryId = source.Id, targetUnitId = 2, targetCategoryId = target.Id });
        Assert.True(await copied.Content.ReadFromJsonAsync<bool>());
        var copies = await Db(db => db.DmsExtraFields.Where(f => f.CategoryId == target.Id && f.UnitId == 2).ToDictionaryAsync(f => f.Name!));
        Assert.Equal(["Total", "Valoare"], copies.Keys.Order());
        // The copied Total must point at the copied Valoare's id, not the source's.
        Assert.Equal($"[{copies["Valoare"].Id}]", copies["Total"].DataSourceProperties);
    }

    [Fact]
    public async Task Data_source_field_options_come_from_the_directory()
    {
        var client = await app.SignInAsync();
        // The search is in lower case while every returned name must contain it with a capital
        // first letter, so the lookup ignores case.
        var persons = await client.GetFromJsonAsync<JsonElement>("/api/extrafields/lookup/1?search=popescu");
        Assert.Contains("Ana Popescu", persons.EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        Assert.All(persons.EnumerateArray(), p => Assert.Contains("Popescu", p.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Field_value_is_read_from_its_configured_api()
    {
        var category = await Category("CuApi");
        // An API-driven field: a GET to the stub hosts' unit-details route, with ApiResponsePath
        // naming the property of the answer to return.
        var field = await Add(new DmsExtraField { UnitId = 1, CategoryId = category.Id, Name = "Stocare", TypeCode = 1, IsApiDriven = true, ApiMethod = "GET",
            ApiUrl = app.HostsAddress.TrimEnd('/') + "/api/UnitDetails/GetByUnitKey/unit-primaria-exemplu", ApiResponsePath = "fileStorageProvider" });
        var client = await app.SignInAsync();
        var value = await client.PostAsJsonAsync("/api/extrafields/resolve-api", new { extraFieldId = field.Id, categoryId = category.Id });
        // The resolved value comes back as plain text, here the storage provider in the stub's
        // answer.
        Assert.Equal("Azure", await value.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Daily_date_alert_is_mailed_to_the_file_owner()
    {
        var category = await Category("CuAlerta");
        // A date field (type 4) that alerts by email two days ahead.
        var field = await Add(new DmsExtraField { UnitId = 1, CategoryId = category.Id, Name = "Scadență", TypeCode = 4, AlertEnabled = true, AlertDaysBefore = 2, AlertChannels = "email" });
        // userId 2 makes that user the file's owner and so the alert's recipient.
        var folder = await Folder(category.Id, userId: 2);
        var client = await app.SignInAsync();
        // A due date two days from today meets AlertDaysBefore = 2, so the daily run should send
        // it.
        var due = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
        Assert.True(await (await client.PostAsJsonAsync($"/api/extrafields/values/{folder.Id}", new[] { new { id = field.Id, typeCode = 4, value = due } })).Content.ReadFromJsonAsync<bool>());

        Assert.True(await (await client.PostAsync("/api/extrafields/daily-alerts", null)).Content.ReadFromJsonAsync<bool>());
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        // Reads what the stub mail host recorded for the owner's address.
        var sent = await hosts.GetStringAsync("/v3/mail/send?to=ana.popescu@primaria.example");
        Assert.Contains("Scadență", sent);
        // Once sent, no pending alert row is left for the folder.
        Assert.False(await Db(db => db.DmsExtraFieldPendingAlerts.AnyAsync(a => a.FileFolderId == folder.Id)));
    }

    [Fact]
    public async Task Table_metadata_is_written_into_a_docx_at_its_marker()
    {
        // The docx holds "Lista: <<Produse>>". The form names the table Produse and passes its
        // rows as JSON.
        var response = await (await app.SignInAsync()).PostAsync("/api/extrafields/insert-table", Docx("Lista: <<Produse>>", """[{"Produs":"Mere","Cantitate":"1234.50","Data":"2024-03-05"}]"""));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var result = WordprocessingDocument.Open(new MemoryStream(await response.Content.ReadAsByteArrayAsync()), false);
        var body = result.MainDocumentPart!.Document!.Body!;
        var rows = body.Descendants<TableRow>().Select(r => r.Descendants<Text>().Select(t => t.Text).ToArray()).ToList();
        Assert.Equal(["Produs", "Cantitate", "Data"], rows[0]);
        // Expected cell formats: 1234.50 becomes 1234,5 with a comma and no trailing zero, and the
        // ISO date becomes day.month.year.
        Assert.Equal(["Mere", "1234,5", "05.03.2024"], rows[1]);
        // The marker is replaced, so no "<<" is left in the text.
        Assert.DoesNotContain("<<", body.InnerText);
    }

    [Fact] // a cell that does not fit its column's type is refused
    public async Task Table_value_not_matching_its_columns_is_refused()
    {
        // "multe" cannot be read as the decimal Cantitate, so the route answers 400.
        var response = await (await app.SignInAsync()).PostAsync("/api/extrafields/insert-table", Docx("<<Produse>>", """[{"Cantitate":"multe"}]"""));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    static MultipartFormDataContent Docx(string text, string value)
    {
        var stream = new MemoryStream();
        // The document must be disposed before ToArray so its parts are written into the stream.
        using (var doc = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        // Form fields: the file, the marker's name, the rows as JSON and the Columns
        // configuration.
        return new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "file", "a.docx" },
            { new StringContent("Produse"), "name" }, { new StringContent(value), "value" }, { new StringContent(Columns), "configuration" } };
    }

    [Fact]
    public async Task Perspective_is_made_listed_and_its_files_read_as_a_tree()
    {
        var category = await Category("Perspectiva");
        var root = await Add(new DmsFilesFolder { UnitId = 1, Name = "Dosare", IsFolder = true, UserId = 1 });
        // A current-version file of the category under a root folder, both owned by user 1.
        var file = await Add(new DmsFilesFolder { UnitId = 1, ParentId = root.Id, CategoryId = category.Id, Name = "contract.pdf", IsFolder = false, IsCurrentVersion = true, UserId = 1 });
        var client = await app.SignInAsync();

        // systemId points the perspective at the root folder; Json asserts success and returns the
        // new perspective with its id.
        var made = await Json(await client.PostAsJsonAsync("/api/perspectives", new { name = "Contracte", systemId = root.Id }));
        var id = made.GetProperty("id").GetInt32();
        var listed = await client.GetFromJsonAsync<JsonElement>("/api/perspectives");
        Assert.Contains(listed.EnumerateArray(), p => p.GetProperty("id").GetInt32() == id);
        var tree = await client.GetFromJsonAsync<JsonElement>($"/api/perspectives/{id}/tree");
        // The tree has one node per category, holding that category's files as items.
        var node = tree.EnumerateArray().Single(n => n.GetProperty("categoryId").GetInt32() == category.Id);
        Assert.Equal(category.Name, node.GetProperty("name").GetString());
        Assert.Equal([file.Id], node.GetProperty("items").EnumerateArray().Select(f => f.GetProperty("id").GetInt32()));
        var flat = await client.GetFromJsonAsync<JsonElement>($"/api/perspectives/{id}/files");
        Assert.Contains(flat.EnumerateArray(), f => f.GetProperty("id").GetInt32() == file.Id);

        await Json(await client.PutAsJsonAsync($"/api/perspectives/{id}", new { name = "Contracte 2026", systemId = root.Id }));
        Assert.Equal("Contracte 2026", (await client.GetFromJsonAsync<JsonElement>($"/api/perspectives/{id}")).GetProperty("name").GetString());
        var notAdmin = await app.SignInAsync("ana.popescu", "parola123");
        // With no rights on the file, the second account cannot create perspectives, sees no
        // files, and is not shown the perspective.
        Assert.Equal(HttpStatusCode.Forbidden, (await notAdmin.PostAsJsonAsync("/api/perspectives", new { name = "X" })).StatusCode);
        Assert.Empty((await notAdmin.GetFromJsonAsync<JsonElement>($"/api/perspectives/{id}/files")).EnumerateArray());
        Assert.DoesNotContain((await notAdmin.GetFromJsonAsync<JsonElement>("/api/perspectives")).EnumerateArray(), p => p.GetProperty("id").GetInt32() == id);
        // A right of her group (1, Secretariat) on the file brings ana.popescu the system's perspective.
        await Add(new DmsFilesPermission { FileFolderId = file.Id, GroupId = 1, CanPreview = true });
        Assert.Contains((await notAdmin.GetFromJsonAsync<JsonElement>("/api/perspectives")).EnumerateArray(), p => p.GetProperty("id").GetInt32() == id);
        // A preview right alone leaves canDownload false in that account's file list.
        Assert.False((await notAdmin.GetFromJsonAsync<JsonElement>($"/api/perspectives/{id}/files")).EnumerateArray().Single(f => f.GetProperty("id").GetInt32() == file.Id).GetProperty("canDownload").GetBoolean());
        Assert.True(await (await client.DeleteAsync($"/api/perspectives/{id}")).Content.ReadFromJsonAsync<bool>());
    }

    [Fact]
    public async Task Unit_storage_is_read_from_the_authenticator_by_the_unit_key()
    {
        var client = await app.SignInAsync();

        // The stub authenticator answers local false and root /mnt/dms for unit 1; unit 99 is
        // refused with 400.
        var azure = await client.GetFromJsonAsync<JsonElement>("/api/categories/unit-storage/1");
        Assert.False(azure.GetProperty("local").GetBoolean());
        Assert.Equal("/mnt/dms", azure.GetProperty("root").GetString());
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/categories/unit-storage/2")).GetProperty("local").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/categories/unit-storage/99")).StatusCode);
    }

    [Fact] // nothing calls the converter, so it has no endpoint
    public void Any_json_value_is_read_as_text()
    {
        // The converter reads each JSON value as its raw text: the array and 1.10 keep their
        // source form, true becomes "true", and null stays null.
        var options = new JsonSerializerOptions { Converters = { new AnyToStringConverter() } };
        var values = JsonSerializer.Deserialize<Dictionary<string, string?>>("""{"a":[1,2],"b":1.10,"c":true,"d":null,"e":"x"}""", options)!;
        Assert.Equal(["[1,2]", "1.10", "true", null, "x"], values.Values);
    }
}
