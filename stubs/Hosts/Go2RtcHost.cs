// Stand-in for a go2rtc server's HTTP API (api/streams): PATCH adds a stream with its source,
// DELETE removes it (404 when unknown), GET lists the streams it holds, so a run can read what the
// program asked for.
using System.Collections.Concurrent;

namespace Stubs.Hosts;

public static class Go2RtcHost
{
    static readonly ConcurrentDictionary<string, string> Streams = new();

    public static WebApplication MapGo2RtcHost(this WebApplication app)
    {
        app.MapMethods("/api/streams", ["PATCH"], (string name, string src) => { Streams[name] = src; return Results.Ok(); });
        app.MapDelete("/api/streams", (string src) => Streams.TryRemove(src, out _) ? Results.Ok() : Results.NotFound());
        app.MapGet("/api/streams", (string? src) => src == null ? Results.Ok(Streams.ToDictionary(s => s.Key, s => new { producers = new[] { new { url = s.Value } } }))
            : Streams.TryGetValue(src, out var url) ? Results.Ok(new { producers = new[] { new { url } } }) : Results.NotFound());
        return app;
    }
}
