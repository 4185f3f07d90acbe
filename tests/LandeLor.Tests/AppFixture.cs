using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using Stubs.Hosts;

namespace LandeLor.Tests;

/// <summary>
/// One per test run: a fresh PostgreSQL database, the stand-in hosts in-process and the program
/// through WebApplicationFactory.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private const string Server = "Host=127.0.0.1;Port=5432;Username=landelor;Password=landelor";
    private readonly string _database = "landelor_test_" + Guid.NewGuid().ToString("N")[..12];
    private WebApplication? _hosts;

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string HostsAddress { get; private set; } = "";
    public string ConnectionString => $"{Server};Database={_database}";

    public async Task InitializeAsync()
    {
        // As the program's start does; Npgsql reads the switch once, at its first use here.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var connection = new NpgsqlConnection($"{Server};Database=postgres"))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{_database}\"", connection);
            await create.ExecuteNonQueryAsync();
        }

        // The sign-in stand-in keeps its directory in the program's database (the same setting).
        Environment.SetEnvironmentVariable("DB_PGSQL_SYVITEC_CONNECTION_STRING", ConnectionString);
        _hosts = StandInHosts.Build(Array.Empty<string>(), "http://127.0.0.1:0");
        await _hosts.StartAsync();
        HostsAddress = _hosts.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("OutsideHosts__Address", HostsAddress);
        Environment.SetEnvironmentVariable("AuthService__BaseUrl", HostsAddress);
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
        // The program has made its tables; the stand-in's next call fills its directory.
        using var hosts = new HttpClient { BaseAddress = new Uri(HostsAddress) };
        await hosts.GetAsync("/api/Auth/me");
    }

    /// <summary>A client of the program signed in at the sign-in stand-in (seed users: see stubs/Hosts/signin-seed.json).</summary>
    public async Task<HttpClient> SignInAsync(string userName = "admin", string password = "admin123")
    {
        using var hosts = new HttpClient { BaseAddress = new Uri(HostsAddress) };
        var response = await hosts.PostAsJsonAsync("/api/Auth/login", new { userName, password });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Factory.DisposeAsync();
        if (_hosts != null) await _hosts.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection($"{Server};Database=postgres");
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

[CollectionDefinition(nameof(AppCollection))]
public sealed class AppCollection : ICollectionFixture<AppFixture>
{
}
