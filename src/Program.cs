/*
 * Boots the web host. It points both the EF Core context and the Hangfire job storage at one
 * PostgreSQL connection string and registers the feature modules. Before serving requests, it
 * prepares the schema of the main context and the directory views context in a scope of its own.
 * It then maps every module's endpoints behind the error and token middleware. Finally it
 * schedules the recurring jobs and runs the host.
 */
using Hangfire;
using Hangfire.PostgreSql;
using LandeLor.Authenticator;
using LandeLor.Configurations;
using LandeLor.Configurations.DependencyInjection;
using LandeLor.Endpoints;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using PELVAVIOPelrelin.Authenticator.Client;
using PELVAVIOPelrelin.Authenticator.TokenValidation;
using SyviTecDB.Models;

// The services write both local and UTC DateTime values; store them as plain timestamps.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);

// The environment-style key wins over the AppSettings key, as in AddDmsAuthViews.
var connectionString = builder.Configuration["DB_PGSQL_SYVITEC_CONNECTION_STRING"];
// Blank or whitespace values count as unset, so an empty environment key still falls back to the
// AppSettings key.
if (string.IsNullOrWhiteSpace(connectionString))
    connectionString = builder.Configuration["AppSettings:ConnectionStringDocumentManagementPG"];

builder.Services.AddDbContext<ApplicationDbContext>(options => options.UseNpgsql(connectionString));
// Both interfaces resolve to the same scoped ApplicationDbContext. Within one request they
// therefore share tracked changes and a single SaveChanges.
builder.Services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
builder.Services.AddScoped<IDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());

// Hangfire keeps its job storage in the same PostgreSQL database as the application data.
builder.Services.AddHangfire(config => config
    .UseSimpleAssemblyNameTypeSerializer()
    .UseRecommendedSerializerSettings()
    .UsePostgreSqlStorage(options => options.UseNpgsqlConnection(connectionString)));
// The Hangfire server runs inside this process, so the recurring jobs scheduled below execute
// here.
builder.Services.AddHangfireServer();

builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddDataProtection();
builder.Services.AddHttpClient();
// Handlers added through the HTTP client factory must be registered as transient, because the
// factory builds a fresh handler for each client pipeline.
builder.Services.AddTransient<OutsideHostsHandler>();
// Every client created through IHttpClientFactory gets this handler in its pipeline.
builder.Services.ConfigureHttpClientDefaults(http => http.AddHttpMessageHandler<OutsideHostsHandler>());
builder.Services.AddAuthenticatorClient(builder.Configuration);
builder.Services.AddDmsAuthViews(builder.Configuration);
builder.Services.AddSharedModule(builder.Configuration);
builder.Services.AddWorkflowModule(builder.Configuration);
builder.Services.AddWorkflowSideModule(builder.Configuration);
builder.Services.AddCategoriesModule(builder.Configuration);
builder.Services.AddRegistrationModule(builder.Configuration);
builder.Services.AddAiModule(builder.Configuration);
builder.Services.AddCategoryListingsModule(builder.Configuration);
builder.Services.AddAnnouncementsModule(builder.Configuration);
builder.Services.AddProblemReportingAreaModule(builder.Configuration);

var app = builder.Build();

// DbContexts are scoped services, so they are resolved from a temporary scope that is disposed
// when the schema setup ends.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated does nothing when the database already has tables. It therefore cannot add the
    // views context's tables to a shared database, so those are created separately below.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
    // The directory views' context shares the database: its tables when missing, and a plain
    // table for each view it reads.
    var views = scope.ServiceProvider.GetRequiredService<DmsAuthViewsContext>();
    // CreateTables fails with SQL state 42P07 (duplicate table) when the tables already exist, as
    // on every start after the first. Only that error is ignored; any other error stops startup.
    try { views.GetService<IRelationalDatabaseCreator>().CreateTables(); }
    catch (Npgsql.PostgresException e) when (e.SqlState == "42P07") { }
    // Each view becomes a table with the same columns. For example, a view V with a required
    // integer column A and a nullable text column B becomes CREATE TABLE IF NOT EXISTS "V" ("A"
    // integer NOT NULL, "B" text). The quotes keep mixed-case names as written.
    foreach (var view in views.Model.GetRelationalModel().Views)
        views.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS \"" + view.Name + "\" ("
            + string.Join(", ", view.Columns.Select(c => $"\"{c.Name}\" {c.StoreType}{(c.IsNullable ? "" : " NOT NULL")}")) + ")");
    // The main database's directory sets read the same rows (views over the tables above).
    foreach (var sql in ApplicationDbContext.DirectoryViewsSql)
        views.Database.ExecuteSqlRaw(sql);
}

// The error middleware goes first so that it wraps token validation and every endpoint mapped
// after it.
app.UseDmsErrors();
app.UseAuthenticatorTokenValidation();

app.MapGet("/", () => Results.Ok(new { name = "LandeLor" }));
app.MapDirectoryEndpoints();
app.MapWorkflowEndpoints();
app.MapWorkflowSideEndpoints();
app.MapCategoriesEndpoints();
app.MapRegistrationEndpoints();
app.MapAiEndpoints();
app.MapCategoryListingsEndpoints();
app.MapAnnouncementsEndpoints();
app.MapProblemReportingAreaEndpoints();

// The periodic work as Hangfire recurring jobs: daily, the per-unit work for each unit of the
// directory; the paid-form reconciliation every minute, as its retries wait minutes.
var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
// AddOrUpdate is keyed by the job id, so each start replaces a schedule instead of adding a
// duplicate. Hangfire stores the call with its arguments, including the null passed here, and
// replays it on each run. Cron.Daily fires at midnight in Hangfire's default time zone, UTC.
recurringJobs.AddOrUpdate<LandeLor.Services.CategoriesService>("category-retention", s => s.ApplyCategoryRetentionPolicy(null), Cron.Daily());
recurringJobs.AddOrUpdate<IxroNex.Services.ProblemReporting.ProblemReportChatCleanupService>("problem-report-chat-cleanup", s => s.CleanupExpiredMessagesAsync(), Cron.Daily());
recurringJobs.AddOrUpdate<LandeLor.Services.OnlineFormsService>("online-payments-reconcile", s => s.ReconcilePaidOrphanPendingsAsync(), Cron.Minutely());
recurringJobs.AddOrUpdate<DailyUnitJobs>("daily-unit-work", j => j.RunAsync(), Cron.Daily());

// Run blocks until shutdown, so every registration, schema step and job schedule must come before
// it.
app.Run();

public partial class Program
{
}
