/*
 * Publishes announcements to a Facebook page through the Graph API and manages announcement
 * attachments and embed keys. ProcessScheduledFacebookPublicationAsync is the Hangfire entry
 * point: it reloads a publication, cancels or reschedules it based on the announcement's state,
 * resolves the unit's page settings, and hands off to ExecuteFacebookPublicationAsync. That method
 * posts the message, with or without a cover photo, and records the post id or the error and retry
 * time on the tracked publication entity. The attachment methods check category rights, then keep
 * attachments in step with folders and files in the document management module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.Announcements;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services;

public partial class AnnouncementService : IAnnouncementService
{
    /// <summary>
    /// Posts one announcement and returns the mapped publication. The entity must be tracked by
    /// _db, because every status change here is persisted through SaveChangesAsync. On failure it
    /// records the error and rethrows, so callers still see the exception.
    /// </summary>
    private async Task<AnnouncementFacebookPublicationDto> ExecuteFacebookPublicationAsync(
        AnnouncementsFacebookPublication publication,
        DmsAnnouncement announcement,
        (string PageId, string PageAccessToken, string GraphApiVersion) settings,
        int? userId)
    {
        var now = OraRomaniei();
        // A stored FacebookMessage wins over the text generated from the announcement, and the
        // generated text is not written back.
        var message = publication.FacebookMessage ?? BuildFacebookMessage(announcement.Title, announcement.ContentHtml);
        publication.Status = "Publishing";
        publication.AttemptCount++;
        publication.LastAttemptAt = now;
        publication.UpdatedAt = now;
        publication.UpdatedByUserId = userId;
        publication.LastError = null;
        // The Publishing status and the incremented AttemptCount are saved before the HTTP call,
        // so an interrupted request still leaves a record of the attempt.
        await _db.Instance.SaveChangesAsync();

        try
        {
            // With a cover image (the chosen CoverAttachmentId, else one flagged as cover) the post goes
            // to the photos endpoint with the message as caption; without one it goes to the feed as plain text.
            var cover = announcement.DmsAnnouncementAttachments.FirstOrDefault(x => x.Id == announcement.CoverAttachmentId)
                ?? announcement.DmsAnnouncementAttachments.FirstOrDefault(x => x.IsCoverImage);
            var client = _httpClientFactory.CreateClient("Facebook");
            HttpResponseMessage response;
            if (cover == null)
            {
                var endpoint = $"https://graph.facebook.com/{settings.GraphApiVersion}/{settings.PageId}/feed";
                response = await client.PostAsync(endpoint, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["access_token"] = settings.PageAccessToken,
                    ["message"] = message
                }));
            }
            else
            {
                // The photos endpoint needs the actual bytes as multipart content, so the blob is
                // read here. A missing or empty blob counts as a failed attempt.
                var imageBytes = await _azureBlobService.ReadBlobInByteArray(cover.FileUrl);
                if (imageBytes == null || imageBytes.Length == 0) throw new InvalidOperationException("Imaginea de coperta nu a putut fi citita pentru publicarea pe Facebook.");
                var endpoint = $"https://graph.facebook.com/{settings.GraphApiVersion}/{settings.PageId}/photos";
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(settings.PageAccessToken), "access_token");
                form.Add(new StringContent(message), "caption");
                var imageContent = new ByteArrayContent(imageBytes);
                // If the attachment has no stored content type, the part is sent without a
                // Content-Type header.
                if (!string.IsNullOrWhiteSpace(cover.ContentType)) imageContent.Headers.ContentType = new MediaTypeHeaderValue(cover.ContentType);
                form.Add(imageContent, "source", cover.FileName);
                response = await client.PostAsync(endpoint, form);
            }

            using (response)
            {
                var body = await response.Content.ReadAsStringAsync();
                // A non-success response becomes an exception carrying Facebook's own error text
                // where it can be parsed, so it ends up in LastError through the catch below.
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(GetFacebookError(body, response.StatusCode));
                using var json = JsonDocument.Parse(body);
                // Prefers post_id, which a photo upload can return alongside the photo's id, and
                // otherwise falls back to id. If neither is present, the post id and URL stay null
                // even though the status is Published.
                var postId = json.RootElement.TryGetProperty("post_id", out var postIdElement) ? postIdElement.GetString() :
                    json.RootElement.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
                publication.Status = "Published";
                publication.FacebookPostId = postId;
                // An id such as "123_456" becomes "123/posts/456" appended to the Facebook site
                // root.
                publication.FacebookPostUrl = string.IsNullOrWhiteSpace(postId) ? null : "https://www.facebook.com/" + postId.Replace("_", "/posts/");
                publication.PublishedAt = OraRomaniei();
                publication.NextAttemptAt = null;
                publication.UpdatedAt = OraRomaniei();
            }
        }
        catch (Exception ex)
        {
            publication.Status = "Failed";
            // LastError is cut to 4000 characters, which presumably matches the column size.
            publication.LastError = ex.Message.Length > 4000 ? ex.Message.Substring(0, 4000) : ex.Message;
            // Exponential backoff in minutes, capped at 60. AttemptCount 3 gives 8 minutes, and
            // AttemptCount 6 gives 64, which is capped to 60.
            publication.NextAttemptAt = OraRomaniei().AddMinutes(Math.Min(60, Math.Pow(2, publication.AttemptCount)));
            publication.UpdatedAt = OraRomaniei();
            await _db.Instance.SaveChangesAsync();
            throw;
        }

        await _db.Instance.SaveChangesAsync();
        return MapFacebookPublication(publication);
    }

    /// <summary>
    /// Background job body, scheduled by ScheduleFacebookPublication with only the id, so all state
    /// is reloaded from the database on each run.
    /// </summary>
    public async Task ProcessScheduledFacebookPublicationAsync(int publicationId)
    {
        // The filtered include loads only non-deleted attachments, so a deleted cover image is
        // never picked in ExecuteFacebookPublicationAsync.
        var publication = await _db.AnnouncementsFacebookPublications
            .Include(x => x.Announcement)
            .ThenInclude(x => x.DmsAnnouncementAttachments.Where(a => !a.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == publicationId);
        // Published and Cancelled are terminal and make the job a no-op. Every other status,
        // including Failed and Scheduled, proceeds.
        if (publication == null || publication.Status == "Published" || publication.Status == "Cancelled") return;
        var announcement = publication.Announcement;
        var now = OraRomaniei();
        // An announcement that was deleted, or expired at or before now, is cancelled instead of
        // published.
        if (announcement.IsDeleted || (announcement.ExpiresAt.HasValue && announcement.ExpiresAt.Value <= now))
        {
            publication.Status = "Cancelled";
            publication.NextAttemptAt = null;
            publication.LastError = "Anuntul a fost sters sau a expirat inainte de publicarea pe Facebook.";
            publication.UpdatedAt = now;
            await _db.Instance.SaveChangesAsync();
            return;
        }
        // If the job runs before PublishFrom, it re-queues itself for PublishFrom and leaves the
        // status as Scheduled.
        if (announcement.PublishFrom.HasValue && announcement.PublishFrom.Value > now)
        {
            publication.Status = "Scheduled";
            publication.NextAttemptAt = announcement.PublishFrom.Value;
            publication.UpdatedAt = now;
            await _db.Instance.SaveChangesAsync();
            ScheduleFacebookPublication(publication.Id, announcement.PublishFrom.Value, now);
            return;
        }

        // The unit is taken from the announcement's category. A deleted or missing category yields
        // null and cancels the publication, because page settings are looked up per unit.
        var unitId = await _db.DmsAnnouncementCategories.AsNoTracking().Where(x => x.Id == announcement.AnnouncementCategoryId && !x.IsDeleted).Select(x => x.UnitId).FirstOrDefaultAsync();
        if (!unitId.HasValue)
        {
            publication.Status = "Cancelled";
            publication.NextAttemptAt = null;
            publication.LastError = "Categoria anuntului nu mai este disponibila.";
            publication.UpdatedAt = now;
            await _db.Instance.SaveChangesAsync();
            return;
        }

        try
        {
            var settings = await GetFacebookRuntimeSettingsAsync(unitId.Value);
            // The creator's user id is recorded as the updater, since a background job has no
            // current user.
            await ExecuteFacebookPublicationAsync(publication, announcement, settings, publication.CreatedByUserId);
        }
        catch (Exception ex)
        {
            publication.Status = "Failed";
            publication.LastError = ex.Message.Length > 4000 ? ex.Message.Substring(0, 4000) : ex.Message;
            // Also reached when the settings lookup fails before any attempt is counted.
            // Math.Max(1, ...) then makes the delay at least 2 minutes, where AttemptCount 0 would
            // otherwise give 1. The rethrow makes the Hangfire job fail.
            publication.NextAttemptAt = OraRomaniei().AddMinutes(Math.Min(60, Math.Pow(2, Math.Max(1, publication.AttemptCount))));
            publication.UpdatedAt = OraRomaniei();
            await _db.Instance.SaveChangesAsync();
            throw;
        }
    }

    /// <summary>
    /// A publish time already in the past is clamped to zero delay, so the job runs as soon as
    /// Hangfire picks it up.
    /// </summary>
    private void ScheduleFacebookPublication(int publicationId, DateTime publishAt, DateTime now)
    {
        var delay = publishAt - now;
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // Hangfire resolves IAnnouncementService when the job runs, so only publicationId is
        // serialized with the job.
        _backgroundJobs.Schedule<IAnnouncementService>(service => service.ProcessScheduledFacebookPublicationAsync(publicationId), delay);
    }

    /// <summary>
    /// Returns the page id, the decrypted page token and a validated API version. It throws when
    /// the settings are absent, disabled, incomplete or expired, or when the stored version is
    /// malformed.
    /// </summary>
    private async Task<(string PageId, string PageAccessToken, string GraphApiVersion)> GetFacebookRuntimeSettingsAsync(int unitId)
    {
        var settings = await _db.AnnouncementsUnitFacebookSettings.AsNoTracking().FirstOrDefaultAsync(x => x.UnitId == unitId);
        if (settings == null || !settings.IsEnabled || string.IsNullOrWhiteSpace(settings.FacebookPageId) || string.IsNullOrWhiteSpace(settings.FacebookPageAccessTokenEncrypted))
            throw new InvalidOperationException("Trebuie sa configurati si sa activati pagina Facebook inainte de publicare.");
        // A null TokenExpiresAt means the token is treated as non-expiring.
        if (settings.TokenExpiresAt.HasValue && settings.TokenExpiresAt.Value <= OraRomaniei())
            throw new InvalidOperationException("Tokenul Facebook a expirat. Actualizati configuratia Facebook.");
        return (settings.FacebookPageId, _encryptKeysService.Decrypt(settings.FacebookPageAccessTokenEncrypted), NormalizeGraphApiVersion(settings.GraphApiVersion));
    }

    /// <summary>
    /// Tolerates null settings and returns a disabled DTO in that case. The token itself is never
    /// copied, only whether one is stored. An invalid stored version makes this throw too.
    /// </summary>
    private static AnnouncementFacebookSettingsDto MapFacebookSettings(AnnouncementsUnitFacebookSetting settings) => new()
    {
        IsEnabled = settings?.IsEnabled ?? false,
        PublishAutomaticallyDefault = settings?.PublishAutomaticallyDefault ?? false,
        FacebookPageId = settings?.FacebookPageId,
        FacebookPageName = settings?.FacebookPageName,
        HasAccessToken = !string.IsNullOrWhiteSpace(settings?.FacebookPageAccessTokenEncrypted),
        GraphApiVersion = NormalizeGraphApiVersion(settings?.GraphApiVersion),
        TokenExpiresAt = settings?.TokenExpiresAt,
        UpdatedAt = settings?.UpdatedAt
    };

    private static AnnouncementFacebookPublicationDto MapFacebookPublication(AnnouncementsFacebookPublication publication) => new()
    {
        AnnouncementId = publication.AnnouncementId,
        Status = publication.Status,
        FacebookPostId = publication.FacebookPostId,
        FacebookPostUrl = publication.FacebookPostUrl,
        LastError = publication.LastError,
        PublishedAt = publication.PublishedAt
    };

    /// <summary>
    /// An empty value falls back to the default. " V19.0 " becomes "v19.0", while "19.0" or "v19"
    /// throw ArgumentException.
    /// </summary>
    private static string NormalizeGraphApiVersion(string version)
    {
        var value = string.IsNullOrWhiteSpace(version) ? "v25.0" : version.Trim().ToLowerInvariant();
        if (!Regex.IsMatch(value, @"^v\d+\.\d+$")) throw new ArgumentException("Versiunea Graph API nu este valida.");
        return value;
    }

    /// <summary>
    /// Turns announcement HTML into plain text with the title as a headline. For example,
    /// "&lt;p&gt;Hi&amp;nbsp;&lt;b&gt;all&lt;/b&gt;&lt;/p&gt;&lt;ul&gt;&lt;li&gt;A&lt;/li&gt;&lt;/ul&gt;"
    /// yields the megaphone and title, a blank line, then "Hi all" and "• A" on separate lines.
    /// </summary>
    private static string BuildFacebookMessage(string title, string html)
    {
        var input = html ?? string.Empty;
        // Pastreaza structura HTML utila pentru Facebook: paragrafele, listele si
        // tabelele raman vizibile ca text, fara sa trimita markup catre Graph API.
        input = Regex.Replace(input, @"<(script|style)\b[^>]*>[\s\S]*?</\1>", string.Empty, RegexOptions.IgnoreCase);
        // Line breaks and closing block tags become newlines before the generic tag strip removes
        // everything else. List items get a bullet prefix, and table cells are separated by two
        // spaces.
        input = Regex.Replace(input, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        input = Regex.Replace(input, @"<li\b[^>]*>", "• ", RegexOptions.IgnoreCase);
        input = Regex.Replace(input, @"</(p|div|h[1-6]|li|ul|ol|blockquote|pre|tr)>\s*", "\n", RegexOptions.IgnoreCase);
        input = Regex.Replace(input, @"</(td|th)>\s*", "  ", RegexOptions.IgnoreCase);
        input = Regex.Replace(input, @"<[^>]+>", string.Empty);
        // Entities are decoded only after tags are removed, so an encoded "&lt;" ends up as text
        // and is never stripped as a tag.
        input = WebUtility.HtmlDecode(input)
            .Replace('\u00A0', ' ')
            .Replace("\r\n", "\n")
            .Replace('\r', '\n');
        // Runs of spaces and tabs within a line collapse to one space, and each line is trimmed.
        // Leading and trailing empty lines are then dropped.
        var lines = input.Split('\n').Select(line => Regex.Replace(line, @"[\t ]+", " ").Trim()).ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);
        input = string.Join("\n", lines);
        // At most one blank line is kept between blocks.
        input = Regex.Replace(input, @"\n{3,}", "\n\n");
        var cleanTitle = title.Trim();
        // If the body is empty after cleanup, only the title line is posted.
        return string.IsNullOrWhiteSpace(input)
            ? "📢 " + cleanTitle
            : "📢 " + cleanTitle + "\n\n" + input;
    }

    /// <summary>
    /// Builds the user-facing error text. A body like {"error":{"message":"X"}} gives "Facebook:
    /// X". A non-JSON body, or one without that shape, falls back to a message with the numeric
    /// status, such as 400.
    /// </summary>
    private static string GetFacebookError(string body, HttpStatusCode status)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message))
                return "Facebook: " + message.GetString();
        }
        catch
        {
            // Body-ul nu este JSON; pastram mesajul standard mai jos.
        }
        return $"Facebook nu a acceptat cererea ({(int)status}).";
    }

    public async Task<List<AnnouncementAttachmentDto>> UploadAttachmentsAsync(int unitId, int userId, int announcementId, List<IFormFile> files, bool isCoverImage, bool isInlineImage)
    {
        // Null and zero-length files are dropped before the emptiness check, so a list of only
        // empty files is rejected.
        files = files?.Where(f => f != null && f.Length > 0).ToList() ?? new List<IFormFile>();
        if (files.Count == 0) throw new ArgumentException("Fisierul este obligatoriu.");
        var announcement = await GetAnnouncementForWriteAsync(announcementId);
        var category = await GetCategoryAsync(unitId, announcement.AnnouncementCategoryId);
        // Uploading needs either CanEdit or CanAdd on the category, while deleting requires
        // CanEdit.
        await EnsureRightAsync(category, userId, p => p.CanEdit || p.CanAdd);

        // Builds or reuses the folder chain System, then Atasamente anunturi, then the category,
        // then the announcement. SafeFolderName gets an id-based fallback name for each level.
        var systemFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, "System");
        var announcementsFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, "Atasamente anunturi", systemFolder.Id);
        var categoryFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, SafeFolderName(category.Name, $"Categorie_{category.Id}"), announcementsFolder.Id);
        var announcementFolder = await _documentManagementService.GetOrCreateFolderAsync(unitId, userId, SafeFolderName(announcement.Title, $"Anunt_{announcementId}"), categoryFolder.Id);

        var result = new List<AnnouncementAttachmentDto>();
        for (var index = 0; index < files.Count; index++)
        {
            var attachment = await AddAttachmentV2Async(
                userId,
                announcementId,
                announcementFolder.Id,
                files[index],
                isCoverImage && index == 0,
                isInlineImage);
            result.Add(MapAttachment(attachment));

        }
        if (result.Count > 0 && isCoverImage)
        {
            // Points the announcement at the new cover, replacing any previous CoverAttachmentId.
            announcement.CoverAttachmentId = result[0].Id;
            await _db.Instance.SaveChangesAsync();
        }
        return result;
    }

    public async Task DeleteAttachmentAsync(int unitId, int userId, int attachmentId)
    {
        var attachment = await _db.DmsAnnouncementAttachments.Include(a => a.Announcement)
            .FirstOrDefaultAsync(a => a.Id == attachmentId && !a.IsDeleted) ?? throw new ArgumentException("Atasamentul nu a fost gasit.");
        var category = await GetCategoryAsync(unitId, attachment.Announcement.AnnouncementCategoryId);
        await EnsureRightAsync(category, userId, p => p.CanEdit);
        // The attachment is only soft-deleted, and a cover pointer to it is cleared so publishing
        // does not select it.
        attachment.IsDeleted = true;
        if (attachment.Announcement.CoverAttachmentId == attachment.Id) attachment.Announcement.CoverAttachmentId = null;
        await _db.Instance.SaveChangesAsync();

        // Sterge si din modulul DMS (DmsFilesFolder primeste DeletedDate) daca exista o pereche
        // care indica acelasi fisier. Asa nu apare in lista de documente a unitatii.
        var fileFolderId = await _db.DmsFilesFolders
            .AsNoTracking()
            .Where(ff => ff.File != null && ff.File.Url == attachment.FileUrl && ff.DeletedDate == null)
            .Select(ff => (int?)ff.Id)
            .FirstOrDefaultAsync();
        if (fileFolderId.HasValue)
        {
            try
            {
                await _documentManagementService.DeleteFilesOrFolders(fileFolderId.Value);
            }
            catch
            {
                // Stergerea atasamentului a reusit deja; o eroare din DMS este ignorata.
            }
        }
    }

    public async Task<GenerateAnnouncementJsResult> GenerateJsAsync(int unitId, int userId, int categoryId, string apiBaseUrl, bool canGenerateForAnyCategory = false)
    {
        // canGenerateForAnyCategory skips the per-user access check.
        var category = await GetCategoryForWriteAsync(unitId, categoryId);
        if (!canGenerateForAnyCategory)
        {
            await EnsureAnyCategoryAccessAsync(category, userId);
        }

        // The embed key is created once as 32 hex characters and persisted, so later calls return
        // the same key and snippet.
        if (string.IsNullOrWhiteSpace(category.EmbedKey))
        {
            category.EmbedKey = Guid.NewGuid().ToString("N");
            category.UpdatedAt = OraRomaniei();
            category.UpdatedByUserId = userId;
            await _db.Instance.SaveChangesAsync();
        }

        return new GenerateAnnouncementJsResult
        {
            EmbedKey = category.EmbedKey,
            Js = BuildEmbedSnippet(apiBaseUrl, category.EmbedKey)
        };
    }
}
