/*
 * Exercises the announcements API end to end through signed-in clients from AppFixture: categories
 * and their per-user permissions, announcement editing, search and visibility, Facebook settings
 * and publishing, the embed script and anonymous public feeds, attachments, author names and
 * OpenAI cover generation. Every test makes its own category with a random name and, for Facebook,
 * its own page id, because all tests in the AppCollection share one database and one hosts server.
 * Several checks read results back from the hosts server at app.HostsAddress, such as the Facebook
 * feed it records.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class AnnouncementsTests(AppFixture app)
{
    /// <summary>
    /// Converts the current UTC time to Europe/Bucharest wall-clock time through TimeZoneConverter,
    /// which resolves the IANA zone id on any OS; the result has DateTimeKind.Unspecified, so
    /// System.Text.Json writes it without an offset.
    /// </summary>
    static DateTime RoNow() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest"));

    /// <summary>
    /// Asserts success before parsing, with the response body as the failure message, so a 400's
    /// error text shows in the test output instead of a later JSON error.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Signs in as the default admin unless a client is passed in (the attachments test passes a
    /// unit-2 client). It names the category "Cat " plus the first six hex digits of a new GUID,
    /// e.g. "Cat 3f9a1c", and returns the same client so later calls keep that owner's session.
    /// </summary>
    async Task<(HttpClient admin, int categoryId)> CategoryAsync(string displayMode = "cards", HttpClient? admin = null)
    {
        admin ??= await app.SignInAsync();
        var category = await Json(await admin.PostAsJsonAsync("/api/announcements/categories",
            new { name = "Cat " + Guid.NewGuid().ToString("N")[..6], allowSearch = true, isActive = true, displayMode }));
        return (admin, category.GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Every announcement gets the same HTML body, which the Facebook test later expects as the
    /// plain text "Text important". A publishFrom in the future keeps the announcement out of the
    /// default listing and out of the public feed.
    /// </summary>
    static async Task<int> AnnouncementAsync(HttpClient client, int categoryId, string title = "Anunt", object? publishFrom = null) =>
        (await Json(await client.PostAsJsonAsync($"/api/announcements/categories/{categoryId}/announcements",
            new { title, contentHtml = "<p>Text <b>important</b></p>", publishFrom }))).GetProperty("id").GetInt32();

    [Fact]
    public async Task Categories_are_created_listed_updated_and_deleted_by_their_owner_only()
    {
        var (admin, id) = await CategoryAsync();
        // Name and display mode are sent padded and mixed-case: " Noutati " comes back as
        // "Noutati" and " List " as "list".
        var updated = await Json(await admin.PutAsJsonAsync($"/api/announcements/categories/{id}", new { name = " Noutati ", displayMode = " List ", isActive = true }));
        Assert.Equal("Noutati", updated.GetProperty("name").GetString());
        Assert.Equal("list", updated.GetProperty("displayMode").GetString());
        // The category's creator holds the right to manage its permissions.
        Assert.True(updated.GetProperty("rights").GetProperty("canManagePermissions").GetBoolean());

        // A second seeded user who does not own the category.
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.DeleteAsync($"/api/announcements/categories/{id}")).StatusCode);
        // "grid" is refused with 400; "cards" and "list" are the modes these tests see accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/announcements/categories/{id}", new { name = "x", displayMode = "grid" })).StatusCode);

        Assert.True((await admin.DeleteAsync($"/api/announcements/categories/{id}")).IsSuccessStatusCode);
        // Deletion removes the category from the owner's list, not just from its detail route.
        var list = await Json(await admin.GetAsync("/api/announcements/categories"));
        Assert.DoesNotContain(list.EnumerateArray(), c => c.GetProperty("id").GetInt32() == id);
    }

    [Fact]
    public async Task Saved_user_permissions_are_honoured()
    {
        var (admin, id) = await CategoryAsync();
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        // Before any permission is saved, a non-owner cannot add announcements.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.PostAsJsonAsync($"/api/announcements/categories/{id}/announcements", new { title = "t", contentHtml = "c" })).StatusCode);

        // Three rows are sent: two for user 2, differing in type casing and canEdit, and one with
        // principalId 0 and no type. The response holds a single row, typed "User" and with
        // canEdit true, so the duplicates collapse into one row and the id-0 row is dropped.
        var saved = await Json(await admin.PutAsJsonAsync($"/api/announcements/categories/{id}/permissions", new
        {
            permissions = new object[] { new { principalType = "user", principalId = 2, canAdd = true }, new { principalType = "User", principalId = 2, canAdd = true, canEdit = true }, new { principalId = 0, canAdd = true } }
        }));
        var row = Assert.Single(saved.EnumerateArray());
        Assert.Equal("User", row.GetProperty("principalType").GetString());
        Assert.True(row.GetProperty("canEdit").GetBoolean());

        // With canAdd now granted, the same user can post.
        var announcementId = await AnnouncementAsync(ana, id);
        // Deleting is refused because canDelete was never granted, and permissions stay with the
        // owner.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.DeleteAsync($"/api/announcements/{announcementId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.PutAsJsonAsync($"/api/announcements/categories/{id}/permissions", new { permissions = Array.Empty<object>() })).StatusCode);
    }

    [Fact]
    public async Task Announcements_are_created_edited_listed_and_deleted()
    {
        var (admin, id) = await CategoryAsync();
        var announcementId = await AnnouncementAsync(admin, id);
        // Dated two days ahead, so it is hidden from the default listing but counted by
        // includeInactive.
        await AnnouncementAsync(admin, id, "Viitor", RoNow().AddDays(2));
        // Marks the announcement permanent while sending an expiry in the past; the response's
        // null expiresAt shows that permanence clears the expiry.
        var edited = await Json(await admin.PutAsJsonAsync($"/api/announcements/{announcementId}", new { title = "Ședință anuală", contentHtml = "nou", isPermanent = true, expiresAt = RoNow().AddDays(-1) }));
        Assert.Equal("Ședință anuală", edited.GetProperty("title").GetString());
        Assert.Equal(JsonValueKind.Null, edited.GetProperty("expiresAt").ValueKind);
        // A cover id that names no attachment of this announcement is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/announcements/{announcementId}", new { title = "t", contentHtml = "c", coverAttachmentId = 999999 })).StatusCode);

        // "sedinta" finds "Ședință anuală", so the search ignores diacritics and case; the single
        // hit also shows the future announcement is excluded.
        var visible = await Json(await admin.GetAsync($"/api/announcements/categories/{id}/announcements?search=sedinta"));
        Assert.Equal(announcementId, Assert.Single(visible.EnumerateArray()).GetProperty("id").GetInt32());
        Assert.Equal(2, (await Json(await admin.GetAsync($"/api/announcements/categories/{id}/announcements?includeInactive=true"))).GetArrayLength());

        Assert.True((await admin.DeleteAsync($"/api/announcements/{announcementId}")).IsSuccessStatusCode);
        // After the delete, only the future announcement remains, and the default listing hides
        // it, so the count is zero.
        Assert.Equal(0, (await Json(await admin.GetAsync($"/api/announcements/categories/{id}/announcements"))).GetArrayLength());
    }

    [Fact]
    public async Task Facebook_settings_are_saved_tested_and_an_expired_token_is_refused()
    {
        // Signs in as a unit-2 admin, so the unit's Facebook settings stay apart from those other
        // tests change.
        var admin = await app.SignInAsync("ion.ionescu", "parola123");
        // Enabling Facebook without any access token is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/announcements/facebook", new { isEnabled = true, facebookPageId = "p1" })).StatusCode);
        // The response reports only whether a token is stored, and the Graph API version "V21.0"
        // is lowercased to "v21.0".
        var saved = await Json(await admin.PutAsJsonAsync("/api/announcements/facebook", new { isEnabled = true, facebookPageId = "unit2page", facebookPageAccessToken = "tok", graphApiVersion = "V21.0" }));
        Assert.True(saved.GetProperty("hasAccessToken").GetBoolean());
        Assert.Equal("v21.0", saved.GetProperty("graphApiVersion").GetString());
        // The test call reaches the hosts server, which answers with the page name "Pagina
        // unit2page".
        Assert.Equal("Pagina unit2page", (await Json(await admin.PostAsync("/api/announcements/facebook/test", null))).GetProperty("name").GetString());

        // Leaves the stored token in place but sets its expiry one minute ago; the response is not
        // checked here.
        await admin.PutAsJsonAsync("/api/announcements/facebook", new { isEnabled = true, facebookPageId = "unit2page", tokenExpiresAt = RoNow().AddMinutes(-1) });
        // The test call now fails with 400 and an error text containing "expirat" instead of
        // calling out.
        var error = await admin.PostAsync("/api/announcements/facebook/test", null);
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        Assert.Contains("expirat", await error.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Announcements_are_published_to_Facebook_now_and_on_schedule()
    {
        var (admin, id) = await CategoryAsync();
        // A page id per category keeps this test's feed free of posts from other tests.
        var page = "page" + id;
        await Json(await admin.PutAsJsonAsync("/api/announcements/facebook", new { isEnabled = true, facebookPageId = page, facebookPageAccessToken = "tok" }));
        var now = await AnnouncementAsync(admin, id, "Acum");
        // An empty body publishes at once; on this fresh page it is post 1, hence the URL ending
        // in posts/1.
        var published = await Json(await admin.PostAsJsonAsync($"/api/announcements/{now}/facebook", new { }));
        Assert.Equal("Published", published.GetProperty("status").GetString());
        Assert.Equal($"https://www.facebook.com/{page}/posts/1", published.GetProperty("facebookPostUrl").GetString());
        // Publishing again with a new message still reports Published, yet the final feed holds
        // exactly two posts, so the repeat adds no post.
        Assert.Equal("Published", (await Json(await admin.PostAsJsonAsync($"/api/announcements/{now}/facebook", new { message = "again" }))).GetProperty("status").GetString());

        // Becomes visible two seconds from now, so publishing it only schedules the post.
        var later = await AnnouncementAsync(admin, id, "Mai tarziu", RoNow().AddSeconds(2));
        Assert.Equal("Scheduled", (await Json(await admin.PostAsJsonAsync($"/api/announcements/{later}/facebook", new { message = "Programat" }))).GetProperty("status").GetString());

        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        JsonElement posts = default;
        // Polls the recorded feed once a second, at most 60 times, until it holds two posts. The
        // first pass skips the length check because posts is still default, and the delay runs
        // after each fetch.
        for (var i = 0; i < 60 && (i == 0 || posts.GetArrayLength() < 2); i++, await Task.Delay(1000))
            posts = (await hosts.GetFromJsonAsync<JsonElement>($"/v25.0/{page}/feed")).GetProperty("data");
        // With no message given, the post is built from the title and the content stripped of
        // tags, e.g. "📢 Acum\n\nText important"; the scheduled post carries the explicit message
        // "Programat" as sent.
        Assert.Equal(["📢 Acum\n\nText important", "Programat"], posts.EnumerateArray().Select(p => p.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Embed_script_widget_and_public_feed_are_served_and_views_counted()
    {
        var (admin, id) = await CategoryAsync();
        var announcementId = await AnnouncementAsync(admin, id, "Public");
        // A future announcement, hidden from the public feed but listed by the category endpoint
        // below.
        await AnnouncementAsync(admin, id, "Ascuns", RoNow().AddDays(3));
        var js = await Json(await admin.PostAsync($"/api/announcements/categories/{id}/js", null));
        var key = js.GetProperty("embedKey").GetString()!;
        Assert.Contains($"/api/AnnouncementPublic/widget.js?key={key}", js.GetProperty("js").GetString());
        // Asking for the script again returns the same embed key, so the key is stable per
        // category.
        Assert.Equal(key, (await Json(await admin.PostAsync($"/api/announcements/categories/{id}/js", null))).GetProperty("embedKey").GetString());

        // app.Client carries no bearer token, so the widget and public feeds are served
        // anonymously.
        var widget = await app.Client.GetStringAsync($"/api/AnnouncementPublic/widget.js?key={key}");
        Assert.Contains($"\"embedKey\":\"{key}\"", widget);
        // The config placeholder in the script has been replaced by JSON that holds the key.
        Assert.DoesNotContain("__PELVAVIO_ANNOUNCEMENT_CONFIG__", widget);

        var feed = await Json(await app.Client.GetAsync($"/api/AnnouncementPublic/public/{key}"));
        Assert.Equal("cards", feed.GetProperty("displayMode").GetString());
        Assert.Equal("Public", Assert.Single(feed.GetProperty("announcements").EnumerateArray()).GetProperty("title").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync("/api/AnnouncementPublic/public/nokey")).StatusCode);
        // The category-by-key endpoint lists both announcements, the future one included, while
        // the public feed above lists one.
        Assert.Equal(2, (await Json(await app.Client.GetAsync($"/api/AnnouncementPublic/category/{key}"))).GetProperty("announcements").GetArrayLength());
        Assert.Equal(id, (await Json(await app.Client.GetAsync($"/api/AnnouncementPublic/category-by-id/{id}"))).GetProperty("id").GetInt32());

        // Each view POST counts, with no per-client deduplication: two posts give totalViews 2.
        await app.Client.PostAsync($"/api/AnnouncementPublic/announcements/{announcementId}/view", null);
        await app.Client.PostAsync($"/api/AnnouncementPublic/announcements/{announcementId}/view", null);
        var stats = await Json(await admin.GetAsync($"/api/announcements/categories/{id}/analytics"));
        Assert.Equal(2, stats.GetProperty("totalViews").GetInt64());
        var ana = await app.SignInAsync("ana.popescu", "parola123");
        // Analytics are refused to a user without rights on the category.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.GetAsync($"/api/announcements/categories/{id}/analytics")).StatusCode);

        // A category made inactive is no longer published, by key or by id.
        await Json(await admin.PutAsJsonAsync($"/api/announcements/categories/{id}", new { name = "Inactiva", displayMode = "cards", isActive = false }));
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync($"/api/AnnouncementPublic/category/{key}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync($"/api/AnnouncementPublic/category-by-id/{id}")).StatusCode);
    }

    [Fact]
    public async Task Attachments_are_uploaded_previewed_downloaded_posted_as_cover_and_deleted()
    {
        // Unit 2, so that the files it makes stay out of other tests' unit 1.
        var (admin, id) = await CategoryAsync("cards", await app.SignInAsync("ion.ionescu", "parola123"));
        var announcementId = await AnnouncementAsync(admin, id, "Cu fișiere");
        // Sends one file per multipart form under the field "files"; the isCoverImage query flag
        // marks it as the cover, and the response must hold exactly one attachment.
        async Task<JsonElement> Upload(string name, string type, byte[] bytes, bool cover)
        {
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new(type);
            form.Add(file, "files", name);
            return Assert.Single((await Json(await admin.PostAsync($"/api/announcements/{announcementId}/attachments?isCoverImage={cover}", form))).EnumerateArray());
        }
        // A seven-byte body; the Facebook post later reports imageBytes 7 for it.
        var cover = await Upload("coperta.png", "image/png", [137, 80, 78, 71, 1, 2, 3], true);
        var text = await Upload("nota.txt", "text/plain", "Continut nota"u8.ToArray(), false);
        var coverId = cover.GetProperty("id").GetInt32();
        var textId = text.GetProperty("id").GetInt32();
        // Uploading with the cover flag sets the announcement's coverAttachmentId.
        Assert.Equal(coverId, (await Json(await admin.GetAsync($"/api/announcements/categories/{id}/announcements"))).EnumerateArray().Single().GetProperty("coverAttachmentId").GetInt32());

        // A plain-text attachment is previewed as a generated PDF whose body starts with "%PDF".
        var preview = await admin.GetAsync($"/api/announcements/attachments/{textId}/preview");
        Assert.Equal("application/pdf", preview.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("%PDF", await preview.Content.ReadAsStringAsync());

        // Redirects are turned off so the 302 and its Location header can be read; the blob URL is
        // then fetched with a separate plain HttpClient.
        var anonymous = app.Factory.CreateClient(new() { AllowAutoRedirect = false });
        var download = await anonymous.GetAsync($"/api/AnnouncementPublic/attachments/{textId}/download");
        Assert.Equal(HttpStatusCode.Redirect, download.StatusCode);
        using (var blob = new HttpClient())
            Assert.Equal("Continut nota", await blob.GetStringAsync(download.Headers.Location));
        // The one anonymous download above is the one counted in totalDownloads.
        Assert.Equal(1, (await Json(await admin.GetAsync($"/api/announcements/categories/{id}/analytics"))).GetProperty("totalDownloads").GetInt64());
        // The links of the public feeds: the PDF preview, the public page and its download link (with the blob's content type).
        var key = (await Json(await admin.PostAsync($"/api/announcements/categories/{id}/js", null))).GetProperty("embedKey").GetString();
        // Both public feeds hold only this announcement, so element 0 is it.
        var feed = (await Json(await anonymous.GetAsync($"/api/AnnouncementPublic/public/{key}"))).GetProperty("announcements")[0];
        var shown = (await Json(await anonymous.GetAsync($"/api/AnnouncementPublic/category/{key}"))).GetProperty("announcements")[0];
        var pdf = await anonymous.GetAsync(feed.GetProperty("attachments")[0].GetProperty("previewUrl").GetString());
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());
        // The publicUrl serves an HTML page that loads the widget script with this category's key.
        var publicPage = await anonymous.GetAsync(shown.GetProperty("publicUrl").GetString());
        Assert.Equal("text/html", publicPage.Content.Headers.ContentType?.MediaType);
        Assert.Contains($"/api/AnnouncementPublic/widget.js?key={key}", await publicPage.Content.ReadAsStringAsync());
        var downloadUrl = shown.GetProperty("attachments").EnumerateArray().Single(a => a.GetProperty("id").GetInt32() == textId).GetProperty("downloadUrl").GetString()!;
        // The download URL carries the embed key; with any other key it gives 404, so an
        // attachment is served only under its own category's key.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync(downloadUrl.Replace(key!, "alta-cheie"))).StatusCode);
        using (var blob = new HttpClient())
        {
            var stored = await blob.GetAsync((await anonymous.GetAsync(downloadUrl)).Headers.Location);
            // The blob keeps the content type given at upload, text/plain, along with the bytes.
            Assert.Equal(("text/plain", "Continut nota"), (stored.Content.Headers.ContentType?.MediaType, await stored.Content.ReadAsStringAsync()));
        }

        var page = "covers" + id;
        await Json(await admin.PutAsJsonAsync("/api/announcements/facebook", new { isEnabled = true, facebookPageId = page, facebookPageAccessToken = "tok" }));
        // The announcement has a cover, so it goes out as a "photos" post carrying the cover's
        // file name and its 7 bytes; on this fresh page it is element 0 of the feed.
        await Json(await admin.PostAsJsonAsync($"/api/announcements/{announcementId}/facebook", new { }));
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        var post = (await hosts.GetFromJsonAsync<JsonElement>($"/v25.0/{page}/feed")).GetProperty("data")[0];
        Assert.Equal(("photos", "coperta.png", 7), (post.GetProperty("kind").GetString(), post.GetProperty("image").GetString(), post.GetProperty("imageBytes").GetInt32()));

        // Deleting the cover clears coverAttachmentId, leaves the text attachment, and makes the
        // cover's public preview 404.
        Assert.True((await admin.DeleteAsync($"/api/announcements/attachments/{coverId}")).IsSuccessStatusCode);
        var left = (await Json(await admin.GetAsync($"/api/announcements/categories/{id}/announcements"))).EnumerateArray().Single();
        Assert.Equal(JsonValueKind.Null, left.GetProperty("coverAttachmentId").ValueKind);
        Assert.Equal(textId, Assert.Single(left.GetProperty("attachments").EnumerateArray()).GetProperty("id").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync($"/api/AnnouncementPublic/attachments/{coverId}/preview")).StatusCode);
    }

    [Fact]
    public async Task Author_names_come_from_the_author_or_its_user()
    {
        // Author rows are written straight through the DbContext in their own scope, which is
        // disposed before the HTTP calls read them.
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // User 2 is ana.popescu of the directory; user 5 is named by its e-mail only (elena.dobre@consiliu.example).
            db.AuthorUsers.AddRange(new AuthorUser { Id = 7101, Name = " Autor Explicit " }, new AuthorUser { Id = 7102, UserId = 2 }, new AuthorUser { Id = 7103, UserId = 5 });
            await db.SaveChangesAsync();
        }
        var admin = await app.SignInAsync();
        // The null and 0 ids are accepted alongside real ones; only the three real ids are looked
        // up in the result.
        var names = await Json(await admin.PostAsJsonAsync("/api/announcements/authors", new int?[] { 7101, 7102, 7103, null, 0 }));
        // An explicit Name wins and is trimmed.
        Assert.Equal("Autor Explicit", names.GetProperty("7101").GetString());
        Assert.Equal("ana.popescu", names.GetProperty("7102").GetString());
        // A user with no display name gets one built from the e-mail's local part, split at the
        // dot and capitalised.
        Assert.Equal("Elena Dobre", names.GetProperty("7103").GetString());
    }

    [Fact]
    public async Task OpenAI_key_and_image_model_are_saved_and_a_cover_is_generated()
    {
        var (admin, id) = await CategoryAsync();
        // Enabling OpenAI while removing the key is refused with 400, since no key would remain.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/announcements/openai", new { openAiEnabled = true, removeApiKey = true })).StatusCode);
        // Models can be listed with a key that is not saved, and the status is "ready" with
        // gpt-image-1 as the image model.
        var preview = await Json(await admin.PostAsJsonAsync("/api/announcements/openai/models", new { apiKey = "sk-preview" }));
        Assert.Equal(("ready", "gpt-image-1"), (preview.GetProperty("modelsStatus").GetString(), preview.GetProperty("openAiImageModel").GetString()));

        // The requested "dall-e-2" comes back as gpt-image-1. The key is masked as sixteen
        // bullets, while "sk-unit" has seven characters, so the mask length is fixed.
        var saved = await Json(await admin.PutAsJsonAsync("/api/announcements/openai", new { openAiEnabled = true, openAiApiKey = "sk-unit", openAiImageModel = "dall-e-2" }));
        Assert.Equal(("gpt-image-1", true, "••••••••••••••••"), (saved.GetProperty("openAiImageModel").GetString(), saved.GetProperty("hasApiKey").GetBoolean(), saved.GetProperty("maskedApiKey").GetString()));

        var cover = await admin.PostAsJsonAsync("/api/announcements/cover", new { categoryId = id, title = "Ședință anuală!", content = "Consiliul se intruneste joi." });
        // The file name is a slug of the title: "Ședință anuală!" becomes "sedinta-anuala.png",
        // with diacritics folded, lowercased, the space turned into a hyphen and "!" dropped.
        Assert.Equal(("image/png", "sedinta-anuala.png"), (cover.Content.Headers.ContentType?.MediaType, cover.Content.Headers.ContentDisposition?.FileName));
        // Checks the leading bytes of the returned image body.
        Assert.Equal([137, 80, 78, 71], (await cover.Content.ReadAsByteArrayAsync())[..4]);
    }
}
