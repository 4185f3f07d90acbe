using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;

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
    [Fact]
    public async Task Public_report_goes_from_emailed_code_through_statuses_photos_chat_and_feedback()
    {
        // Unit 2, so that the photos it files stay out of other tests' unit 1.
        var admin = await app.SignInAsync("ion.ionescu", "parola123");
        var category = await Json(await admin.PostAsJsonAsync("/api/problem-reporting/categories", new
        {
            name = "Iluminat " + Guid.NewGuid().ToString("N")[..6], isActive = true, isPublicFormEnabled = true, isPublicMapEnabled = true, allowPhotos = true, askLocation = true
        }));
        var categoryId = category.GetProperty("id").GetInt32();
        var fields = await Json(await admin.PutAsJsonAsync($"/api/problem-reporting/categories/{categoryId}/metadata", new
        {
            metadata = new object[] { new { label = "Numar stâlp", fieldType = "NUMBER", isRequired = true, isPublic = true }, new { label = " " } }
        }));
        Assert.Equal(("numar_stalp", "number"), (fields[0].GetProperty("fieldKey").GetString(), fields[0].GetProperty("fieldType").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/problem-reporting/categories/{categoryId}/metadata", new { metadata = new[] { new { label = "x", fieldType = "culoare" } } })).StatusCode);
        var alerts = await Json(await admin.PutAsJsonAsync($"/api/problem-reporting/categories/{categoryId}/alerts", new { alerts = new object[] { new { displayName = "Dispecer", email = "dispecer@primarie.ro", isActive = true }, new { displayName = "Fara contact" } } }));
        Assert.Equal("Email", Assert.Single(alerts.EnumerateArray()).GetProperty("alertChannel").GetString());
        await Json(await admin.PutAsJsonAsync($"/api/problem-reporting/categories/{categoryId}/permissions", new { permissions = new[] { new { principalType = "user", principalId = 1, canView = true } } }));

        var key = (await Json(await admin.PostAsync($"/api/problem-reporting/categories/{categoryId}/js", null))).GetProperty("embedKey").GetString()!;
        var widget = await app.Client.GetStringAsync($"/api/public/problem-reporting/widget.js?key={key}");
        Assert.Contains($"\"embedKey\":\"{key}\"", widget);
        Assert.Contains("metadataValues: values()", widget);
        Assert.Contains("cat().askLocation && !cat().metadata.some(m => m.fieldKey === 'address')", widget);
        Assert.Contains((await Json(await app.Client.GetAsync($"/api/public/problem-reporting/categories/{key}"))).EnumerateArray(), c => c.GetProperty("id").GetInt32() == categoryId);

        var email = $"cetatean{categoryId}@mail.ro";
        await Json(await app.Client.PostAsJsonAsync("/api/public/problem-reporting/2/validation-code", new { problemReportCategoryId = categoryId, reporterName = "Ana", reporterEmail = email }));
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        async Task<JsonElement[]> Mails() => (await hosts.GetFromJsonAsync<JsonElement>($"/v3/mail/send?to={email}")).EnumerateArray().ToArray();
        var code = System.Text.RegularExpressions.Regex.Match((await Mails())[0].GetProperty("text").GetString()!, @"validare este: (\w+)").Groups[1].Value;
        object Report(string c) => new
        {
            problemReportCategoryId = categoryId, title = "Bec ars", reporterName = "Ana", reporterEmail = email, address = "Str. Mare 1", latitude = 45.5, longitude = 25.1, emailValidationCode = c,
            metadataValues = new[] { new { fieldKey = "numar_stalp", label = "Numar stalp", fieldType = "number", valueNumber = 12 } }
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Client.PostAsJsonAsync("/api/public/problem-reporting/2/reports", Report(code))).StatusCode);
        Assert.False((await Json(await app.Client.PostAsync("/api/public/problem-reporting/validate-email?token=000", null))).GetProperty("valid").GetBoolean());
        Assert.True((await Json(await app.Client.PostAsync($"/api/public/problem-reporting/validate-email?token={code}", null))).GetProperty("valid").GetBoolean());
        var report = await Json(await app.Client.PostAsJsonAsync("/api/public/problem-reporting/2/reports", Report(code)));
        var reportId = report.GetProperty("id").GetInt32();
        Assert.Equal("new", report.GetProperty("status").GetString());

        Assert.Contains((await Json(await admin.PostAsJsonAsync("/api/problem-reporting/reports/search", new { categoryId }))).EnumerateArray(), r => r.GetProperty("id").GetInt32() == reportId);
        Assert.Equal(1, (await Json(await admin.PostAsJsonAsync("/api/problem-reporting/reports/page?pageSize=5", new { categoryId }))).GetProperty("totalCount").GetInt32());
        Assert.Single((await Json(await admin.PostAsJsonAsync("/api/problem-reporting/reports/map", new { categoryId }))).EnumerateArray());
        Assert.Contains((await Json(await app.Client.GetAsync("/api/public/problem-reporting/2/map"))).EnumerateArray(), r => r.GetProperty("id").GetInt32() == reportId);
        var other = await app.SignInAsync();
        Assert.Equal(HttpStatusCode.BadRequest, (await other.GetAsync($"/api/problem-reporting/reports/{reportId}")).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/problem-reporting/reports/{reportId}/status", new { status = "done" })).StatusCode);
        Assert.Equal("inProgress", (await Json(await admin.PutAsJsonAsync($"/api/problem-reporting/reports/{reportId}/status", new { status = "INPROGRESS" }))).GetProperty("status").GetString());

        using var form = new MultipartFormDataContent { { new ByteArrayContent([255, 216, 255, 1]), "files", "stalp.jpg" } };
        var photo = (await Json(await admin.PostAsync($"/api/problem-reporting/reports/{reportId}/photos", form)))[0].GetProperty("id").GetInt32();
        await Json(await admin.DeleteAsync($"/api/problem-reporting/photos/{photo}"));
        using var publicForm = new MultipartFormDataContent { { new ByteArrayContent([255, 216, 255, 2]), "files", "public.jpg" } };
        Assert.Single((await Json(await app.Client.PostAsync($"/api/public/problem-reporting/2/reports/{reportId}/photos", publicForm))).EnumerateArray());
        Assert.Single((await Json(await admin.GetAsync($"/api/problem-reporting/reports/{reportId}"))).GetProperty("photos").EnumerateArray());

        await Json(await admin.PostAsJsonAsync($"/api/problem-reporting/reports/{reportId}/chat", new { message = "Venim maine." }));
        string chatToken, feedbackToken;
        using (var scope = app.Factory.Services.CreateScope())
            chatToken = (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsProblemReports.SingleAsync(r => r.Id == reportId)).PublicChatToken!;
        await Json(await app.Client.PostAsJsonAsync($"/api/public/problem-reporting/chat/{chatToken}", new { message = "Multumesc" }));
        var chat = await Json(await app.Client.GetAsync($"/api/public/problem-reporting/chat/{chatToken}"));
        Assert.Equal(2, chat.GetProperty("messages").GetArrayLength());
        Assert.Equal(2, (await Json(await admin.GetAsync($"/api/problem-reporting/reports/{reportId}/chat"))).GetProperty("messages").GetArrayLength());

        Assert.Equal("done", (await Json(await admin.PostAsJsonAsync($"/api/problem-reporting/reports/{reportId}/resolve", new { resolutionText = "Bec inlocuit" }))).GetProperty("status").GetString());
        Assert.True((await Mails()).Length >= 4);
        using (var scope = app.Factory.Services.CreateScope())
            feedbackToken = (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsProblemReports.SingleAsync(r => r.Id == reportId)).FeedbackToken!;
        await Json(await app.Client.PostAsJsonAsync($"/api/public/problem-reporting/feedback/{feedbackToken}", new { rating = 3, comment = "Rapid" }));
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Client.PostAsJsonAsync($"/api/public/problem-reporting/feedback/{feedbackToken}", new { rating = 2 })).StatusCode);
        var dashboard = await Json(await admin.GetAsync($"/api/problem-reporting/feedback?categoryId={categoryId}"));
        Assert.Equal((reportId, 3, true), (dashboard.GetProperty("items")[0].GetProperty("reportId").GetInt32(), dashboard.GetProperty("items")[0].GetProperty("rating").GetInt32(), dashboard.GetProperty("items")[0].GetProperty("feedbackSubmitted").GetBoolean()));

        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            (await db.DmsProblemReportResolutions.SingleAsync(r => r.ProblemReportId == reportId)).ResolvedAt = DateTime.Now.AddDays(-10);
            await db.SaveChangesAsync();
        }
        Assert.True((await Json(await admin.PostAsync("/api/problem-reporting/chat/cleanup", null))).GetProperty("deleted").GetInt32() >= 2);
        Assert.Equal(0, (await Json(await admin.GetAsync($"/api/problem-reporting/reports/{reportId}/chat"))).GetProperty("messages").GetArrayLength());
    }

}
