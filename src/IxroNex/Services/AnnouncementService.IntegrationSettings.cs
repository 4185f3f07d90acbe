/*
 * Handles soft deletion of announcements, OpenAI cover generation, the per-unit OpenAI and
 * Facebook integration settings, and publishing announcements to a Facebook page. Operations on an
 * announcement first resolve its category for the unit and check the caller's right through
 * EnsureRightAsync before changing anything, then commit through _db.Instance.SaveChangesAsync.
 * SaveOpenAiSettingsAsync checks the key and model against a model snapshot from _imageModels and
 * then returns through GetOpenAiSettingsAsync, which can itself swap an unavailable model for a
 * fallback and save it. GenerateCoverAsync takes its model from GetOpenAiSettingsAsync. Facebook
 * publishing reuses the first publication row found for an announcement, and either schedules it
 * for a future PublishFrom or runs it at once.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using SendGrid;
using SendGrid.Helpers.Mail;
using LandeLor.Interfaces;
using IxroNex.Models.Announcements;
using SyviTecDB;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOKronosys.Authenticator.Client;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace IxroNex.Services;

public partial class AnnouncementService : IAnnouncementService
{
    /// <summary>
    /// Soft delete: the row stays, and only flags and audit fields change on the tracked entity.
    /// The CanDelete right is checked against the announcement's own category before anything is
    /// modified.
    /// </summary>
    public async Task DeleteAnnouncementAsync(int unitId, int userId, int announcementId)
    {
        var announcement = await GetAnnouncementForWriteAsync(announcementId);
        var category = await GetCategoryAsync(unitId, announcement.AnnouncementCategoryId);
        await EnsureRightAsync(category, userId, p => p.CanDelete);

        announcement.IsDeleted = true;
        announcement.UpdatedAt = OraRomaniei();
        announcement.UpdatedByUserId = userId;
        announcement.DeletedAt = OraRomaniei();
        announcement.DeletedByUserId = userId;

        // Only a publication in "Scheduled" status is cancelled. A Pending or Published row is
        // left untouched. Both the deletion and the cancellation are written by the single
        // SaveChangesAsync call below.
        var scheduledPublication = await _db.AnnouncementsFacebookPublications
            .FirstOrDefaultAsync(x => x.AnnouncementId == announcementId && x.Status == "Scheduled");
        if (scheduledPublication is not null)
        {
            scheduledPublication.Status = "Cancelled";
            scheduledPublication.NextAttemptAt = null;
            scheduledPublication.LastError = "Anuntul a fost sters inainte de publicarea pe Facebook.";
            scheduledPublication.UpdatedAt = OraRomaniei();
            scheduledPublication.UpdatedByUserId = userId;
        }

        await _db.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the image bytes to the caller and stores nothing. The result depends on the unit's
    /// enabled OpenAI key and the model resolved by GetOpenAiSettingsAsync.
    /// </summary>
    public async Task<GeneratedAnnouncementCover> GenerateCoverAsync(
        int unitId,
        int userId,
        GenerateAnnouncementCoverRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (request.CategoryId <= 0) throw new ArgumentException("Categoria este obligatorie.");
        if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Titlul anuntului este obligatoriu.");
        if (string.IsNullOrWhiteSpace(request.Content)) throw new ArgumentException("Continutul anuntului este obligatoriu.");

        var category = await GetCategoryAsync(unitId, request.CategoryId);
        // Either the add right or the edit right is enough on the chosen category.
        await EnsureRightAsync(category, userId, p => p.CanAdd || p.CanEdit);
        // This no-tracking read is used only to check the enabled flag and to decrypt the key. The
        // model comes from GetOpenAiSettingsAsync on the next step, which may replace and save the
        // model on its own tracked copy.
        var settings = await _db.AnnouncementsUnitOpenAiSettings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UnitId == unitId);
        if (settings == null || !settings.OpenAiEnabled || string.IsNullOrWhiteSpace(settings.OpenAiApiKeyEncrypted))
            throw new InvalidOperationException("Trebuie sa configurati si sa activati cheia OpenAI din pagina Configurare AI inainte de a genera coperta.");
        var resolved = await GetOpenAiSettingsAsync(unitId);
        // Generation is blocked for "noModels", for "noPricedFallback" and for an empty model.
        // "unavailable" (a stale snapshot) is not blocked, so the stored model is used when the
        // list could not be refreshed.
        if (resolved.ModelsStatus is "noModels" or "noPricedFallback" || string.IsNullOrWhiteSpace(resolved.OpenAiImageModel))
            throw new InvalidOperationException("Selectati un model disponibil din Configurare AI. Nu exista un model cu pret cunoscut pentru selectarea automata.");
        var apiKey = _encryptKeysService.Decrypt(settings.OpenAiApiKeyEncrypted);
        var imageModel = resolved.OpenAiImageModel;
        // Collapses every run of whitespace to a single space, so "Team\n\n  meeting" becomes
        // "Team meeting". The cleaned title is also the source of the file name.
        var cleanTitle = Regex.Replace(request.Title.Trim(), @"\s+", " ");
        var cleanContent = Regex.Replace(request.Content.Trim(), @"\s+", " ");
        // The content is capped at 6000 characters after collapsing, which keeps the prompt
        // bounded however long the announcement is.
        if (cleanContent.Length > 6000) cleanContent = cleanContent[..6000];
        var prompt = $@"Create a professional, visually compelling landscape cover image for an internal company announcement.
The image must clearly and tastefully suggest the subject described below.
Announcement title: {cleanTitle}
Announcement content: {cleanContent}
Create a highly photorealistic editorial photograph, as if captured by a professional photographer with a full-frame camera.
Use natural lighting, physically accurate materials, believable proportions, authentic environments, subtle depth of field, realistic skin texture when people appear, and restrained natural color grading.
Prefer a candid, credible corporate or documentary moment rather than a posed stock-photo scene. Keep a balanced composition and safe breathing room for card cropping.
Avoid illustration, painting, cartoon, CGI, 3D-render, plastic surfaces, excessive cinematic effects, surreal elements, oversaturation, perfect symmetry, artificial bokeh, and the glossy generic AI-image appearance.
Do not include any text, letters, captions, logos, watermarks, UI elements, or invented branding in the image.
When the subject is abstract, communicate it through a plausible real-world photographic scene and visual metaphor, not through floating icons or fantasy imagery.
Do not depict sensitive personal data. The result must be suitable as a 3:2 announcement card cover.";
        using var message = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/images/generations");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // 1536x1024 is a 3:2 ratio, matching the card format the prompt asks for.
        message.Content = new StringContent(JsonSerializer.Serialize(new
        {
            model = imageModel,
            prompt,
            size = "1536x1024",
            quality = "medium",
            output_format = "png"
        }), Encoding.UTF8, "application/json");
        var client = _httpClientFactory.CreateClient("OpenAI");
        using var response = await client.SendAsync(message);
        // The body is read before the status check. On failure, only the numeric status code
        // reaches the exception message.
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OpenAI nu a putut genera coperta ({(int)response.StatusCode}).");
        using var json = JsonDocument.Parse(responseBody);
        // Takes b64_json from the first element of "data". If the array is empty or a property is
        // missing, the JSON accessors throw before the blank check below is reached.
        var base64 = json.RootElement.GetProperty("data")[0].GetProperty("b64_json").GetString();
        if (string.IsNullOrWhiteSpace(base64)) throw new InvalidOperationException("OpenAI nu a returnat imaginea generata.");
        return new GeneratedAnnouncementCover
        {
            Content = Convert.FromBase64String(base64),
            ContentType = "image/png",
            FileName = CreateCoverFileName(cleanTitle) + ".png"
        };
    }
    /// <summary>
    /// Works only on the key typed into the request: nothing is read from or written to the
    /// database. A stale snapshot yields "unavailable" with an empty model. Otherwise the suggested
    /// model is the fallback, or "" when none exists.
    /// </summary>
    public async Task<AnnouncementOpenAiSettingsDto> PreviewOpenAiModelsAsync(
        PreviewAnnouncementOpenAiModelsRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ApiKey))
            throw new ArgumentException("Introduceti cheia OpenAI pentru incarcarea modelelor.");
        var snapshot = await _imageModels.GetAsync(request.ApiKey.Trim());
        return new AnnouncementOpenAiSettingsDto
        {
            ImageModels = snapshot.Models,
            ModelsCheckedAt = snapshot.CheckedAt, ModelsStatus = snapshot.IsStale ? "unavailable" : snapshot.Models.Count == 0 ? "noModels" : "ready",            OpenAiImageModel = snapshot.IsStale ? "" : AnnouncementImageModels.SelectFallback(snapshot.Models) ?? ""
        };
    }

    /// <summary>
    /// Uses a tracked query because this read can also save a replacement model.
    /// </summary>
    public async Task<AnnouncementOpenAiSettingsDto> GetOpenAiSettingsAsync(int unitId)
    {
        var settings = await _db.AnnouncementsUnitOpenAiSettings.FirstOrDefaultAsync(x => x.UnitId == unitId);
        var dto = MapOpenAiSettings(settings);
        // Without settings or a stored key, the dto is returned without contacting _imageModels,
        // so it has no model list or status.
        if (settings == null || !dto.HasApiKey) return dto;
        var snapshot = await _imageModels.GetAsync(_encryptKeysService.Decrypt(settings.OpenAiApiKeyEncrypted!));
        dto.ImageModels = snapshot.Models;
        dto.ModelsCheckedAt = snapshot.CheckedAt;
        dto.ModelsStatus = snapshot.IsStale ? "unavailable" : snapshot.Models.Count == 0 ? "noModels" : "ready";
        // Runs only when the snapshot is fresh and the stored model is missing from it. For
        // example, a stored model absent from the returned list is replaced by the fallback. A
        // stale snapshot leaves the stored model unchanged.
        if (!snapshot.IsStale && snapshot.Models.All(m => m.Value != dto.OpenAiImageModel))
        {
            var fallback = AnnouncementImageModels.SelectFallback(snapshot.Models);
            if (fallback == null)
            {
                // The stored model is kept and nothing is saved. The status reports "noModels" for
                // an empty list and "noPricedFallback" when models exist but none can be
                // auto-selected.
                dto.ModelsStatus = snapshot.Models.Count == 0 ? "noModels" : "noPricedFallback";
                return dto;
            }
            // This read method persists the fallback model and changes UpdatedAt, but it leaves
            // UpdatedByUserId as it was.
            settings.OpenAiImageModel = fallback;
            settings.UpdatedAt = OraRomaniei();
            await _db.Instance.SaveChangesAsync();
            dto.OpenAiImageModel = fallback;
            dto.UpdatedAt = settings.UpdatedAt;
            dto.ModelAutomaticallyChanged = true;
        }
        return dto;
    }

    public async Task<AnnouncementOpenAiSettingsDto> SaveOpenAiSettingsAsync(
        int unitId,
        int userId,
        SaveAnnouncementOpenAiSettingsRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        // A blank model becomes "". It may then be replaced by a fallback below once a key is
        // known.
        var model = string.IsNullOrWhiteSpace(request.OpenAiImageModel)
            ? "" : request.OpenAiImageModel.Trim();
        if (model.Length > 100) throw new ArgumentException("Numele modelului OpenAI este prea lung.");

        var settings = await _db.AnnouncementsUnitOpenAiSettings.FirstOrDefaultAsync(x => x.UnitId == unitId);
        // A null newApiKey means "keep whatever key is stored".
        var newApiKey = string.IsNullOrWhiteSpace(request.OpenAiApiKey) ? null : request.OpenAiApiKey.Trim();
        var hasStoredKey = !string.IsNullOrWhiteSpace(settings?.OpenAiApiKeyEncrypted);
        if (request.OpenAiEnabled && request.RemoveApiKey)
            throw new ArgumentException("Generarea nu poate fi activata fara o cheie OpenAI.");
        if (request.OpenAiEnabled && newApiKey == null && !hasStoredKey)
            throw new ArgumentException("Cheia OpenAI este obligatorie pentru activarea generarii.");
        // Works out which key to verify against. RemoveApiKey gives null. Otherwise the new key is
        // used, or else the decrypted stored key, or else null. With a null key the model is saved
        // without any check.
        var effectiveKey = request.RemoveApiKey ? null : newApiKey ?? (hasStoredKey
            ? _encryptKeysService.Decrypt(settings!.OpenAiApiKeyEncrypted!) : null);
        if (effectiveKey is not null)
        {
            var snapshot = await _imageModels.GetAsync(effectiveKey);
            // When the requested model is not offered, the fallback is used. If no fallback
            // exists, enabling throws, while saving with generation disabled stores "".
            if (!snapshot.IsStale && snapshot.Models.All(m => m.Value != model))
            {
                model = AnnouncementImageModels.SelectFallback(snapshot.Models) ??
                        (request.OpenAiEnabled
                            ? throw new ArgumentException(
                                "Salvati mai intai cheia cu generarea dezactivata, apoi selectati un model disponibil. Nu exista un model cu pret cunoscut pentru selectarea automata.")
                            : "");
            }
            // A stale snapshot is rejected only when something needs verifying: a new key, or a
            // model that differs from the stored one. Re-saving the same model with the stored key
            // still succeeds.
            if (snapshot.IsStale && (newApiKey != null || model != settings?.OpenAiImageModel))
                throw new ArgumentException("Modelele OpenAI nu pot fi verificate momentan. Verificati cheia si reincercati.");
        }
        var now = OraRomaniei();
        if (settings == null)
        {
            settings = new AnnouncementsUnitOpenAiSetting { UnitId = unitId, CreatedAt = now, CreatedByUserId = userId };
            _db.AnnouncementsUnitOpenAiSettings.Add(settings);
        }

        settings.OpenAiEnabled = request.OpenAiEnabled;
        settings.OpenAiImageModel = model;
        // RemoveApiKey takes precedence over a newly supplied key.
        if (request.RemoveApiKey) settings.OpenAiApiKeyEncrypted = null;
        else if (newApiKey != null) settings.OpenAiApiKeyEncrypted = _encryptKeysService.Encrypt(newApiKey);
        settings.UpdatedAt = now;
        settings.UpdatedByUserId = userId;

        await _db.Instance.SaveChangesAsync();
        // Re-reads through GetOpenAiSettingsAsync so the response carries the model list and
        // status, which may trigger a second fallback save.
        return await GetOpenAiSettingsAsync(unitId);
    }

    /// <summary>
    /// The key is never returned; a fixed mask only signals that one exists. Null settings map to
    /// disabled, no key and an empty model.
    /// </summary>
    private static AnnouncementOpenAiSettingsDto MapOpenAiSettings(AnnouncementsUnitOpenAiSetting? settings)
    {
        var hasApiKey = !string.IsNullOrWhiteSpace(settings?.OpenAiApiKeyEncrypted);
        return new AnnouncementOpenAiSettingsDto
        {
            OpenAiEnabled = settings?.OpenAiEnabled ?? false,
            HasApiKey = hasApiKey,
            MaskedApiKey = hasApiKey ? "••••••••••••••••" : null,
            OpenAiImageModel = string.IsNullOrWhiteSpace(settings?.OpenAiImageModel) ? "" : settings.OpenAiImageModel.Trim(),
            UpdatedAt = settings?.UpdatedAt
        };
    }

    /// <summary>
    /// Builds an ASCII slug. FormD splits letters from their diacritics, the non-spacing marks are
    /// dropped, and runs of anything other than a-z and 0-9 become "-". For example, "Ședință
    /// Anuală!" becomes "sedinta-anuala". The slug is cut to 80 characters, a trailing dash is
    /// trimmed, and "imagine-anunt" is used when nothing remains.
    /// </summary>
    private static string CreateCoverFileName(string title)
    {
        var normalized = title.Normalize(NormalizationForm.FormD);
        var ascii = new string(normalized.Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark).ToArray());
        var slug = Regex.Replace(ascii.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (slug.Length > 80) slug = slug[..80].TrimEnd('-');
        return string.IsNullOrWhiteSpace(slug) ? "imagine-anunt" : slug;
    }

    public async Task<AnnouncementFacebookSettingsDto> GetFacebookSettingsAsync(int unitId)
    {
        var settings = await _db.AnnouncementsUnitFacebookSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.UnitId == unitId);
        return MapFacebookSettings(settings);
    }

    /// <summary>
    /// Page ID, name, version and expiry are overwritten with whatever the request holds, including
    /// null.
    /// </summary>
    public async Task<AnnouncementFacebookSettingsDto> SaveFacebookSettingsAsync(
        int unitId,
        int userId,
        SaveAnnouncementFacebookSettingsRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var pageId = request.FacebookPageId?.Trim();
        var pageName = request.FacebookPageName?.Trim();
        var token = request.FacebookPageAccessToken?.Trim();
        var version = NormalizeGraphApiVersion(request.GraphApiVersion);
        var settings = await _db.AnnouncementsUnitFacebookSettings
            .FirstOrDefaultAsync(x => x.UnitId == unitId);
        var hasStoredToken = !string.IsNullOrWhiteSpace(settings?.FacebookPageAccessTokenEncrypted);

        // Page ID and token are required only when enabling, so a disabled configuration can be
        // saved incomplete.
        if (request.IsEnabled && string.IsNullOrWhiteSpace(pageId))
            throw new ArgumentException("ID-ul paginii Facebook este obligatoriu.");
        if (request.IsEnabled && string.IsNullOrWhiteSpace(token) && !hasStoredToken)
            throw new ArgumentException("Tokenul de acces al paginii Facebook este obligatoriu.");

        var now = OraRomaniei();
        if (settings == null)
        {
            settings = new AnnouncementsUnitFacebookSetting
            {
                UnitId = unitId,
                CreatedAt = now,
                CreatedByUserId = userId
            };
            _db.AnnouncementsUnitFacebookSettings.Add(settings);
        }

        settings.IsEnabled = request.IsEnabled;
        settings.PublishAutomaticallyDefault = request.PublishAutomaticallyDefault;
        settings.FacebookPageId = pageId;
        settings.FacebookPageName = pageName;
        settings.GraphApiVersion = version;
        settings.TokenExpiresAt = request.TokenExpiresAt;
        // A blank token leaves the stored encrypted token as it is, so this method cannot clear a
        // token.
        if (!string.IsNullOrWhiteSpace(token))
            settings.FacebookPageAccessTokenEncrypted = _encryptKeysService.Encrypt(token);
        settings.UpdatedAt = now;
        settings.UpdatedByUserId = userId;

        await _db.Instance.SaveChangesAsync();
        return MapFacebookSettings(settings);
    }

    /// <summary>
    /// Asks the Graph API for the page's id and name using the page token as a query parameter. It
    /// returns the page name, or the page ID when no name comes back.
    /// </summary>
    public async Task<string> TestFacebookConnectionAsync(int unitId)
    {
        var settings = await GetFacebookRuntimeSettingsAsync(unitId);
        var url = $"https://graph.facebook.com/{settings.GraphApiVersion}/{Uri.EscapeDataString(settings.PageId)}?fields=id,name&access_token={Uri.EscapeDataString(settings.PageAccessToken)}";
        var client = _httpClientFactory.CreateClient("Facebook");
        using var response = await client.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(GetFacebookError(body, response.StatusCode));
        using var json = JsonDocument.Parse(body);
        return json.RootElement.TryGetProperty("name", out var name) ? name.GetString() ?? settings.PageId : settings.PageId;
    }

    /// <summary>
    /// Loads the non-deleted announcement together with only its non-deleted attachments, then
    /// checks add or edit rights on its category.
    /// </summary>
    public async Task<AnnouncementFacebookPublicationDto> PublishToFacebookAsync(
        int unitId,
        int userId,
        int announcementId,
        string? apiBaseUrl,
        PublishAnnouncementFacebookRequest? request)
    {
        var announcement = await _db.DmsAnnouncements
            .Include(x => x.DmsAnnouncementAttachments.Where(a => !a.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == announcementId && !x.IsDeleted)
            ?? throw new ArgumentException("Anuntul nu a fost gasit.");
        var category = await GetCategoryAsync(unitId, announcement.AnnouncementCategoryId);
        await EnsureRightAsync(category, userId, p => p.CanAdd || p.CanEdit);

        var settings = await GetFacebookRuntimeSettingsAsync(unitId);
        var publication = await _db.AnnouncementsFacebookPublications
            .FirstOrDefaultAsync(x => x.AnnouncementId == announcementId);
        // Idempotent for completed posts: a Published row with a post ID is returned as is,
        // without calling Facebook again. A row in any other status, Cancelled included, is reused
        // for this new attempt.
        if (publication?.Status == "Published" && !string.IsNullOrWhiteSpace(publication.FacebookPostId))
            return MapFacebookPublication(publication);

        var now = OraRomaniei();
        if (publication == null)
        {
            publication = new AnnouncementsFacebookPublication
            {
                AnnouncementId = announcementId,
                CreatedAt = now,
                CreatedByUserId = userId,
                Status = "Pending"
            };
            _db.AnnouncementsFacebookPublications.Add(publication);
        }

        // Uses the caller's trimmed message when one is given. Otherwise the message is built from
        // the announcement's title and HTML content.
        var message = string.IsNullOrWhiteSpace(request?.Message)
            ? BuildFacebookMessage(announcement.Title, announcement.ContentHtml)
            : request.Message.Trim();
        // The message is truncated to 10000 characters.
        if (message.Length > 10000) message = message[..10000];

        publication.FacebookMessage = message;
        publication.UpdatedAt = now;
        publication.UpdatedByUserId = userId;
        // The previous error is cleared so that the row reflects only this attempt.
        publication.LastError = null;

        // A future PublishFrom turns the request into a scheduled job. Saving first gives a newly
        // added row its database Id before that Id is handed to ScheduleFacebookPublication.
        if (announcement.PublishFrom.HasValue && announcement.PublishFrom.Value > now)
        {
            publication.Status = "Scheduled";
            publication.NextAttemptAt = announcement.PublishFrom.Value;
            await _db.Instance.SaveChangesAsync();
            ScheduleFacebookPublication(publication.Id, announcement.PublishFrom.Value, now);
            return MapFacebookPublication(publication);
        }

        // Otherwise the post is published immediately with the resolved page settings.
        return await ExecuteFacebookPublicationAsync(publication, announcement, settings, userId);
    }
}
