// Stand-in for the outside HTTP hosts the program calls (see README, "Stand-ins"). It listens on
// 127.0.0.1; the program's setting OutsideHosts sends the named hosts' requests here.
namespace Stubs.Hosts;

public static class StandInHosts
{
    public const string DefaultUrl = "http://127.0.0.1:5090";

    public static WebApplication Build(string[] args, string url = DefaultUrl)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapSignInHost();
        app.MapOpenAiHost();
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
