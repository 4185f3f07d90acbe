// Stand-in for the outside HTTP hosts the program calls (see README, "Stand-ins"). It listens on
// 127.0.0.1; the program's setting OutsideHosts sends the named hosts' requests here.
namespace Stubs.Hosts;

public static class StandInHosts
{
    public const string DefaultUrl = "http://127.0.0.1:5090";

    public static WebApplication Build(string[] args, string? url = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // An explicit address wins; else --urls; else the default.
        if (url != null || string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(url ?? DefaultUrl);
        var seed = SignInHost.LoadSeed();
        var directory = DirectoryDb.FromConfiguration(builder.Configuration, seed);
        var app = builder.Build();
        // The directory is filled as soon as the program has made its tables, whether or not anyone calls first.
        app.Lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            while (!app.Lifetime.ApplicationStopping.IsCancellationRequested)
            {
                try { if (directory.TryEnsureSeeded()) return; }
                catch (Npgsql.NpgsqlException) { }
                await Task.Delay(500);
            }
        }));
        app.MapSignInHost(directory, seed);
        app.MapOpenAiHost();
        app.MapAnafHost();
        app.MapTaxModuleHost();
        app.MapNetopiaHost(directory);
        app.MapAlopHost();
        app.MapSendGridHost();
        app.MapOptivoiceHost();
        app.MapTasksHost();
        app.MapDocumentIntelligenceHost();
        app.MapFacebookHost();
        app.MapHikvisionHost();
        app.MapGo2RtcHost();
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
