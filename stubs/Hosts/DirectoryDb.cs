// Part of the stand-in for the maker's sign-in server: its directory store. The real server's
// database and the program's dms_auth_* views are one store (one id names one record), so the
// stand-in keeps its directory in the program's PostgreSQL database, in the tables those views
// read (the program creates them at its start), and fills each empty one from signin-seed.json.
// The database is the setting DB_PGSQL_SYVITEC_CONNECTION_STRING, as the program reads it.
// Rows go in and out as JSON objects with the host's camelCase names; values are parameters.
using System.Globalization;
using System.Text.Json.Nodes;
using Npgsql;

namespace Stubs.Hosts;

public sealed class DirectoryDb(string connectionString, JsonObject seed)
{
    public const string DefaultConnectionString = "Host=127.0.0.1;Port=5432;Database=landelor;Username=landelor;Password=landelor";
    public const string Persons = "dms_auth_persons_view", Addresses = "dms_auth_addresses_view", Users = "dms_auth_users_view",
        Units = "dms_auth_units_view", Companies = "dms_auth_companies_view", Payments = "dms_auth_netopiapayments_view";

    /// <summary>Seed key to table: what the sign-in server owns.</summary>
    private static readonly Dictionary<string, string> SeedTables = new()
    {
        ["companies"] = Companies, ["units"] = Units, ["persons"] = Persons, ["users"] = Users, ["addresses"] = Addresses,
        ["departments"] = "dms_auth_departments_view", ["userDepartments"] = "dms_auth_userdepartments_view",
        ["groups"] = "dms_auth_groups_view", ["userGroups"] = "dms_auth_usergroups_view", ["languages"] = "LanguagesViews",
    };

    private readonly Dictionary<string, HashSet<string>> _columns = new();
    private readonly object _gate = new();
    private bool _ready;

    public static DirectoryDb FromConfiguration(IConfiguration configuration, JsonObject seed) =>
        new(configuration["DB_PGSQL_SYVITEC_CONNECTION_STRING"] is { Length: > 0 } value ? value : DefaultConnectionString, seed);

    /// <summary>
    /// Fills every empty directory table from the seed, once. False while the program has not yet
    /// created the tables.
    /// </summary>
    public bool TryEnsureSeeded()
    {
        lock (_gate)
        {
            if (_ready) return true;
            if (SeedTables.Values.Append(Payments).Any(table => Scalar("SELECT to_regclass(quote_ident(@t)) IS NOT NULL", table) is not true))
                return false;
            foreach (var (key, table) in SeedTables)
            {
                if (seed[key] is not JsonArray rows || Scalar($"SELECT EXISTS (SELECT 1 FROM \"{table}\")") is true) continue;
                var named = new JsonArray(rows.OfType<JsonObject>().Select(r => (JsonNode)ToColumns(table, r)).ToArray());
                Scalar($"INSERT INTO \"{table}\" SELECT * FROM json_populate_recordset(NULL::\"{table}\", @row::json)", null, named);
                // Seeded rows bring their ids; an identity column goes on after the highest.
                Scalar($"SELECT setval(pg_get_serial_sequence(quote_ident(@t), 'Id'), (SELECT max(\"Id\") FROM \"{table}\"))", table);
            }
            return _ready = true;
        }
    }

    public List<JsonObject> Rows(string table)
    {
        using var connection = Open();
        using var command = new NpgsqlCommand($"SELECT row_to_json(t)::text FROM \"{table}\" t ORDER BY \"Id\"", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<JsonObject>();
        while (reader.Read()) rows.Add(SignInHost.Normalize((JsonObject)JsonNode.Parse(reader.GetString(0))!));
        return rows;
    }

    /// <summary>Adds a row and answers its id: the given one, else the table's next (identity, or one past the highest).</summary>
    public int Insert(string table, JsonObject row)
    {
        var values = ToColumns(table, row);
        var generated = Scalar("SELECT pg_get_serial_sequence(quote_ident(@t), 'Id') IS NOT NULL", table) is true;
        if (values["Id"] is null) values.Remove("Id");
        var columns = string.Join(", ", values.Select(v => $"\"{v.Key}\""));
        if (!generated && !values.ContainsKey("Id"))
            return Convert.ToInt32(Scalar($"INSERT INTO \"{table}\" (\"Id\", {columns}) SELECT (SELECT coalesce(max(\"Id\"), 0) + 1 FROM \"{table}\"), {columns} "
                + $"FROM json_populate_record(NULL::\"{table}\", @row::json) RETURNING \"Id\"", null, values), CultureInfo.InvariantCulture);
        return Convert.ToInt32(Scalar($"INSERT INTO \"{table}\" ({columns}) SELECT {columns} FROM json_populate_record(NULL::\"{table}\", @row::json) RETURNING \"Id\"", null, values),
            CultureInfo.InvariantCulture);
    }

    /// <summary>Writes the given fields onto the row with that id.</summary>
    public void Update(string table, int id, JsonObject changes)
    {
        var values = ToColumns(table, changes);
        var set = string.Join(", ", values.Where(v => v.Key != "Id").Select(v => $"\"{v.Key}\" = r.\"{v.Key}\""));
        if (set.Length == 0) return;
        values["Id"] = id;
        Scalar($"UPDATE \"{table}\" t SET {set} FROM json_populate_record(NULL::\"{table}\", @row::json) r WHERE t.\"Id\" = r.\"Id\"", null, values);
    }

    private HashSet<string> Columns(string table)
    {
        lock (_columns)
        {
            if (_columns.TryGetValue(table, out var known)) return known;
            using var connection = Open();
            using var command = new NpgsqlCommand("SELECT column_name FROM information_schema.columns WHERE table_name = @t", connection);
            command.Parameters.AddWithValue("t", table);
            using var reader = command.ExecuteReader();
            var columns = new HashSet<string>();
            while (reader.Read()) columns.Add(reader.GetString(0));
            return _columns[table] = columns;
        }
    }

    private NpgsqlConnection Open()
    {
        var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        return connection;
    }

    private object? Scalar(string sql, string? table = null, JsonNode? row = null)
    {
        using var connection = Open();
        using var command = new NpgsqlCommand(sql, connection);
        if (table != null) command.Parameters.AddWithValue("t", table);
        if (row != null) command.Parameters.AddWithValue("row", row.ToJsonString());
        return command.ExecuteScalar();
    }

    /// <summary>The fields that are columns of the table, under the columns' own names (matched whatever the casing).</summary>
    private JsonObject ToColumns(string table, JsonObject row)
    {
        var columns = Columns(table);
        var result = new JsonObject();
        foreach (var (name, value) in row)
            if (columns.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)) is { } column)
                result[column] = value?.DeepClone();
        return result;
    }
}
