/*
 * Tests the directory API, whose reads and writes go either to the sign-in server at
 * app.HostsAddress or to the local views in DmsAuthViewsContext, both backed by the same database.
 * AddLocalAsync writes rows directly through a DI scope, SaveAsync posts to /api/directory/{list}
 * and returns the new or updated id, and Server opens a client on the hosts with the caller's
 * bearer token to read back what the server stored. The tests cover where each kind of record is
 * saved, the fallback to local views on 403, unit access, and how petitioners and their
 * representatives resolve.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LandeLor.Authenticator;
using Microsoft.Extensions.DependencyInjection;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class DirectoryTests(AppFixture app)
{
    /// <summary>
    /// Accepts entities of any type the context maps; they are saved in a scope disposed before
    /// returning.
    /// </summary>
    private async Task AddLocalAsync(params object[] rows)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DmsAuthViewsContext>();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Requires exactly 200 OK and a bare integer body, the id of the saved record.
    /// </summary>
    private static async Task<int> SaveAsync(HttpClient client, string list, object value)
    {
        var response = await client.PostAsJsonAsync($"/api/directory/{list}", value);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<int>();
    }

    /// <summary>
    /// Copies the program client's Authorization header, so the hosts see the same signed-in user;
    /// the caller disposes the new client.
    /// </summary>
    private HttpClient Server(HttpClient client) =>
        new() { BaseAddress = new Uri(app.HostsAddress), DefaultRequestHeaders = { Authorization = client.DefaultRequestHeaders.Authorization } };

    [Fact] // The sign-in server and the local views are one store: one id names one record.
    public async Task Persons_saved_on_the_server_and_locally_share_one_store_and_its_ids()
    {
        var client = await app.SignInAsync();
        var server = await SaveAsync(client, "persons", new { firstName = "Elena", lastName = "Server" });
        // A local-only field (IsActive) takes the save past the server, into the same table.
        var local = await SaveAsync(client, "persons", new { firstName = "Ion", lastName = "Inactiv", isActive = false });
        // The two save paths hand out different ids from the one store.
        Assert.NotEqual(server, local);
        // Sending an existing id updates that record and returns the same id.
        Assert.Equal(server, await SaveAsync(client, "persons", new { id = server, firstName = "Elena", lastName = "Editata" }));

        var persons = (await client.GetFromJsonAsync<List<DirectoryPerson>>("/api/directory/persons?unitId=1"))!;
        // No id appears twice in unit 1, even though rows come from both the server and the views.
        Assert.Equal(persons.Count, persons.DistinctBy(p => p.Id).Count());
        Assert.Equal(("Popescu", "Editata", "Inactiv", false),
            (persons.Single(p => p.Id == 2).LastName, persons.Single(p => p.Id == server).LastName, persons.Single(p => p.Id == local).LastName, persons.Single(p => p.Id == local).IsActive));
        Assert.Contains((await client.GetFromJsonAsync<List<DirectoryUser>>("/api/directory/users"))!, u => u.UserName == "ana.popescu");
    }

    [Fact]
    public async Task Reads_fall_back_to_the_local_views_when_the_server_answers_403()
    {
        // Unit 3 is inactive: the sign-in server refuses its directory with 403; the views hold its persons.
        var persons = (await (await app.SignInAsync()).GetFromJsonAsync<List<DirectoryPerson>>("/api/directory/persons?unitId=3"))!;
        // Unit 3's person is still listed, which shows the read fell back to the local views.
        Assert.Equal("Marin", Assert.Single(persons, p => p.UnitId == 3).LastName);
    }

    [Fact]
    public async Task Unit_info_comes_from_the_server_an_unknown_unit_is_not_found_another_unit_is_refused()
    {
        var admin = await app.SignInAsync();
        var info = await admin.GetFromJsonAsync<JsonElement>("/api/directory/unit-info?unitId=1");
        Assert.Equal("Primăria Comunei Exemplu", info.GetProperty("name").GetString());
        // An unknown unit gives 404 rather than an empty object.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/directory/unit-info?unitId=999")).StatusCode);
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        // A non-admin user asking for unit 2's info is refused with 403.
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
        // Person and address ids returned by the program are the ids the hosts server stores them
        // under.
        Assert.Equal("Server", (await server.GetFromJsonAsync<JsonElement>($"/api/Person/get-person/{person}")).GetProperty("lastName").GetString());
        Assert.Equal("Str. Server", (await server.GetFromJsonAsync<JsonElement>($"/api/Address/get-address/{address}")).GetProperty("street").GetString());
        // The company shows up in the program's local list with its CIF.
        Assert.Contains((await client.GetFromJsonAsync<List<DirectoryCompany>>("/api/directory/companies"))!, c => c.Id == company && c.Cif == "RO42");
    }

    [Fact]
    public async Task A_company_contact_needs_a_company_and_a_person_of_the_unit()
    {
        var client = await app.SignInAsync();
        var company = await SaveAsync(client, "companies", new { name = "SC Contact SRL" });

        // Person 2 is the server's (seed); person 4 is of unit 3.
        Assert.True(await SaveAsync(client, "company-contacts", new { companyId = company, personId = 2 }) > 0);
        // Person 4 belongs to unit 3, so linking it to this company is refused with 400.
        var refused = await client.PostAsJsonAsync("/api/directory/company-contacts", new { companyId = company, personId = 4 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task A_petitioner_resolves_to_its_contact_or_its_representatives()
    {
        var client = await app.SignInAsync();
        var company = await SaveAsync(client, "companies", new { name = "SC Petent SRL", emailAddress = "petent@ex.ro" });
        var person = await SaveAsync(client, "persons", new { firstName = "Maria", lastName = "Reprezentant" });

        // With no representative given, the company petitioner resolves to the company's own
        // e-mail.
        var contact = await client.GetFromJsonAsync<JsonElement>($"/api/directory/petent?type=company&id={company}");
        Assert.Equal("petent@ex.ro", contact.GetProperty("email").GetString());
        // With a representative, the name is that person's first and last name, e.g. "Maria
        // Reprezentant".
        contact = await client.GetFromJsonAsync<JsonElement>($"/api/directory/petent?type=company&id={company}&representativeId={person}");
        Assert.Equal("Maria Reprezentant", contact.GetProperty("name").GetString());
        // An unknown person id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/directory/petent?type=person&id=987654")).StatusCode);
    }

    [Fact]
    public async Task A_petitioner_choice_gets_its_type_inferred_and_a_person_no_representative()
    {
        var client = await app.SignInAsync();
        // A person written only to the local views, under a fixed id.
        await AddLocalAsync(new DirectoryPerson { Id = 600001, UnitId = 1, FirstName = "Petent", LastName = "Fizic" });

        // Only an id is sent, and the type is found to be "person".
        var data = await (await client.PostAsJsonAsync("/api/directory/petent/validate", new { petentId = 600001 })).Content.ReadFromJsonAsync<PetentDataDTO>();
        Assert.Equal("person", data!.PetentType);
        // A person petitioner cannot have a representative, even itself, so this is refused with
        // 400.
        var refused = await client.PostAsJsonAsync("/api/directory/petent/validate", new { petentId = 600001, petentRepresentativeId = 600001 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
