/*
 * Stores, validates and lists NVRs and cameras for a unit, and builds the RTSP addresses used for
 * live viewing and recorded playback. Every database lookup here filters by unitId, so a record
 * can only be reached through the unit it belongs to. Cameras attached to an NVR are refreshed
 * from the NVR's ISAPI channel and status lists by Sync. Standalone cameras carry their own host,
 * port, path and credentials, and get archive lookups from the archive client. PrepareLiveStream
 * registers a uniquely named go2rtc stream; ReleaseLiveStream deletes it only after checking that
 * the name matches the same camera.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.ProblemReporting;

namespace IxroNex.Services.ProblemReporting;

public sealed class ProblemReportingCameraService(
    ProblemReportingCameraContext db,
    IEncryptKeysService encryption,
    IHttpClientFactory httpClientFactory,
    IProblemReportingCameraArchiveClient archiveClient)
{
    public Task<List<ProblemReportNvr>> GetNvrs(int unitId, CancellationToken ct)
        => db.Nvrs.AsNoTracking()
            .Where(x => x.UnitId == unitId)
            .OrderBy(x => x.Name)
            .ToListAsync(ct);

    /// <summary>
    /// With mapOnly false, every camera of the unit is returned. With mapOnly true, a camera must
    /// be active and have both coordinates. It must also either have no NVR and a complete host,
    /// port and path, or point to an active NVR of the same unit.
    /// </summary>
    public Task<List<ProblemReportCamera>> GetCameras(int unitId, bool mapOnly, CancellationToken ct)
        => db.Cameras.AsNoTracking()
            .Where(x => x.UnitId == unitId &&
                        (!mapOnly || x.IsActive && x.Latitude != null && x.Longitude != null &&
                         (x.NvrId == null && x.Host != null && x.RtspPort != null && x.RtspPath != null ||
                          db.Nvrs.Any(n => n.Id == x.NvrId && n.UnitId == unitId && n.IsActive))))
            .OrderBy(x => x.Name)
            .ToListAsync(ct);

    public async Task<ProblemReportNvr> SaveNvr(int unitId, SaveProblemReportNvr request, CancellationToken ct)
    {
        // Attribute validation runs first and throws ValidationException. The trimming and the
        // manual checks below then reject values that are blank only after trimming.
        Validator.ValidateObject(request, new ValidationContext(request), validateAllProperties: true);
        request.Name = request.Name.Trim();
        request.Host = request.Host.Trim();
        request.UserName = request.UserName.Trim();
        // Uri.CheckHostName returns Unknown for anything that is not a bare DNS name or IP
        // literal, so values such as a scheme-prefixed host or a host with a path are rejected
        // here.
        if (string.IsNullOrWhiteSpace(request.Name) ||
            string.IsNullOrWhiteSpace(request.UserName) ||
            Uri.CheckHostName(request.Host) == UriHostNameType.Unknown)
            throw new ValidationException("Completează numele, utilizatorul și o adresă IP sau un hostname fără protocol sau cale.");
        // The zone id must resolve on this server, because GetRecordingSource later converts
        // request times with FindSystemTimeZoneById on the same value.
        try { TimeZoneInfo.FindSystemTimeZoneById(request.TimeZoneId); }
        catch { throw new ValidationException("Fusul orar nu este valid."); }

        // Id 0 creates a new NVR. Any other Id must match an existing NVR in this unit, or
        // KeyNotFoundException is thrown.
        var nvr = request.Id == 0
            ? new ProblemReportNvr { UnitId = unitId }
            : await db.Nvrs.SingleOrDefaultAsync(x => x.Id == request.Id && x.UnitId == unitId, ct) ?? throw new KeyNotFoundException();
        // A password is required only on creation. On update, an empty password leaves the stored
        // encrypted value unchanged, as the check further down shows.
        if (request.Id == 0 && string.IsNullOrEmpty(request.Password))
            throw new ValidationException("Parola NVR este obligatorie la prima configurare.");
        nvr.Name = request.Name;
        nvr.Description = request.Description;
        nvr.Model = request.Model;
        nvr.Host = request.Host;
        nvr.SdkPort = request.SdkPort;
        nvr.HttpPort = request.HttpPort;
        nvr.RtspPort = request.RtspPort;
        nvr.UseHttps = request.UseHttps;
        nvr.UserName = request.UserName;
        nvr.TimeZoneId = request.TimeZoneId;
        nvr.IsActive = request.IsActive;
        if (!string.IsNullOrEmpty(request.Password))
            nvr.PasswordEncrypted = encryption.Encrypt(request.Password);
        // Only new entities are added. An existing NVR was loaded with tracking, so
        // SaveChangesAsync writes its changed fields.
        if (request.Id == 0) db.Nvrs.Add(nvr);
        await db.SaveChangesAsync(ct);
        return nvr;
    }

    public async Task DeleteNvr(int unitId, int id, CancellationToken ct)
    {
        var nvr = await db.Nvrs.SingleOrDefaultAsync(x => x.Id == id && x.UnitId == unitId, ct) ?? throw new KeyNotFoundException();
        // Deletion is refused while any camera of the unit still references this NVR.
        if (await db.Cameras.AnyAsync(x => x.NvrId == id && x.UnitId == unitId, ct))
            throw new ValidationException("Șterge sau mută camerele asociate înainte de a șterge NVR-ul.");
        db.Nvrs.Remove(nvr);
        await db.SaveChangesAsync(ct);
    }

    public async Task<ProblemReportCamera> SaveCamera(int unitId, SaveProblemReportCamera request, CancellationToken ct)
    {
        Validator.ValidateObject(request, new ValidationContext(request), validateAllProperties: true);
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ValidationException("Numele camerei este obligatoriu.");
        // Coordinates must be given together or not at all. Latitude with a null longitude fails
        // here.
        if ((request.Latitude is null) != (request.Longitude is null))
            throw new ValidationException("Completează atât latitudinea, cât și longitudinea.");
        var isStandalone = request.NvrId is null;
        if (isStandalone)
        {
            ValidateStandaloneConnection(
                request.Host,
                request.RtspPort,
                request.RtspPath,
                request.UserName,
                request.Password);
        }
        else
        {
            // The target NVR must belong to the current unit.
            if (!await db.Nvrs.AnyAsync(x => x.Id == request.NvrId && x.UnitId == unitId, ct))
                throw new ValidationException("NVR-ul nu există în unitatea curentă.");
            // A channel can be used by only one camera per NVR. The camera being edited is
            // excluded by Id. For a new camera Id is 0, so every existing camera on that channel
            // counts as a conflict.
            if (await db.Cameras.AnyAsync(x => x.NvrId == request.NvrId && x.Channel == request.Channel && x.Id != request.Id, ct))
                throw new ValidationException("Canalul este deja asociat unei camere pe acest NVR.");
        }
        var camera = request.Id == 0
            ? new ProblemReportCamera { UnitId = unitId }
            : await db.Cameras.SingleOrDefaultAsync(x => x.Id == request.Id && x.UnitId == unitId, ct) ?? throw new KeyNotFoundException();
        // This also looks at the stored password of an existing camera. Clearing the user name
        // therefore fails while a password is still saved, even if the request sends no password.
        if (isStandalone &&
            string.IsNullOrWhiteSpace(request.UserName) &&
            (!string.IsNullOrEmpty(request.Password) || !string.IsNullOrEmpty(camera.PasswordEncrypted)))
        {
            throw new ValidationException("Utilizatorul este obligatoriu când camera are o parolă configurată.");
        }

        // The sync fields describe the previously linked channel. Moving the camera to another NVR
        // or channel resets them until the next Sync.
        if (camera.NvrId != request.NvrId || camera.Channel != request.Channel)
        {
            camera.NvrChannelName = null;
            camera.IsOnline = null;
            camera.LastSyncAt = null;
        }
        camera.Name = request.Name.Trim();
        camera.NvrId = request.NvrId;
        camera.Channel = request.Channel;
        camera.Stream = request.Stream;
        camera.Location = request.Location;
        camera.Latitude = request.Latitude;
        camera.Longitude = request.Longitude;
        camera.IsActive = request.IsActive;
        // Standalone cameras keep their own connection data. Sync fields are cleared because Sync
        // only updates cameras attached to an NVR.
        if (isStandalone)
        {
            camera.Model = request.Model?.Trim();
            camera.Host = request.Host.Trim();
            camera.RtspPort = request.RtspPort;
            camera.RtspPath = request.RtspPath.Trim();
            camera.UserName = string.IsNullOrWhiteSpace(request.UserName) ? null : request.UserName.Trim();
            camera.NvrChannelName = null;
            camera.IsOnline = null;
            camera.LastSyncAt = null;
            if (!string.IsNullOrEmpty(request.Password))
                camera.PasswordEncrypted = encryption.Encrypt(request.Password);
        }
        else
        {
            // NVR-backed cameras connect through the NVR's host and credentials, so any standalone
            // connection data, including the stored password, is dropped.
            camera.Model = null;
            camera.Host = null;
            camera.RtspPort = null;
            camera.RtspPath = null;
            camera.UserName = null;
            camera.PasswordEncrypted = null;
        }
        if (request.Id == 0) db.Cameras.Add(camera);
        await db.SaveChangesAsync(ct);
        return camera;
    }

    public async Task DeleteCamera(int unitId, int id, CancellationToken ct)
    {
        var camera = await db.Cameras.SingleOrDefaultAsync(x => x.Id == id && x.UnitId == unitId, ct) ?? throw new KeyNotFoundException();
        db.Cameras.Remove(camera);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reads the NVR's proxy channel list and channel status over HTTP. It then updates or creates
    /// one camera per channel and returns the NVR's cameras ordered by channel.
    /// </summary>
    public async Task<List<ProblemReportCamera>> Sync(int unitId, int id, CancellationToken ct)
    {
        var nvr = await db.Nvrs.SingleOrDefaultAsync(x => x.Id == id && x.UnitId == unitId && x.IsActive, ct) ?? throw new ValidationException("NVR-ul nu există sau este inactiv.");
        // Requests authenticate with the NVR user and decrypted password. Redirects are not
        // followed, so a redirect response counts as a non-success status in Get.
        using var handler = new HttpClientHandler { Credentials = new NetworkCredential(nvr.UserName, encryption.Decrypt(nvr.PasswordEncrypted)), AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        // The relative ISAPI paths below resolve against this scheme, host and port origin.
        var origin = new UriBuilder(nvr.UseHttps ? "https" : "http", nvr.Host, nvr.HttpPort).Uri;
        // Get turns any non-success HTTP status into a ValidationException and parses the body as
        // XML.
        async Task<XDocument> Get(string path)
        {
            using var response = await client.GetAsync(new Uri(origin, path), ct);
            if (!response.IsSuccessStatusCode)
                throw new ValidationException($"NVR-ul a răspuns cu status {(int)response.StatusCode}. Verifică accesul ISAPI și credențialele.");
            return XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        }

        // Child elements are matched by local name only, so the XML namespace of the NVR response
        // does not matter.
        static string? Element(XElement e, string name) => e.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
        var cameraConfig = await Get("ISAPI/ContentMgmt/InputProxy/channels");
        var statusConfig = await Get("ISAPI/ContentMgmt/InputProxy/channels/status");
        // Builds channel id to online flag. Entries without a numeric id are skipped. For
        // duplicate ids the first entry wins, and only an "online" value equal to "true", ignoring
        // case, counts as online.
        var statusByChannel = statusConfig.Descendants()
            .Where(x => x.Name.LocalName == "InputProxyChannelStatus")
            .Where(x => int.TryParse(Element(x, "id"), out _))
            .GroupBy(x => int.Parse(Element(x, "id")!))
            .ToDictionary(
                x => x.Key,
                x => string.Equals(Element(x.First(), "online"), "true", StringComparison.OrdinalIgnoreCase));
        // Loaded with tracking, so the changes made in the loops below are saved by
        // SaveChangesAsync.
        var existing = await db.Cameras.Where(x => x.NvrId == id && x.UnitId == unitId).ToListAsync(ct);
        var seen = new HashSet<int>();
        foreach (var xml in cameraConfig.Descendants().Where(x => x.Name.LocalName == "InputProxyChannel"))
        {
            // Ids that are not numeric, outside 1–9999, or already seen are skipped. With ids 1, 1
            // and 2, channel 1 is processed once and channel 2 once.
            if (!int.TryParse(Element(xml, "id"), out var number) || number is < 1 or > 9999 || !seen.Add(number)) continue;
            var camera = existing.FirstOrDefault(x => x.Channel == number);
            var name = Element(xml, "name");
            if (camera == null)
            {
                // A channel without a local camera gets a new one. It is named after the NVR
                // channel, or "Camera 5" for channel 5 when the NVR name is blank.
                camera = new ProblemReportCamera { UnitId = unitId, NvrId = id, Channel = number, Name = string.IsNullOrWhiteSpace(name) ? $"Camera {number}" : name };
                db.Cameras.Add(camera);
            }
            camera.NvrChannelName = name;
            // A channel missing from the status list gets an unknown (null) online state instead
            // of offline.
            camera.IsOnline = statusByChannel.TryGetValue(number, out var online) ? online : null;
            camera.LastSyncAt = DateTime.UtcNow;
        }
        // Local cameras whose channel the NVR no longer reports are kept, not deleted. They are
        // only marked unknown, with a fresh sync time.
        foreach (var camera in existing.Where(x => !seen.Contains(x.Channel)))
        {
            camera.IsOnline = null;
            camera.LastSyncAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
        // Reloads without tracking, so the result includes the cameras created in this call.
        return await db.Cameras.AsNoTracking().Where(x => x.NvrId == id && x.UnitId == unitId).OrderBy(x => x.Channel).ToListAsync(ct);
    }

    /// <summary>
    /// Only active cameras resolve; an inactive or foreign camera gives KeyNotFoundException.
    /// </summary>
    public async Task<string> GetRtspUrl(int unitId, int cameraId, CancellationToken ct)
    {
        var camera = await db.Cameras.AsNoTracking().SingleOrDefaultAsync(x => x.Id == cameraId && x.UnitId == unitId && x.IsActive, ct)
                     ?? throw new KeyNotFoundException();
        if (camera.NvrId == null)
        {
            // Stored fields are checked again before use. The password is passed as null because
            // the user and password pairing is checked separately below against the stored
            // encrypted value.
            ValidateStandaloneConnection(
                camera.Host,
                camera.RtspPort,
                camera.RtspPath,
                camera.UserName,
                password: null);

            var standaloneHost = camera.Host!.Trim();
            // IPv6 literals must be bracketed in a URL authority, so "fe80::1" becomes
            // "[fe80::1]".
            if (IPAddress.TryParse(standaloneHost, out var address) &&
                address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                standaloneHost = $"[{address}]";
            }

            var credentials = string.Empty;
            if (!string.IsNullOrWhiteSpace(camera.UserName))
            {
                var password = string.IsNullOrEmpty(camera.PasswordEncrypted)
                    ? string.Empty
                    : encryption.Decrypt(camera.PasswordEncrypted);
                // The user name and password are escaped, so characters such as ':' or '@' inside
                // them cannot split the authority part.
                credentials = Uri.EscapeDataString(camera.UserName) + ":" +
                              Uri.EscapeDataString(password) + "@";
            }
            else if (!string.IsNullOrEmpty(camera.PasswordEncrypted))
            {
                throw new ValidationException("Configurația camerei conține o parolă, dar nu are utilizator.");
            }
            return new Uri(
                $"rtsp://{credentials}{standaloneHost}:{camera.RtspPort}{camera.RtspPath!.Trim()}")
                .AbsoluteUri;
        }
        var nvr = await db.Nvrs.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == camera.NvrId && x.UnitId == unitId && x.IsActive, ct)
            ?? throw new ValidationException("NVR-ul este inactiv.");
        // The channel path is channel * 100 + stream. Channel 3 with stream 1 gives
        // "Streaming/Channels/301", and with stream 2 gives "Streaming/Channels/302".
        return new UriBuilder("rtsp", nvr.Host, nvr.RtspPort, $"Streaming/Channels/{camera.Channel * 100 + camera.Stream}")
        {
            UserName = Uri.EscapeDataString(nvr.UserName),
            Password = Uri.EscapeDataString(encryption.Decrypt(nvr.PasswordEncrypted))
        }.Uri.AbsoluteUri;
    }

    public async Task<ProblemReportCameraLiveStream> PrepareLiveStream(int unitId, int cameraId, CancellationToken ct)
    {
        // GetRtspUrl runs first, so inactive cameras, inactive NVRs and invalid standalone
        // settings fail before anything is sent to go2rtc.
        var rtspUrl = await GetRtspUrl(unitId, cameraId, ct);
        var camera = await db.Cameras.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == cameraId && x.UnitId == unitId, ct)
            ?? throw new KeyNotFoundException();
        // Profile and quality are part of the stream name. ReleaseLiveStream rebuilds the same
        // prefix, so both formats must change together.
        var quality = camera.NvrId is null ? "direct" : camera.Stream == 1 ? "main" : "sub";
        var profile = camera.NvrId is null ? "standalone" : "nvr";
        var prefix = $"problem_reporting_unit_{unitId}_{profile}_camera_{cameraId}_{quality}";
        // The 32-character "N" GUID suffix gives each playback session its own stream name.
        var streamName = $"{prefix}_{Guid.NewGuid():N}";
        // The PATCH to a relative path registers the stream under this name and source, and relies
        // on the base address of the "Go2Rtc" named client.
        var playerPath = $"api/streams?name={Uri.EscapeDataString(streamName)}&src={Uri.EscapeDataString(rtspUrl)}";
        using var client = httpClientFactory.CreateClient("Go2Rtc");
        using var request = new HttpRequestMessage(HttpMethod.Patch, playerPath);
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Go2rtc a răspuns cu status {(int)response.StatusCode}.", null, response.StatusCode);
            return new ProblemReportCameraLiveStream(cameraId, camera.Channel, streamName);
        }
        catch
        {
            // Cleanup runs on any failure, including cancellation. It uses CancellationToken.None
            // so that it still runs after the caller's token has fired.
            try
            {
                await DeleteGo2RtcStream(client, streamName, CancellationToken.None);
            }
            catch
            {
                // Initial failure remains the actionable cause.
            }
            // The original exception is rethrown. A cleanup failure is swallowed so it cannot
            // replace it.
            throw;
        }
    }

    public async Task ReleaseLiveStream(int unitId, int cameraId, string streamName, CancellationToken ct)
    {
        // A blank stream name means nothing was opened, so release is a no-op.
        if (string.IsNullOrWhiteSpace(streamName))
            return;
        var camera = await db.Cameras.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == cameraId && x.UnitId == unitId, ct)
            ?? throw new KeyNotFoundException();
        var quality = camera.NvrId is null ? "direct" : camera.Stream == 1 ? "main" : "sub";
        var expectedPrefix = $"problem_reporting_unit_{unitId}_{(camera.NvrId is null ? "standalone" : "nvr")}_camera_{cameraId}_{quality}_";
        // The name must be exactly this camera's prefix followed by a 32-hex GUID. For unit 2,
        // standalone camera 7, that is "problem_reporting_unit_2_standalone_camera_7_direct_" plus
        // 32 characters. This stops a request from deleting another camera's stream.
        if (!streamName.StartsWith(expectedPrefix, StringComparison.Ordinal) ||
            streamName.Length != expectedPrefix.Length + 32 ||
            !Guid.TryParseExact(streamName[expectedPrefix.Length..], "N", out _))
        {
            throw new ValidationException("Sesiunea video nu este validă pentru camera selectată.");
        }
        // Abandoning a WebRTC/RTSP playback can otherwise leave go2rtc's RTSP producer open.
        using var client = httpClientFactory.CreateClient("Go2Rtc");
        await DeleteGo2RtcStream(client, streamName, ct);
    }

    private static async Task DeleteGo2RtcStream(HttpClient client, string streamName, CancellationToken ct)
    {
        // go2rtc is asked to delete the stream by passing the stream name as src.
        var streamUrl = "api/streams?src=" + Uri.EscapeDataString(streamName);
        using var request = new HttpRequestMessage(HttpMethod.Delete, streamUrl);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 means the stream is already gone, which counts as success.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            return;

        // go2rtc can remove the stream while emitting a redirect/content-negotiation
        // response. Treat a disappeared stream as successful cleanup.
        using var verification = await client.GetAsync(streamUrl, ct);
        if (verification.StatusCode == HttpStatusCode.NotFound)
            return;

        // The error reports the status of the DELETE, not of the verification GET.
        throw new HttpRequestException(
            $"Go2rtc a răspuns cu status {(int)response.StatusCode} la închiderea fluxului.",
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Returns a playback URL and the requested length in seconds. A 90-minute range returns 5400.
    /// </summary>
    public async Task<(string Url, double DurationSeconds)> GetRecordingSource(int unitId, int cameraId, ProblemReportRecordingRequest request, CancellationToken ct)
    {
        // A default DateTimeOffset is treated as a missing value. Zero-length and reversed ranges
        // are rejected.
        if (request.StartDate == default || request.EndDate == default || request.EndDate <= request.StartDate)
            throw new ValidationException("Selectează începutul și sfârșitul intervalului; sfârșitul trebuie să fie după început.");
        if (request.EndDate > DateTimeOffset.UtcNow)
            throw new ValidationException("Intervalul înregistrării nu poate fi în viitor.");
        var duration = (request.EndDate - request.StartDate).TotalSeconds;
        // At most 86400 seconds per request.
        if (duration > TimeSpan.FromHours(24).TotalSeconds)
            throw new ValidationException("Selectează un interval de cel mult 24 de ore pentru o singură cerere.");
        var camera = await db.Cameras.AsNoTracking().SingleOrDefaultAsync(x => x.Id == cameraId && x.UnitId == unitId && x.IsActive, ct)
                     ?? throw new KeyNotFoundException();
        // GetRtspUrl also applies the connection checks and supplies the host, port and
        // credentials reused for NVR playback.
        var liveUrl = await GetRtspUrl(unitId, cameraId, ct);
        DateTimeOffset start, end;
        string playbackPath;
        if (camera.NvrId != null)
        {
            // SingleAsync throws if the NVR is missing. GetRtspUrl has already required an active
            // NVR for this camera.
            var nvr = await db.Nvrs.AsNoTracking().SingleAsync(x => x.Id == camera.NvrId && x.UnitId == unitId, ct);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(nvr.TimeZoneId);
            // Times are converted to the NVR's wall clock. The format below still appends a
            // literal Z, so 10:00 UTC with an NVR zone of UTC+2 is sent as "T120000Z".
            start = TimeZoneInfo.ConvertTime(request.StartDate, timeZone);
            end = TimeZoneInfo.ConvertTime(request.EndDate, timeZone);
            // The track number is channel * 100 + 1, so channel 4 reads track 401, whatever stream
            // the camera uses live.
            playbackPath = $"/Streaming/tracks/{camera.Channel * 100 + 1}";
        }
        else
        {
            // Standalone cameras get UTC times and delegate the search to the archive client with
            // the decrypted password, or an empty one.
            start = request.StartDate.ToUniversalTime();
            end = request.EndDate.ToUniversalTime();
            var password = string.IsNullOrEmpty(camera.PasswordEncrypted)
                ? string.Empty
                : encryption.Decrypt(camera.PasswordEncrypted);
            var archive = await archiveClient.FindPlayback(camera, password, start, end, ct);
            // With no playback URL, the archive flags pick the message: motion-only recording
            // first, then event-only, otherwise no recording at all.
            if (archive.PlaybackUrl is null)
            {
                if (archive.MotionTriggeredOnly)
                    throw new ValidationException("Camera este configurată să înregistreze numai la mișcare. În intervalul selectat nu a fost detectată mișcare, deci nu există înregistrare.");
                if (archive.EventTriggeredOnly)
                    throw new ValidationException("Camera este configurată să înregistreze numai la evenimente. În intervalul selectat nu a fost declanșat niciun eveniment, deci nu există înregistrare.");
                throw new ValidationException("Camera nu are nicio înregistrare pe card în intervalul selectat.");
            }

            return (archive.PlaybackUrl, duration);
        }
        // Keeps the scheme, credentials, host and port of the live URL, and replaces its path and
        // query with the track and time range.
        var uri = new UriBuilder(liveUrl)
        {
            Path = playbackPath,
            Query = "starttime=" + start.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) +
                    "&endtime=" + end.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
        };
        return (uri.Uri.AbsoluteUri, duration);
    }

    /// <summary>
    /// Shared by SaveCamera for incoming values and by GetRtspUrl for stored values. The checks run
    /// in order, so the first failing rule gives the message.
    /// </summary>
    private static void ValidateStandaloneConnection(
        string? host,
        int? rtspPort,
        string? rtspPath,
        string? userName,
        string? password)
    {
        if (string.IsNullOrWhiteSpace(host) ||
            Uri.CheckHostName(host.Trim()) == UriHostNameType.Unknown)
        {
            throw new ValidationException(
                "Completează adresa IP sau hostname-ul camerei, fără protocol, port sau cale.");
        }
        // A null port fails the same way as 0 or 65536.
        if (rtspPort is null or < 1 or > 65535)
            throw new ValidationException("Portul RTSP al camerei nu este valid.");
        // The path is appended directly after the port when the URL is built, so it must start
        // with '/'.
        if (string.IsNullOrWhiteSpace(rtspPath) || !rtspPath.Trim().StartsWith('/'))
            throw new ValidationException("Calea RTSP este obligatorie și trebuie să înceapă cu /.");
        var path = rtspPath.Trim();
        // '#', backslashes, whitespace and control characters would change how the built RTSP URL
        // is parsed, so they are rejected.
        if (path.Contains('#') || path.Contains('\\') ||
            path.Any(x => char.IsWhiteSpace(x) || char.IsControl(x)))
        {
            throw new ValidationException("Calea RTSP conține caractere nepermise.");
        }
        // A password is not allowed without a user name, because the URL carries credentials only
        // when a user name is present.
        if (string.IsNullOrWhiteSpace(userName) && !string.IsNullOrEmpty(password))
            throw new ValidationException("Utilizatorul este obligatoriu când camera are o parolă configurată.");
    }
}
