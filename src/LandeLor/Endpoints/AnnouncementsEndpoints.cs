/*
 * Maps the announcement routes in two parts. Staff routes under /api/announcements need a DMS user
 * and pass its unit and user id. Where a service builds absolute links, they also pass the
 * request's base address. Public routes under /api/AnnouncementPublic and /announcements/public
 * need no user and work from a category's embed key. They serve the widget script, category feeds,
 * view tracking, attachment redirects and previews, and a bare HTML page holding the embed
 * snippet.
 */
using IxroNex.Models.Announcements;
using IxroNex.Services;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;

namespace LandeLor.Endpoints
{
    public static class AnnouncementsEndpoints
    {
        /// <summary>Announcements: routes under /api/announcements (staff) and /api/AnnouncementPublic (the widget's own URLs).</summary>
        public static IEndpointRouteBuilder MapAnnouncementsEndpoints(this IEndpointRouteBuilder app)
        {
            var g = app.MapGroup("/api/announcements").RequireDmsUser();
            // U and Unit dereference DmsUser with "!", so they are used only in handlers of the
            // RequireDmsUser group.
            static int U(HttpContext h) => h.DmsUser()!.Id;
            static int Unit(HttpContext h) => h.DmsUser()!.UnitId;
            // The base address is the scheme, "://" and the host with its port if any, with no
            // trailing slash; Base is also used by the public routes.
            static string Base(HttpContext h) => $"{h.Request.Scheme}://{h.Request.Host}";

            // categories and permissions
            g.MapGet("/categories", (HttpContext h, AnnouncementService s) => s.GetCategoriesAsync(Unit(h), U(h)));
            // Creating a category, and editing or deleting one by its route id, each pass the unit
            // and the acting user.
            g.MapPost("/categories", (HttpContext h, AnnouncementService s, SaveAnnouncementCategoryRequest r) => s.CreateCategoryAsync(Unit(h), U(h), r));
            g.MapPut("/categories/{id:int}", (HttpContext h, AnnouncementService s, int id, SaveAnnouncementCategoryRequest r) => s.UpdateCategoryAsync(Unit(h), U(h), id, r));
            g.MapDelete("/categories/{id:int}", (HttpContext h, AnnouncementService s, int id) => s.DeleteCategoryAsync(Unit(h), U(h), id));
            // Permissions are saved separately from the category's own fields, through their own
            // request type.
            g.MapPut("/categories/{id:int}/permissions", (HttpContext h, AnnouncementService s, int id, SaveAnnouncementCategoryPermissionsRequest r) => s.SavePermissionsAsync(Unit(h), U(h), id, r));
            // announcements
            g.MapGet("/categories/{id:int}/announcements", (HttpContext h, AnnouncementService s, int id, bool? includeInactive, string? search) => s.GetAnnouncementsAsync(Unit(h), U(h), id, includeInactive ?? false, search));
            // A new announcement goes under the category id from the route. Updates and deletes
            // address the announcement directly by its own id at the group root.
            g.MapPost("/categories/{id:int}/announcements", (HttpContext h, AnnouncementService s, int id, SaveAnnouncementRequest r) => s.CreateAnnouncementAsync(Unit(h), U(h), id, r));
            // The :int constraint keeps this root route from matching literal segments such as
            // cover or openai.
            g.MapPut("/{id:int}", (HttpContext h, AnnouncementService s, int id, SaveAnnouncementRequest r) => s.UpdateAnnouncementAsync(Unit(h), U(h), id, r));
            g.MapDelete("/{id:int}", (HttpContext h, AnnouncementService s, int id) => s.DeleteAnnouncementAsync(Unit(h), U(h), id));
            // attachments, staff preview
            g.MapPost("/{id:int}/attachments", (HttpContext h, AnnouncementService s, int id, IFormFileCollection files, bool? isCoverImage, bool? isInlineImage) =>
                s.UploadAttachmentsAsync(Unit(h), U(h), id, files.ToList(), isCoverImage ?? false, isInlineImage ?? false)).DisableAntiforgery();
            // Deletion goes by attachment id alone; the route carries no announcement or category
            // id.
            g.MapDelete("/attachments/{id:int}", (HttpContext h, AnnouncementService s, int id) => s.DeleteAttachmentAsync(Unit(h), U(h), id));
            // A preview result is streamed with its content type and file name, and a null result
            // becomes 404.
            g.MapGet("/attachments/{id:int}/preview", async (HttpContext h, AnnouncementService s, int id) =>
                await s.GetAttachmentPreviewAsync(Unit(h), U(h), id) is { } p ? Results.File(p.Content, p.ContentType, p.FileName) : Results.NotFound());
            // cover, OpenAI, Facebook settings, publishing
            g.MapPost("/cover", async (HttpContext h, AnnouncementService s, GenerateAnnouncementCoverRequest r) =>
            { var c = await s.GenerateCoverAsync(Unit(h), U(h), r); return Results.File(c.Content, c.ContentType, c.FileName); });
            // Previewing models passes neither unit nor user, only the request body.
            g.MapPost("/openai/models", (AnnouncementService s, PreviewAnnouncementOpenAiModelsRequest r) => s.PreviewOpenAiModelsAsync(r));
            // The OpenAI and Facebook settings are read per unit, while saving them also records
            // the acting user.
            g.MapGet("/openai", (HttpContext h, AnnouncementService s) => s.GetOpenAiSettingsAsync(Unit(h)));
            g.MapPut("/openai", (HttpContext h, AnnouncementService s, SaveAnnouncementOpenAiSettingsRequest r) => s.SaveOpenAiSettingsAsync(Unit(h), U(h), r));
            g.MapGet("/facebook", (HttpContext h, AnnouncementService s) => s.GetFacebookSettingsAsync(Unit(h)));
            g.MapPut("/facebook", (HttpContext h, AnnouncementService s, SaveAnnouncementFacebookSettingsRequest r) => s.SaveFacebookSettingsAsync(Unit(h), U(h), r));
            // The test result is returned as JSON with a single name field.
            g.MapPost("/facebook/test", async (HttpContext h, AnnouncementService s) => new { name = await s.TestFacebookConnectionAsync(Unit(h)) });
            // The request body is optional here, and the base address lets the service build
            // absolute links for the post.
            g.MapPost("/{id:int}/facebook", (HttpContext h, AnnouncementService s, int id, PublishAnnouncementFacebookRequest? r) => s.PublishToFacebookAsync(Unit(h), U(h), id, Base(h), r));
            // embed snippet, analytics, author names
            g.MapPost("/categories/{id:int}/js", (HttpContext h, AnnouncementService s, int id) => s.GenerateJsAsync(Unit(h), U(h), id, Base(h)));
            // Analytics are fetched per category id, within the caller's unit.
            g.MapGet("/categories/{id:int}/analytics", (HttpContext h, AnnouncementService s, int id) => s.GetAnalyticsAsync(Unit(h), U(h), id));
            // Author names come back for a body list of nullable user ids, with no unit passed.
            g.MapPost("/authors", (AnnouncementService s, List<int?> ids) => s.GetAuthorNamesByUserIdsAsync(ids));

            // Public (no user): the routes the widget script and the attachment links call.
            var p = app.MapGroup("/api/AnnouncementPublic");
            // The key comes from the query string and is not looked up here. The script is built
            // from the base address and key and served as application/javascript.
            p.MapGet("/widget.js", (HttpContext h, string key) => Results.Text(AnnouncementService.BuildWidgetJavascript(Base(h), key), "application/javascript"));
            // Reads the category by embed key without change tracking, skipping deleted ones. An
            // unknown or deleted key gives 404; otherwise the feed is built from the category.
            var page = async (HttpContext h, IApplicationDbContext db, AnnouncementService s, string key, string? search) =>
                await db.DmsAnnouncementCategories.AsNoTracking().FirstOrDefaultAsync(c => c.EmbedKey == key && !c.IsDeleted) is { } c ? Results.Ok(await s.GetPublicAnnouncementsForPageAsync(c, Base(h), search)) : Results.NotFound();
            // Serves the category feed through the page handler defined above.
            p.MapGet("/public/{key}", page);
            // Here the service itself resolves the key or id, and a null result becomes 404.
            p.MapGet("/category/{key}", async (HttpContext h, AnnouncementService s, string key, string? search) => await s.GetPublicCategoryAsync(key, Base(h), search) is { } c ? Results.Ok(c) : Results.NotFound());
            p.MapGet("/category-by-id/{id:int}", async (HttpContext h, AnnouncementService s, int id, string? search) => await s.GetPublicCategoryByIdAsync(id, Base(h), search) is { } c ? Results.Ok(c) : Results.NotFound());
            // Each view records the client IP, which is null when unknown, and the User-Agent
            // header.
            p.MapPost("/announcements/{id:int}/view", (HttpContext h, AnnouncementService s, int id) => s.TrackAnnouncementViewAsync(id, h.Connection.RemoteIpAddress?.ToString(), h.Request.Headers.UserAgent));
            // The regex constraint admits only preview or download, and download is the only
            // action that passes true. A found access result redirects to its URL; otherwise the
            // response is 404.
            p.MapGet("/attachments/{id:int}/{action:regex(^(preview|download)$)}", async (HttpContext h, AnnouncementService s, int id, string action) =>
                await s.GetAttachmentAccessAsync(id, action == "download", h.Connection.RemoteIpAddress?.ToString(), h.Request.Headers.UserAgent) is { } a ? Results.Redirect(a.Url) : Results.NotFound());
            // The PDF preview is sent with a content type but no download name.
            p.MapGet("/attachments/{id:int}/preview-pdf", async (AnnouncementService s, int id) =>
                await s.GetPublicAttachmentPreviewAsync(id) is { } f ? Results.File(f.Content, f.ContentType) : Results.NotFound());
            // The public page's links (PublicUrl, DownloadUrl of the category feed): a page holding the embed snippet of the key, and the
            // download of an attachment of the key's category.
            app.MapGet("/announcements/public/{key}", async (HttpContext h, IApplicationDbContext db, string key) =>
                await db.DmsAnnouncementCategories.AnyAsync(c => c.EmbedKey == key && !c.IsDeleted)
                    ? Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>{AnnouncementService.BuildEmbedSnippet(Base(h), key)}</body></html>", "text/html")
                    : Results.NotFound());
            // First checks that the attachment belongs to an announcement of the key's category.
            // Because && short-circuits, a mismatched key gives 404 without calling the service;
            // otherwise access is requested as a download and redirected.
            app.MapGet("/announcements/public/{key}/attachments/{id:int}", async (HttpContext h, IApplicationDbContext db, AnnouncementService s, string key, int id) =>
                await db.DmsAnnouncementAttachments.AnyAsync(a => a.Id == id && a.Announcement.AnnouncementCategory.EmbedKey == key)
                && await s.GetAttachmentAccessAsync(id, true, h.Connection.RemoteIpAddress?.ToString(), h.Request.Headers.UserAgent) is { } a ? Results.Redirect(a.Url) : Results.NotFound());
            // Returns the builder so further mappings can be chained.
            return app;
        }
    }
}
