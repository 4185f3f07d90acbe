// Stand-in for the maker's sign-in (authenticator) server, which cannot be had here: login and
// bearer tokens, who a token belongs to, and the directory the program reads and writes through
// its PelvavioAuthServiceClient (persons, addresses, users, unit names, unit storage details).
// Its directory (units, companies, users, persons, addresses, departments, groups, languages) lives
// in the program's database (DirectoryDb), filled from signin-seed.json; adds and edits land there.
// Passwords and unit storage details are the server's own, from the seed; tokens stay in memory.
// Until the program has created its tables, the directory routes answer 503. The unit of a directory call is the program's "unitId" header (else
// the unitId query value, else the caller's own unit); another unit than the caller's own is
// refused with 403 unless the caller is super admin, and so is any call for an inactive unit.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class SignInHost
{
    public const string SeedFileName = "signin-seed.json";

    public static JsonObject LoadSeed() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, SeedFileName))) as JsonObject ?? new JsonObject();

    public static IEndpointRouteBuilder MapSignInHost(this IEndpointRouteBuilder app, DirectoryDb directory, JsonObject seed)
    {
        var store = new SignInStore(directory, seed);
        var api = app.MapGroup("/api").WithDirectory(directory);

        api.MapPost("/Auth/login", (LoginRequest body) =>
        {
            lock (store.Gate)
            {
                var user = store.Users.FirstOrDefault(u =>
                    string.Equals(Str(u["userName"]), body.UserName?.Trim(), StringComparison.OrdinalIgnoreCase)
                    && store.Password(u) == body.Password
                    && Bool(u["isActive"]));
                if (user is null)
                    return Results.Json(new { message = "Utilizator sau parolă greșită." }, statusCode: StatusCodes.Status401Unauthorized);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                store.Tokens[token] = Int(user["id"])!.Value;
                return Results.Ok(new { token, userId = Int(user["id"]), unitId = Int(user["unitId"]) });
            }
        });

        api.MapGet("/Auth/me", (HttpRequest request) =>
        {
            lock (store.Gate)
            {
                var user = store.CurrentUser(request);
                return user is null ? Results.Unauthorized() : Results.Json(store.PublicUser(user));
            }
        });

        // ── Persons ──────────────────────────────────────────────
        api.MapGet("/Person/get-all-persons", (HttpRequest request) => store.InUnit(request, (_, unit) =>
            Results.Json(new JsonArray(store.Persons.Where(p => Int(p["unitId"]) == unit).Select(p => (JsonNode?)p.DeepClone()).ToArray()))));

        api.MapGet("/Person/get-person/{id:int}", (HttpRequest request, int id) => store.InUnit(request, (_, unit) =>
            store.Persons.FirstOrDefault(p => Int(p["id"]) == id && Int(p["unitId"]) == unit) is { } person
                ? Results.Json(person.DeepClone())
                : Results.NotFound()));

        api.MapPost("/Person/add-person", (HttpRequest request, JsonObject body) => store.InUnit(request, (_, unit) =>
        {
            var person = Normalize(body);
            if (string.IsNullOrWhiteSpace(Str(person["firstName"])) && string.IsNullOrWhiteSpace(Str(person["lastName"])))
                return Detail(true, "Numele persoanei este obligatoriu.", 0, "INVALID");
            person.Remove("id");
            person["unitId"] = unit;
            var id = store.Db.Insert(DirectoryDb.Persons, person);
            return Detail(false, "Persoana a fost adăugată.", id, "SUCCESS");
        }));

        api.MapPut("/Person/edit-person/{id:int}", (HttpRequest request, int id, JsonObject body) => store.InUnit(request, (_, unit) =>
        {
            var person = store.Persons.FirstOrDefault(p => Int(p["id"]) == id && Int(p["unitId"]) == unit);
            if (person is null)
                return Detail(true, "Persoana nu a fost găsită în unitate.", 0, "NOT_FOUND");
            // A person stays in its unit.
            var changes = Normalize(body);
            changes.Remove("unitId");
            store.Db.Update(DirectoryDb.Persons, id, changes);
            return Detail(false, "Persoana a fost actualizată.", id, "SUCCESS");
        }));

        // ── Addresses (the client's /api/Addresses/ routes reach here rewritten) ──
        api.MapGet("/Address/get-all-addresses", (HttpRequest request) => store.Signed(request, _ =>
            Results.Json(new JsonArray(store.Addresses.Select(a => (JsonNode?)a.DeepClone()).ToArray()))));

        api.MapGet("/Address/get-address/{id:int}", (HttpRequest request, int id) => store.Signed(request, _ =>
            store.Addresses.FirstOrDefault(a => Int(a["id"]) == id) is { } address
                ? Results.Json(address.DeepClone())
                : Results.NotFound()));

        api.MapPost("/Address/add-address", (HttpRequest request, JsonObject body) => store.Signed(request, user =>
        {
            var address = Normalize(body);
            address.Remove("id");
            if (!address.Any(p => p.Key != "unitId" && !string.IsNullOrWhiteSpace(p.Value?.ToString())))
                return Detail(true, "Adresa nu are date.", 0, "INVALID");
            address["unitId"] = Int(address["unitId"]) ?? RequestedUnit(request) ?? Int(user["unitId"]);
            var id = store.Db.Insert(DirectoryDb.Addresses, address);
            return Detail(false, "Adresa a fost adăugată.", id, "SUCCESS");
        }));

        api.MapPut("/Address/edit-address/{id:int}", (HttpRequest request, int id, JsonObject body) => store.Signed(request, _ =>
        {
            var address = store.Addresses.FirstOrDefault(a => Int(a["id"]) == id);
            if (address is null)
                return Detail(true, "Adresa nu a fost găsită.", 0, "NOT_FOUND");
            var changes = Normalize(body);
            // An address keeps its unit unless the edit names one.
            if (Int(changes["unitId"]) is null) changes.Remove("unitId");
            store.Db.Update(DirectoryDb.Addresses, id, changes);
            return Detail(false, "Adresa a fost actualizată.", id, "SUCCESS");
        }));

        // ── Users ────────────────────────────────────────────────
        api.MapGet("/Users/get-all-users-not-datasource", (HttpRequest request) => store.InUnit(request, (_, unit) =>
            Results.Json(new JsonArray(store.Users.Where(u => Int(u["unitId"]) == unit).Select(u => (JsonNode?)store.PublicUser(u)).ToArray()))));

        api.MapGet("/Users/get-user-language/{id:int}", (HttpRequest request, int id) => store.Signed(request, _ =>
        {
            var user = store.Users.FirstOrDefault(u => Int(u["id"]) == id);
            if (user is null) return Results.NotFound();
            var unit = store.Units.FirstOrDefault(u => Int(u["id"]) == Int(user["unitId"]));
            return Results.Ok(new { userId = id, languageId = Int(user["languageId"]) ?? Int(unit?["languageId"]) ?? 1 });
        }));

        // ── Units ────────────────────────────────────────────────
        api.MapGet("/Unit/GetAllUnitsNames", (HttpRequest request) => store.Signed(request, user =>
        {
            var companies = store.Db.Rows(DirectoryDb.Companies);
            return Results.Json(new JsonArray(store.Units
                .Where(u => Bool(user["isSuperAdmin"]) || Int(u["id"]) == Int(user["unitId"]))
                .Select(u => (JsonNode?)new JsonObject
                {
                    ["id"] = Int(u["id"]),
                    ["companyId"] = Int(u["companyId"]),
                    ["companyName"] = Str(companies.FirstOrDefault(c => Int(c["id"]) == Int(u["companyId"]))?["name"]),
                    ["uniqueidentifier"] = Str(u["uniqueidentifier"]),
                    ["isActive"] = Bool(u["isActive"]),
                    ["languageId"] = Int(u["languageId"]),
                }).ToArray()));
        }));

        // The program asks by the unit's key, in the path and in the query; no token is sent.
        api.MapGet("/UnitDetails/GetByUnitKey/{key?}", (string? key, HttpRequest request) =>
        {
            key ??= request.Query["key"].ToString();
            lock (store.Gate)
            {
                var unit = store.Units.FirstOrDefault(u => string.Equals(Str(u["uniqueidentifier"]), key, StringComparison.Ordinal));
                if (unit is null) return Results.NotFound(new { message = $"Unitatea cu cheia '{key}' nu există." });
                unit = store.SeedUnit(Int(unit["id"])) ?? unit;
                var provider = Str(unit["fileStorageProvider"]);
                return Results.Ok(new
                {
                    id = string.IsNullOrWhiteSpace(provider) ? 0 : Int(unit["storageSettingId"]) ?? 0,
                    unitId = Int(unit["id"]),
                    fileStorageProvider = provider,
                });
            }
        });

        return app;
    }

    public sealed record LoginRequest(string? UserName, string? Password);

    private static IResult Detail(bool err, string message, int id, string code) =>
        Results.Ok(new { err, message, id, code });

    internal static int? RequestedUnit(HttpRequest request)
    {
        var header = request.Headers["unitId"].ToString();
        if (int.TryParse(header, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unit)) return unit;
        return int.TryParse(request.Query["unitId"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out unit) ? unit : null;
    }

    internal static int? Int(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<int>(out var number)) return number;
        if (value.TryGetValue<long>(out var wide) && wide is >= int.MinValue and <= int.MaxValue) return (int)wide;
        return value.TryGetValue<string>(out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : null;
    }

    internal static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    internal static bool Bool(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>A copy of the body with camelCase names, whatever casing the client wrote.</summary>
    internal static JsonObject Normalize(JsonObject body)
    {
        var result = new JsonObject();
        foreach (var (name, value) in body)
            result[name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..]] = value?.DeepClone();
        return result;
    }

    /// <summary>Answers 503 while the program has not created the directory tables yet; else fills them once from the seed.</summary>
    public static TBuilder WithDirectory<TBuilder>(this TBuilder builder, DirectoryDb directory) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) => directory.TryEnsureSeeded()
            ? await next(context)
            : Results.Json(new { message = "Directorul nu este încă pregătit: porniți programul, care îi creează tabelele." }, statusCode: StatusCodes.Status503ServiceUnavailable));

    private sealed class SignInStore(DirectoryDb db, JsonObject seed)
    {
        public readonly object Gate = new();
        public DirectoryDb Db => db;
        public List<JsonObject> Users => db.Rows(DirectoryDb.Users);
        public List<JsonObject> Units => db.Rows(DirectoryDb.Units);
        public List<JsonObject> Persons => db.Rows(DirectoryDb.Persons);
        public List<JsonObject> Addresses => db.Rows(DirectoryDb.Addresses);
        public ConcurrentDictionary<string, int> Tokens { get; } = new();

        public string? Password(JsonObject user) => Str(SeedRow("users", Int(user["id"]))?["password"]);

        /// <summary>The unit as the seed gives it, with its storage details.</summary>
        public JsonObject? SeedUnit(int? id) => SeedRow("units", id);

        private JsonObject? SeedRow(string key, int? id) =>
            (seed[key] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(r => Int(r["id"]) == id);

        public JsonObject? CurrentUser(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            var token = header["Bearer ".Length..].Trim();
            if (!Tokens.TryGetValue(token, out var userId)) return null;
            var user = Users.FirstOrDefault(u => Int(u["id"]) == userId);
            return user is not null && Bool(user["isActive"]) ? user : null;
        }

        /// <summary>The user as the host hands it out, with its person.</summary>
        public JsonObject PublicUser(JsonObject user)
        {
            var result = (JsonObject)user.DeepClone();
            var person = Persons.FirstOrDefault(p => Int(p["id"]) == Int(user["personId"]));
            result["person"] = person?.DeepClone();
            return result;
        }

        /// <summary>Runs the action for a signed-in caller; 401 without a known token.</summary>
        public IResult Signed(HttpRequest request, Func<JsonObject, IResult> action)
        {
            lock (Gate)
            {
                var user = CurrentUser(request);
                return user is null ? Results.Unauthorized() : action(user);
            }
        }

        /// <summary>Runs the action for a signed-in caller in the unit asked for, when it may use it.</summary>
        public IResult InUnit(HttpRequest request, Func<JsonObject, int, IResult> action) => Signed(request, user =>
        {
            var unit = RequestedUnit(request) ?? Int(user["unitId"]) ?? 0;
            if (unit != Int(user["unitId"]) && !Bool(user["isSuperAdmin"]))
                return Results.Json(new { message = "Utilizatorul nu are acces la unitatea cerută." }, statusCode: StatusCodes.Status403Forbidden);
            var known = Units.FirstOrDefault(u => Int(u["id"]) == unit);
            if (known is not null && !Bool(known["isActive"]))
                return Results.Json(new { message = "Unitatea nu este activă." }, statusCode: StatusCodes.Status403Forbidden);
            return action(user, unit);
        });
    }
}
