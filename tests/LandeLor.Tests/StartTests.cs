using System.Net;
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
    }
}
