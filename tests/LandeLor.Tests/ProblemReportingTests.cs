using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class ProblemReportingTests(AppFixture app)
{
    static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Monitor_Oficial_section_is_saved_served_publicly_and_cloned()
    {
        var admin = await app.SignInAsync();
        var saved = await Json(await admin.PutAsJsonAsync("/api/monitor-oficial", new
        {
            name = "Monitorul Oficial Local",
            cards = new object[]
            {
                new { name = "Hotarari", sortOrder = 1, hasSubCards = true, subCards = new[] { new { name = "2024", actionType = "link", actionUrl = "https://x.ro/2024" } } },
                new { name = "Dispozitii", sortOrder = 2, actionType = "link", actionUrl = "https://x.ro/d" }
            }
        }));
        Assert.Equal(2, saved.GetProperty("cards").GetArrayLength());
        var key = (await Json(await admin.PostAsync($"/api/monitor-oficial/{saved.GetProperty("id").GetInt32()}/js", null))).GetProperty("embedKey").GetString();

        var pub = await Json(await app.Client.GetAsync($"/api/public/monitor-oficial/{key}"));
        Assert.Equal("2024", pub.GetProperty("cards")[0].GetProperty("subCards")[0].GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync("/api/public/monitor-oficial/none")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/monitor-oficial/999999/js", null)).StatusCode);

        await Json(await admin.PostAsync("/api/monitor-oficial/clone/2", null));
        var other = await app.SignInAsync("ion.ionescu", "parola123");
        var cloned = await Json(await other.GetAsync("/api/monitor-oficial"));
        Assert.Equal("Monitorul Oficial Local", cloned.GetProperty("name").GetString());
        Assert.Equal(["Hotarari", "Dispozitii"], cloned.GetProperty("cards").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Nvr_is_saved_synced_streamed_played_back_and_its_cameras_kept()
    {
        var admin = await app.SignInAsync();
        var port = new Uri(app.HostsAddress).Port;
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        foreach (var (id, ip) in new[] { (1, "10.0.0.11"), (2, "") })
            await hosts.PostAsync("/ISAPI/ContentMgmt/InputProxy/channels", new StringContent($"<InputProxyChannel><id>{id}</id><name>Intrare {id}</name><sourceInputPortDescriptor><ipAddress>{ip}</ipAddress></sourceInputPortDescriptor></InputProxyChannel>"));

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/problem-reporting/nvrs", new { name = "NVR", host = "127.0.0.1", userName = "admin", httpPort = port })).StatusCode);
        var nvr = await Json(await admin.PutAsJsonAsync("/api/problem-reporting/nvrs", new { name = "NVR", host = "127.0.0.1", userName = "admin", password = "p@ss", httpPort = port }));
        var nvrId = nvr.GetProperty("id").GetInt32();
        Assert.False(nvr.TryGetProperty("passwordEncrypted", out _));

        var cameras = await Json(await admin.PostAsync($"/api/problem-reporting/nvrs/{nvrId}/sync", null));
        Assert.Equal([("Intrare 1", true), ("Intrare 2", false)], cameras.EnumerateArray().Select(c => (c.GetProperty("name").GetString(), c.GetProperty("isOnline").GetBoolean())));
        var cameraId = cameras[0].GetProperty("id").GetInt32();
        Assert.Equal("rtsp://admin:p%40ss@127.0.0.1:554/Streaming/Channels/101", (await Json(await admin.GetAsync($"/api/problem-reporting/cameras/{cameraId}/rtsp"))).GetProperty("url").GetString());

        var live = await Json(await admin.PostAsync($"/api/problem-reporting/cameras/{cameraId}/live", null));
        var stream = live.GetProperty("streamName").GetString()!;
        Assert.Equal("rtsp://admin:p%40ss@127.0.0.1:554/Streaming/Channels/101", (await hosts.GetFromJsonAsync<JsonElement>($"/api/streams?src={stream}")).GetProperty("producers")[0].GetProperty("url").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/problem-reporting/cameras/{cameraId}/live/other")).StatusCode);
        await Json(await admin.DeleteAsync($"/api/problem-reporting/cameras/{cameraId}/live/{stream}"));
        Assert.Equal(HttpStatusCode.NotFound, (await hosts.GetAsync($"/api/streams?src={stream}")).StatusCode);

        var start = new DateTimeOffset(2024, 1, 10, 10, 0, 0, TimeSpan.Zero);
        var recording = await Json(await admin.PostAsJsonAsync($"/api/problem-reporting/cameras/{cameraId}/recording", new { startDate = start, endDate = start.AddMinutes(30) }));
        Assert.Equal("rtsp://admin:p%40ss@127.0.0.1:554/Streaming/tracks/101?starttime=20240110T120000Z&endtime=20240110T123000Z", recording.GetProperty("url").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/problem-reporting/cameras/{cameraId}/recording", new { startDate = DateTimeOffset.UtcNow, endDate = DateTimeOffset.UtcNow.AddHours(1) })).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/problem-reporting/nvrs/{nvrId}")).StatusCode);
        var other = await app.SignInAsync("ion.ionescu", "parola123");
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/problem-reporting/cameras/{cameraId}/rtsp")).StatusCode);
    }

    [Fact]
    public async Task Standalone_camera_playback_is_found_on_the_camera()
    {
        var admin = await app.SignInAsync();
        var camera = await Json(await admin.PutAsJsonAsync("/api/problem-reporting/cameras", new
        {
            name = "Strada Mare", host = "ipcam.local", rtspPort = 8554, rtspPath = "/live", userName = "op", password = "pw", latitude = 45.1, longitude = 24.2
        }));
        var id = camera.GetProperty("id").GetInt32();
        Assert.Contains(Assert.Single((await Json(await admin.GetAsync("/api/problem-reporting/cameras?mapOnly=true"))).EnumerateArray(), c => c.GetProperty("id").GetInt32() == id).GetProperty("name").GetString(), "Strada Mare");

        var start = new DateTimeOffset(2024, 7, 1, 8, 0, 0, TimeSpan.Zero);
        var recording = await Json(await admin.PostAsJsonAsync($"/api/problem-reporting/cameras/{id}/recording", new { startDate = start, endDate = start.AddHours(1) }));
        Assert.Equal("rtsp://op:pw@ipcam.local:8554/Streaming/tracks/101/?starttime=20240701T090000Z&endtime=20240701T100000Z", recording.GetProperty("url").GetString());
        await Json(await admin.DeleteAsync($"/api/problem-reporting/cameras/{id}"));
    }
}
