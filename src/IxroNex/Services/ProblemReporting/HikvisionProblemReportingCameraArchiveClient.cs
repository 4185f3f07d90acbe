/*
 * Finds a recorded clip on a network camera for a time window and turns it into an RTSP playback
 * address carrying the camera's credentials. FindPlayback reads the camera's clock offset,
 * converts the window into camera wall-clock time, and posts an XML search for the channel's main
 * track. If no clip is found, it reads the track's recording modes to explain why. All HTTP calls
 * share one client, built per call, that targets port 80 on the camera host.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using IxroNex.Models.ProblemReporting;
using LandeLor.Configurations;

namespace IxroNex.Services.ProblemReporting;

/// <summary>
/// PlaybackUrl is null when the search found nothing; the two flags are then set from the track's
/// recording modes.
/// </summary>
public sealed record ProblemReportingCameraArchiveSearch(string? PlaybackUrl, bool MotionTriggeredOnly, bool EventTriggeredOnly);

public sealed class HikvisionProblemReportingCameraArchiveClient(IConfiguration configuration) : IProblemReportingCameraArchiveClient
{
    public async Task<ProblemReportingCameraArchiveSearch> FindPlayback(
        ProblemReportCamera camera,
        string password,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken ct)
    {
        // Redirects are not followed, so a 3xx reply to the search is not a success status and
        // raises the validation error below.
        using var handler = new HttpClientHandler
        {
            Credentials = new NetworkCredential(camera.UserName, password),
            AllowAutoRedirect = false
        };
        // The OutsideHosts setting may send the camera's requests to a stand-in.
        using var client = new HttpClient(new OutsideHostsHandler(configuration) { InnerHandler = handler }) { Timeout = TimeSpan.FromSeconds(30) };
        // A root origin makes each relative API path resolve under the host, for example
        // /ISAPI/System/time.
        var origin = new UriBuilder("http", camera.Host, 80).Uri;
        // Falls back to the start value's own offset when the time query fails, returns
        // non-success or has an unparsable localTime.
        var cameraOffset = start.Offset;
        try
        {
            using var timeResponse = await client.GetAsync(new Uri(origin, "ISAPI/System/time"), ct);
            if (timeResponse.IsSuccessStatusCode)
            {
                var timeDocument = XDocument.Parse(await timeResponse.Content.ReadAsStringAsync(ct));
                var cameraLocalTime = timeDocument.Descendants().FirstOrDefault(x => x.Name.LocalName == "localTime")?.Value;
                if (DateTimeOffset.TryParse(cameraLocalTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedCameraTime))
                    cameraOffset = parsedCameraTime.Offset;
            }
        }
        catch (HttpRequestException)
        {
        }
        // Caller times are read as wall-clock times in this zone, not in the camera's zone.
        var applicationTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Bucharest");
        var cameraStart = ToCameraTime(start, applicationTimeZone, cameraOffset);
        var cameraEnd = ToCameraTime(end, applicationTimeZone, cameraOffset);
        XNamespace ns = "http://www.hikvision.com/ver20/XMLSchema";
        var requestDocument = new XDocument(
            new XElement(ns + "CMSearchDescription",
                new XAttribute("version", "1.0"),
                new XElement(ns + "searchID", Guid.NewGuid().ToString("D")),
                new XElement(ns + "trackList", new XElement(ns + "trackID", camera.Channel * 100 + 1)),
                new XElement(ns + "timeSpanList", new XElement(ns + "timeSpan",
                    new XElement(ns + "startTime", cameraStart.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                    new XElement(ns + "endTime", cameraEnd.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)))),
                new XElement(ns + "maxResults", 40),
                new XElement(ns + "searchResultPostion", 0),
                new XElement(ns + "metadataList", new XElement(ns + "metadataDescriptor", "//recordType.meta.std-cgi.com"))));
        using var content = new StringContent(requestDocument.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml");
        using var response = await client.PostAsync(new Uri(origin, "ISAPI/ContentMgmt/search"), content, ct);
        if (!response.IsSuccessStatusCode)
            throw new ValidationException("Camera a răspuns cu status " + (int)response.StatusCode + " la căutarea înregistrării. Verifică accesul ISAPI și credențialele.");
        var result = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Only the first match is used, even though up to 40 results are requested.
        var playbackValue = result.Descendants().FirstOrDefault(x => x.Name.LocalName == "playbackURI")?.Value;
        if (string.IsNullOrWhiteSpace(playbackValue))
        {
            var modes = await GetRecordingModes(client, origin, camera.Channel * 100 + 1, ct);
            var hasContinuous = modes.Contains("CMR");
            // Modes {MOTION} give motion-only and event-only both true; {CMR, MOTION} give both
            // false; an empty set gives both false.
            var motionOnly = modes.Count > 0 && !hasContinuous && modes.All(IsMotionRecordingMode);
            return new ProblemReportingCameraArchiveSearch(null, motionOnly, modes.Count > 0 && !hasContinuous);
        }
        // Only an absolute rtsp address is accepted; its host and port are discarded and only its
        // path and query are kept.
        if (!Uri.TryCreate(playbackValue, UriKind.Absolute, out var playbackUri) || playbackUri.Scheme != "rtsp")
            throw new ValidationException("Camera a returnat o adresă de redare invalidă.");
        var host = camera.Host.Trim();
        // IPv6 literals need brackets before they can be used as a URI host.
        if (IPAddress.TryParse(host, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            host = "[" + address + "]";
        // RtspPort must be set, because .Value on a null port throws; user name and password are
        // escaped so reserved characters stay inside the user-info part.
        var playbackUrl = new UriBuilder("rtsp", host, camera.RtspPort!.Value, playbackUri.AbsolutePath)
        {
            UserName = Uri.EscapeDataString(camera.UserName ?? string.Empty),
            Password = Uri.EscapeDataString(password),
            Query = playbackUri.Query.TrimStart('?')
        }.Uri.AbsoluteUri;
        return new ProblemReportingCameraArchiveSearch(playbackUrl, false, false);
    }

    /// <summary>
    /// Returns an empty set on a non-success reply, a network failure or malformed XML, so callers
    /// treat the modes as unknown.
    /// </summary>
    private static async Task<HashSet<string>> GetRecordingModes(HttpClient client, Uri origin, int trackId, CancellationToken ct)
    {
        try
        {
            using var response = await client.GetAsync(new Uri(origin, $"ISAPI/ContentMgmt/record/tracks/{trackId}"), ct);
            if (!response.IsSuccessStatusCode) return new HashSet<string>();
            var document = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.Descendants()
                .Where(x => x.Name.LocalName == "ActionRecordingMode")
                .Select(x => x.Value.Trim().ToUpperInvariant())
                .Where(x => x.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (HttpRequestException) { return new HashSet<string>(); }
        catch (System.Xml.XmlException) { return new HashSet<string>(); }
    }

    /// <summary>
    /// Matches upper-case names only, which works because GetRecordingModes upper-cases every
    /// value.
    /// </summary>
    private static bool IsMotionRecordingMode(string mode) => mode is "MOTION" or "ALARMANDMOTION" or "EDR";

    /// <summary>
    /// Keeps the application-zone wall clock and relabels it with the camera offset. For example,
    /// 12:00Z with the zone at +03:00 becomes local 15:00, which becomes 15:00+02:00, or 13:00Z,
    /// for a +02:00 camera.
    /// </summary>
    internal static DateTimeOffset ToCameraTime(DateTimeOffset value, TimeZoneInfo applicationTimeZone, TimeSpan cameraOffset)
    {
        var local = TimeZoneInfo.ConvertTime(value, applicationTimeZone).DateTime;
        return new DateTimeOffset(local, cameraOffset);
    }
}
