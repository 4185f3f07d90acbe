/*
 * Builds the public data for one announcement category and resolves display names for author ids.
 * For an active category it loads the announcements visible at the current moment, with their
 * non-deleted attachments, then looks up one file id per distinct attachment URL and maps each
 * announcement with that lookup. Author names come from the author record's own name, else from
 * the linked user's username or email; ids still unnamed get a second lookup that matches them
 * against AuthorUserId.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using SyviTecDB;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using IxroNex.Models.Announcements;

namespace IxroNex.Services
{
    public partial class AnnouncementService : IAnnouncementService
    {
        public async Task<PublicAnnouncementCategoryDto> GetPublicAnnouncementsForPageAsync(
            DmsAnnouncementCategory category,
            string apiBaseUrl,
            string? search)
        {
            // An inactive category returns at once with an empty list, so no announcement or file
            // query runs for it.
            if (!category.IsActive)
            {
                return new PublicAnnouncementCategoryDto
                {
                    Id = category.Id,
                    Name = category.Name,
                    AllowSearch = category.AllowSearch,
                    IsActive = false,
                    DisplayMode = NormalizeDisplayMode(category.DisplayMode),
                    Announcements = new List<PublicAnnouncementDto>()
                };
            }

            // One captured instant serves both the publish and expiry checks, so the two filters
            // agree on what "now" is.
            DateTime now = OraRomaniei();

            // An announcement is shown when PublishFrom is empty or not in the future, and when it
            // is permanent, has no expiry, or expires strictly after now; one whose ExpiresAt
            // equals now is dropped. Results sort by SortOrder ascending, with ties shown newest
            // first.
            var list = await FilterAnnouncementsByTitle(_db.DmsAnnouncements.AsNoTracking(), search)
                .Where(a =>
                    a.AnnouncementCategoryId == category.Id &&
                    !a.IsDeleted)
                .Where(a =>
                    a.PublishFrom == null || a.PublishFrom <= now)
                .Where(a =>
                    a.IsPermanent ||
                    a.ExpiresAt == null ||
                    a.ExpiresAt > now)
                .Include(a => a.DmsAnnouncementAttachments.Where(x => !x.IsDeleted))
                .OrderBy(a => a.SortOrder)
                .ThenByDescending(a => a.CreatedAt)
                .ToListAsync();

            // Distinct means each URL is sent to the file query once, however many announcements
            // share it.
            var attachmentFileUrls = list
                .SelectMany(a => a.DmsAnnouncementAttachments)
                .Where(a => !a.IsDeleted && !string.IsNullOrWhiteSpace(a.FileUrl))
                .Select(a => a.FileUrl)
                .Distinct()
                .ToList();

            Dictionary<string, int> fileIdsByUrl;
            // With no URLs, the file query is skipped and an empty lookup is used.
            if (attachmentFileUrls.Count == 0)
            {
                fileIdsByUrl = new Dictionary<string, int>();
            }
            else
            {
                // Folder rows are grouped by file URL, so each URL yields at most one key; the
                // nullable cast lets a group produce null, and those groups are dropped. URLs with
                // no live folder row are left out of the lookup.
                fileIdsByUrl = await _db.DmsFilesFolders
                    .AsNoTracking()
                    .Where(ff =>
                        ff.File != null &&
                        ff.File.Url != null &&
                        attachmentFileUrls.Contains(ff.File.Url) &&
                        ff.DeletedDate == null)
                    .GroupBy(ff => ff.File!.Url!)
                    .Select(g => new
                    {
                        FileUrl = g.Key,
                        FileId = g.Select(x => (int?)x.FileId).FirstOrDefault()
                    })
                    .Where(x => x.FileId != null)
                    .ToDictionaryAsync(x => x.FileUrl, x => x.FileId!.Value);
            }

            return new PublicAnnouncementCategoryDto
            {
                Id = category.Id,
                Name = category.Name,
                AllowSearch = category.AllowSearch,
                IsActive = category.IsActive,
                DisplayMode = NormalizeDisplayMode(category.DisplayMode),
                Announcements = list.Select(a => MapPublicAnnouncement(a, apiBaseUrl, fileIdsByUrl)).ToList()
            };
        }

        /// <summary>
        /// The username wins when it is non-blank and has no '@'. Otherwise the name comes from the
        /// email part before the first '@', or from the whole email when '@' is missing or first.
        /// With a dot, the first two segments become words: "ana.popescu@x" gives "Ana Popescu" and
        /// "a.b.c" gives "A B". Only the first letter is upper-cased. A dot-free part made of
        /// letters, spaces, hyphens or apostrophes, such as "maria", gives "Maria". "user123" gives
        /// null.
        /// </summary>
        private static string? BuildNameFromUsernameEmail(string? username, string? email)
        {
            var u = username?.Trim();
            var e = email?.Trim();
            if (string.IsNullOrWhiteSpace(u) && string.IsNullOrWhiteSpace(e)) return null;

            string? primary = !string.IsNullOrWhiteSpace(u) && !u!.Contains('@') ? u : null;

            string? fromEmail = null;
            if (!string.IsNullOrWhiteSpace(e))
            {
                var at = e!.IndexOf('@');
                // An index of 0 fails the at > 0 test, so "@host" keeps the full string as its
                // local part.
                var local = at > 0 ? e[..at] : e;

                if (local.Contains('.', StringComparison.Ordinal))
                {
                    static string TitleCasePart(string? s)
                    {
                        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
                        var t = s.Trim();
                        return t.Length == 0 ? t : char.ToUpper(t[0], CultureInfo.CurrentCulture) + t[1..];
                    }

                    var parts = local.Split('.');
                    if (parts.Length >= 2)
                        fromEmail = $"{TitleCasePart(parts[0])} {TitleCasePart(parts[1])}";
                }
                else if (emailUserMayBePerson(local))
                {
                    string tc(string? s)
                    {
                        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
                        var t = s.Trim();
                        return t.Length == 0 ? t : char.ToUpper(t[0], CultureInfo.CurrentCulture) + t[1..];
                    }

                    fromEmail = $"{tc(local)}";
                }
            }

            return primary ?? fromEmail;
        }

        /// <summary>True dacă segmentul local pare litere (fără puncte) — split simplu nume.</summary>
        private static bool emailUserMayBePerson(string local) =>
            System.Linq.Enumerable.All(local, c => char.IsLetter(c) || char.IsWhiteSpace(c) || c == '-' || c == '\'');

        /// <summary>
        /// Only positive ids are kept, with duplicates removed, and they become the result's keys.
        /// An empty or all-null input returns an empty map without a query.
        /// </summary>
        public async Task<Dictionary<int, string>> GetAuthorNamesByUserIdsAsync(IEnumerable<int?> userIds)
        {
            var ids = userIds
                .Where(id => id.HasValue && id.Value > 0)
                .Select(id => id!.Value)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
                return new Dictionary<int, string>();

            var resolved = new Dictionary<int, string>();

            // The left join keeps authors that have no live user, with null username and email, so
            // their own Name can still be used.
            var authorUsers = await (
                from a in _db.AuthorUsers
                where a.IsDeleted != true && a.Id != null && ids.Contains(a.Id.Value)
                join u in _db.Users.Where(x => x.IsDeleted != true)
                    on a.UserId equals (int?)u.UserId into uj
                from u in uj.DefaultIfEmpty()
                select new { Id = a.Id!.Value, a.Name, UserName = u != null ? u.Username : null, Email = u != null ? u.Email : null }
            ).ToListAsync();

            foreach (var a in authorUsers)
            {
                // A non-blank Name on the author record overrides anything derived from the user.
                var explicitAuthorName = !string.IsNullOrWhiteSpace(a.Name) ? a.Name.Trim() : null;
                if (!string.IsNullOrWhiteSpace(explicitAuthorName))
                {
                    resolved[a.Id] = explicitAuthorName;
                    continue;
                }

                // If nothing usable comes out, the id stays unresolved and goes to the second
                // pass.
                var fromUser = BuildNameFromUsernameEmail(a.UserName, a.Email);
                if (!string.IsNullOrWhiteSpace(fromUser))
                    resolved[a.Id] = fromUser;
            }

            var remaining = ids.Where(id => !resolved.ContainsKey(id)).ToList();
            if (remaining.Count == 0)
                return resolved;

            // Legacy: unele instalări păstrează author_user.author_user_id = ID auth (sincronizare patch-urilor).
            var authorRows = await (
                from a in _db.AuthorUsers
                where a.IsDeleted != true && a.AuthorUserId != null && remaining.Contains(a.AuthorUserId.Value)
                join u in _db.Users.Where(x => x.IsDeleted != true)
                    on a.AuthorUserId equals (int?)u.UserId into uj
                from u in uj.DefaultIfEmpty()
                select new { AuthorUserId = a.AuthorUserId!.Value, UserName = u != null ? u.Username : null, Email = u != null ? u.Email : null }
            ).ToListAsync();

            // This pass ignores the author's Name. When several rows share an AuthorUserId, the
            // last row that yields a name wins.
            foreach (var row in authorRows)
            {
                var secondary = BuildNameFromUsernameEmail(row.UserName, row.Email);
                if (!string.IsNullOrWhiteSpace(secondary))
                    resolved[row.AuthorUserId] = secondary;
            }

            // Ids that neither pass can name are absent from the map, so callers must handle
            // missing keys.
            return resolved;
        }
    }
}
