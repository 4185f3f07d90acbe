// Stand-in for Hikvision devices spoken to over ISAPI: NVRs (IP channels and their status, added
// with the ISAPI call that adds a channel) and cameras (system time, recording search, record
// tracks). The device is the host the request names (X-Original-Host when routed by the program's
// OutsideHosts setting, else Host); each device keeps the channels it was sent in memory.
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace Stubs.Hosts;

public static class HikvisionHost
{
    static readonly XNamespace Ns = "http://www.hikvision.com/ver20/XMLSchema";
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, (string Name, string? Ip)>> Channels = new();

    public static WebApplication MapHikvisionHost(this WebApplication app)
    {
        static string Device(HttpRequest r) => r.Headers["X-Original-Host"].FirstOrDefault() ?? r.Host.Value!;
        static IResult Xml(XElement root) => Results.Text(root.ToString(), "application/xml");
        static string? Value(XElement e, string name) => e.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value;

        app.MapPost("/ISAPI/ContentMgmt/InputProxy/channels", async (HttpRequest r) =>
        {
            var channel = XElement.Parse(await new StreamReader(r.Body).ReadToEndAsync());
            var list = Channels.GetOrAdd(Device(r), _ => new());
            var id = int.TryParse(Value(channel, "id"), out var n) ? n : list.Count + 1;
            list[id] = (Value(channel, "name") ?? $"IPCamera {id:00}", Value(channel, "ipAddress"));
            return Xml(new XElement(Ns + "ResponseStatus", new XElement(Ns + "statusCode", 1), new XElement(Ns + "id", id)));
        });
        app.MapGet("/ISAPI/ContentMgmt/InputProxy/channels", (HttpRequest r) => Xml(new XElement(Ns + "InputProxyChannelList",
            Channels.GetValueOrDefault(Device(r))?.OrderBy(c => c.Key).Select(c => new XElement(Ns + "InputProxyChannel",
                new XElement(Ns + "id", c.Key), new XElement(Ns + "name", c.Value.Name))))));
        // A channel is online when it was added with the address of its camera.
        app.MapGet("/ISAPI/ContentMgmt/InputProxy/channels/status", (HttpRequest r) => Xml(new XElement(Ns + "InputProxyChannelStatusList",
            Channels.GetValueOrDefault(Device(r))?.OrderBy(c => c.Key).Select(c => new XElement(Ns + "InputProxyChannelStatus",
                new XElement(Ns + "id", c.Key), new XElement(Ns + "online", (!string.IsNullOrEmpty(c.Value.Ip)).ToString().ToLowerInvariant()))))));

        app.MapGet("/ISAPI/System/time", () => Xml(new XElement(Ns + "Time", new XElement(Ns + "timeMode", "NTP"),
            new XElement(Ns + "localTime", DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(2)).ToString("yyyy-MM-ddTHH:mm:sszzz")))));
        // The search finds one recording covering the span asked for on the track asked for.
        app.MapPost("/ISAPI/ContentMgmt/search", async (HttpRequest r) =>
        {
            var search = XElement.Parse(await new StreamReader(r.Body).ReadToEndAsync());
            string track = Value(search, "trackID")!, start = Value(search, "startTime")!, end = Value(search, "endTime")!;
            static string Compact(string t) => t.Replace("-", "").Replace(":", "");
            return Xml(new XElement(Ns + "CMSearchResult", new XElement(Ns + "searchID", Value(search, "searchID")),
                new XElement(Ns + "responseStatusStrg", "OK"), new XElement(Ns + "numOfMatches", 1),
                new XElement(Ns + "matchList", new XElement(Ns + "searchMatchItem", new XElement(Ns + "trackID", track),
                    new XElement(Ns + "timeSpan", new XElement(Ns + "startTime", start), new XElement(Ns + "endTime", end)),
                    new XElement(Ns + "mediaSegmentDescriptor", new XElement(Ns + "playbackURI",
                        $"rtsp://{Device(r)}/Streaming/tracks/{track}/?starttime={Compact(start)}&endtime={Compact(end)}"))))));
        });
        app.MapGet("/ISAPI/ContentMgmt/record/tracks/{id:int}", (int id) => Xml(new XElement(Ns + "Track", new XElement(Ns + "id", id),
            new XElement(Ns + "TrackSchedule", new XElement(Ns + "ScheduleBlock", new XElement(Ns + "ScheduleAction",
                new XElement(Ns + "Actions", new XElement(Ns + "ActionRecordingMode", "CMR"))))))));
        return app;
    }
}
