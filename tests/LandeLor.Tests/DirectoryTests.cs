using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LandeLor.Authenticator;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class DirectoryTests(AppFixture app)
{
    private async Task AddLocalAsync(params object[] rows)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DmsAuthViewsContext>();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    private static async Task<int> SaveAsync(HttpClient client, string list, object value)
    {
        var response = await client.PostAsJsonAsync($"/api/directory/{list}", value);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<int>();
    }

    private HttpClient Server(HttpClient client) =>
        new() { BaseAddress = new Uri(app.HostsAddress), DefaultRequestHeaders = { Authorization = client.DefaultRequestHeaders.Authorization } };

    [Fact]
    public async Task Reads_merge_the_servers_persons_with_the_local_views()
    {
        var client = await app.SignInAsync();
        var id = await SaveAsync(client, "persons", new { firstName = "Elena", lastName = "Merge" });
        await AddLocalAsync(new DirectoryPerson { Id = id, UnitId = 1, IsActive = false, PaperId = 7 },
            new DirectoryPerson { Id = 900000 + id, UnitId = 1, FirstName = "Doar", LastName = "Local" });

        var persons = (await client.GetFromJsonAsync<List<DirectoryPerson>>("/api/directory/persons?unitId=1"))!;
        var merged = persons.Single(p => p.Id == id);
        Assert.Equal(("Merge", false, 7), (merged.LastName, merged.IsActive, merged.PaperId));
        Assert.Contains(persons, p => p.LastName == "Local");
        Assert.Contains((await client.GetFromJsonAsync<List<DirectoryUser>>("/api/directory/users"))!, u => u.UserName == "ana.popescu");
    }

    [Fact]
    public async Task Reads_fall_back_to_the_local_views_when_the_server_answers_403()
    {
        // Unit 3 is inactive: the sign-in server refuses its directory with 403.
        await AddLocalAsync(new DirectoryPerson { Id = 800003, UnitId = 3, FirstName = "Din", LastName = "View" });
        var persons = (await (await app.SignInAsync()).GetFromJsonAsync<List<DirectoryPerson>>("/api/directory/persons?unitId=3"))!;
        Assert.Contains(persons, p => p.LastName == "View");
        Assert.DoesNotContain(persons, p => p.LastName == "Marin");
    }

    [Fact]
    public async Task Unit_info_comes_from_the_server_an_unknown_unit_is_not_found_another_unit_is_refused()
    {
        var admin = await app.SignInAsync();
        var info = await admin.GetFromJsonAsync<JsonElement>("/api/directory/unit-info?unitId=1");
        Assert.Equal("Primăria Comunei Exemplu", info.GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/directory/unit-info?unitId=999")).StatusCode);
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.GetAsync("/api/directory/unit-info?unitId=2")).StatusCode);
    }

    [Fact]
    public async Task Persons_and_addresses_are_saved_through_the_server_companies_locally()
    {
        var client = await app.SignInAsync();
        var person = await SaveAsync(client, "persons", new { firstName = "Radu", lastName = "Server" });
        var address = await SaveAsync(client, "addresses", new { settlement = "Dej", street = "Str. Server" });
        var company = await SaveAsync(client, "companies", new { name = "SC Local SRL", cif = "RO42" });

        using var server = Server(client);
        Assert.Equal("Server", (await server.GetFromJsonAsync<JsonElement>($"/api/Person/get-person/{person}")).GetProperty("lastName").GetString());
        Assert.Equal("Str. Server", (await server.GetFromJsonAsync<JsonElement>($"/api/Address/get-address/{address}")).GetProperty("street").GetString());
        Assert.Contains((await client.GetFromJsonAsync<List<DirectoryCompany>>("/api/directory/companies"))!, c => c.Id == company && c.Cif == "RO42");
    }

    [Fact]
    public async Task A_person_with_a_local_only_field_is_saved_locally_not_on_the_server()
    {
        var client = await app.SignInAsync();
        var id = await SaveAsync(client, "persons", new { firstName = "Ion", lastName = "Inactiv", isActive = false });

        using var scope = app.Factory.Services.CreateScope();
        Assert.Equal("Inactiv", scope.ServiceProvider.GetRequiredService<DmsAuthViewsContext>().Find<DirectoryPerson>(id)?.LastName);
        using var server = Server(client);
        Assert.DoesNotContain((await server.GetFromJsonAsync<List<JsonElement>>("/api/Person/get-all-persons"))!, p => p.GetProperty("lastName").GetString() == "Inactiv");
    }

    [Fact]
    public async Task A_company_contact_needs_a_company_and_a_person_of_the_unit()
    {
        var client = await app.SignInAsync();
        var company = await SaveAsync(client, "companies", new { name = "SC Contact SRL" });
        await AddLocalAsync(new DirectoryPerson { Id = 700001, UnitId = 1, FirstName = "Contact" });

        Assert.True(await SaveAsync(client, "company-contacts", new { companyId = company, personId = 700001 }) > 0);
        var refused = await client.PostAsJsonAsync("/api/directory/company-contacts", new { companyId = company, personId = 800003 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task A_petitioner_resolves_to_its_contact_or_its_representatives()
    {
        var client = await app.SignInAsync();
        var company = await SaveAsync(client, "companies", new { name = "SC Petent SRL", emailAddress = "petent@ex.ro" });
        var person = await SaveAsync(client, "persons", new { firstName = "Maria", lastName = "Reprezentant" });

        var contact = await client.GetFromJsonAsync<JsonElement>($"/api/directory/petent?type=company&id={company}");
        Assert.Equal("petent@ex.ro", contact.GetProperty("email").GetString());
        contact = await client.GetFromJsonAsync<JsonElement>($"/api/directory/petent?type=company&id={company}&representativeId={person}");
        Assert.Equal("Maria Reprezentant", contact.GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/directory/petent?type=person&id=987654")).StatusCode);
    }

    [Fact]
    public async Task A_petitioner_choice_gets_its_type_inferred_and_a_person_no_representative()
    {
        var client = await app.SignInAsync();
        await AddLocalAsync(new DirectoryPerson { Id = 600001, UnitId = 1, FirstName = "Petent", LastName = "Fizic" });

        var data = await (await client.PostAsJsonAsync("/api/directory/petent/validate", new { petentId = 600001 })).Content.ReadFromJsonAsync<PetentDataDTO>();
        Assert.Equal("person", data!.PetentType);
        var refused = await client.PostAsJsonAsync("/api/directory/petent/validate", new { petentId = 600001, petentRepresentativeId = 600001 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
