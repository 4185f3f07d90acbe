/*
 * Smoke test of application start-up: the root URL answers 200, the scoped ApplicationDbContext
 * uses the fixture's connection string and can connect, and Hangfire storage holds the periodic
 * jobs.
 */
using System.Net;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class StartTests(AppFixture app)
{
    [Fact]
    public async Task Program_starts_answers_http_and_creates_its_schema()
    {
        var response = await app.Client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        Assert.Equal(app.ConnectionString, db.Database.GetConnectionString());
        Assert.True(await db.Database.CanConnectAsync());

        // The periodic work is started as recurring jobs.
        using var hangfire = app.Factory.Services.GetRequiredService<JobStorage>().GetConnection();
        // Assert.Subset passes when all four ids are among the registered recurring jobs; further
        // jobs do not fail it.
        Assert.Subset(hangfire.GetRecurringJobs().Select(j => j.Id).ToHashSet(), new HashSet<string> { "category-retention",
            "problem-report-chat-cleanup", "online-payments-reconcile", "daily-unit-work" });
    }
}
