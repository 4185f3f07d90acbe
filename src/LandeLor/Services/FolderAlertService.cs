/*
 * Manages alert settings for each folder and delivers alerts when activity happens in a folder.
 * GetAsync and SaveAsync first normalize the folder ids and run EnsureCanConfigureAsync, which
 * requires the caller to own each selected folder or hold edit rights on it. Settings are stored
 * per unit and folder as JSON arrays of event, channel and recipient names, drawn from the fixed
 * allowed sets at the end of the class. DispatchAsync, reached directly or through
 * DispatchForItemAsync, reads a folder's enabled configuration, resolves recipients from the
 * folder owner and its permission rows, looks up contacts in the auth directory, and sends in-app,
 * email and SMS messages. Each delivery is wrapped so that one failing send is logged and the rest
 * continue.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SendGrid.Helpers.Mail;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using TimeZoneConverter;

namespace LandeLor.Services;

public sealed class FolderAlertService : IFolderAlertService
{
    /// <summary>
    /// _dmsDB holds alert configurations, folders and permissions; _authDirectory supplies the
    /// users, persons, departments and groups of each unit.
    /// </summary>
    private readonly IApplicationDbContext _dmsDB;
    private readonly IDmsAuthDirectory _authDirectory;
    private readonly IMessagingService _messaging;
    private readonly INotificationService _notifications;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<FolderAlertService> _logger;

    public FolderAlertService(
        IApplicationDbContext dmsDB,
        IDmsAuthDirectory authDB,
        IMessagingService messaging,
        INotificationService notifications,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<FolderAlertService> logger)
    {
        _dmsDB = dmsDB;
        _authDirectory = authDB;
        _messaging = messaging;
        _notifications = notifications;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Returns the settings that all selected folders share. Each list is the intersection across
    /// the stored rows, so a value appears only if every folder that has a row contains it. For
    /// example, folders 3 and 5 holding ["itemAdded","itemDeleted"] and ["itemAdded"] yield
    /// ["itemAdded"]. Enabled is true only when every selected folder has a row and all of those
    /// rows are enabled.
    /// </summary>
    public async Task<FolderAlertConfigurationDto> GetAsync(int unitId, int userId, IReadOnlyCollection<int> folderIds)
    {
        var ids = NormalizeFolderIds(folderIds);
        // Normalization drops ids of zero or below and removes duplicates, so an input such as [0,
        // -1] counts as empty and is rejected here.
        if (ids.Count == 0) throw new ArgumentException("Selectați cel puțin un folder.");
        // The access check runs before any configuration is read, so a caller without rights gets
        // an exception instead of settings.
        await EnsureCanConfigureAsync(unitId, userId, ids);

        var configurations = await _dmsDB.DmsFolderAlertConfigurations.AsNoTracking()
            .Where(x => x.UnitId == unitId && ids.Contains(x.FolderId))
            .ToListAsync();
        // Folders with no configuration yet give an empty DTO: not being configured is the default.
        if (configurations.Count == 0) return new FolderAlertConfigurationDto { FolderIds = ids };

        return new FolderAlertConfigurationDto
        {
            FolderIds = ids,
            Enabled = configurations.Count == ids.Count && configurations.All(x => x.Enabled),
            Events = IntersectValues(configurations.Select(x => x.Events)),
            Channels = IntersectValues(configurations.Select(x => x.Channels)),
            Recipients = IntersectValues(configurations.Select(x => x.Recipients))
        };
    }

    /// <summary>
    /// Applies one configuration to every selected folder. Rows are created for folders that have
    /// none, and every field of existing rows is overwritten. The values are validated before the
    /// access check and before any database work, so invalid input throws ArgumentException without
    /// a query. A disabled configuration may be saved with empty lists, but an enabled one needs at
    /// least one value in each list.
    /// </summary>
    public async Task SaveAsync(int unitId, int userId, FolderAlertConfigurationDto configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var ids = NormalizeFolderIds(configuration.FolderIds);
        if (ids.Count == 0) throw new ArgumentException("Selectați cel puțin un folder.");

        var events = ValidateValues(configuration.Events, AllowedEvents, "eveniment");
        var channels = ValidateValues(configuration.Channels, AllowedChannels, "canal");
        var recipients = ValidateValues(configuration.Recipients, AllowedRecipients, "destinatar");
        if (configuration.Enabled && (events.Count == 0 || channels.Count == 0 || recipients.Count == 0))
            throw new ArgumentException("O alertă activă necesită cel puțin un eveniment, un canal și un destinatar.");

        await EnsureCanConfigureAsync(unitId, userId, ids);
        // This query is tracked, with no AsNoTracking, so that edits to existing entities are
        // saved by SaveChangesAsync. ToDictionaryAsync throws if one unit and folder pair has more
        // than one row.
        var existing = await _dmsDB.DmsFolderAlertConfigurations
            .Where(x => x.UnitId == unitId && ids.Contains(x.FolderId))
            .ToDictionaryAsync(x => x.FolderId);

        // One Bucharest-local timestamp is shared by every row in this save; CreatedAt is set only
        // on new rows.
        var now = RomanianNow();
        foreach (var folderId in ids)
        {
            if (!existing.TryGetValue(folderId, out var entity))
            {
                entity = new DmsFolderAlertConfiguration { UnitId = unitId, FolderId = folderId, CreatedAt = now };
                _dmsDB.DmsFolderAlertConfigurations.Add(entity);
            }
            entity.Enabled = configuration.Enabled;
            // Lists are stored as JSON arrays of trimmed, de-duplicated values, for example
            // ["email","inApp"]. Deserialize reads them back as sets.
            entity.Events = JsonSerializer.Serialize(events);
            entity.Channels = JsonSerializer.Serialize(channels);
            entity.Recipients = JsonSerializer.Serialize(recipients);
            entity.ConfiguredByUserId = userId;
            entity.UpdatedAt = now;
        }

        // A single SaveChangesAsync commits the rows of all selected folders together.
        await _dmsDB.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Returns without error and sends nothing when the event is not allowed, the folder id is not
    /// positive, no enabled configuration exists, the event is not selected, the channels or
    /// recipient options are empty, the folder is not in the unit, or no recipients resolve.
    /// itemFileFolderId is the item that in-app notifications point to.
    /// </summary>
    public async Task DispatchAsync(int unitId, int? actorUserId, int folderId, string eventName, string itemName, int? itemFileFolderId = null)
    {
        if (!AllowedEvents.Contains(eventName) || folderId <= 0) return;
        var configuration = await _dmsDB.DmsFolderAlertConfigurations.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UnitId == unitId && x.FolderId == folderId && x.Enabled);
        if (configuration == null) return;
        var configuredEvents = Deserialize(configuration.Events);
        // Only events chosen in the stored configuration lead to delivery. Malformed JSON
        // deserializes to an empty set, so such a row sends nothing.
        if (!configuredEvents.Contains(eventName)) return;
        var channels = Deserialize(configuration.Channels);
        var recipientOptions = Deserialize(configuration.Recipients);
        if (channels.Count == 0 || recipientOptions.Count == 0) return;

        var folder = await _dmsDB.DmsFilesFolders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == folderId && x.UnitId == unitId);
        if (folder == null) return;
        var recipientIds = await ResolveRecipientIdsAsync(folder, recipientOptions);
        if (recipientIds.Count == 0) return;

        var users = await _authDirectory.GetUsersAsync(unitId);
        // Resolved recipients are kept only if the directory lists them in this unit. A user
        // without a PersonId still gets in-app notifications but no email or SMS, because no
        // contact is found for them.
        var userRows = users.Where(x => recipientIds.Contains(x.Id) && x.UnitId == unitId)
            .Select(x => new { x.Id, x.PersonId })
            .ToList();
        var personIds = userRows.Where(x => x.PersonId.HasValue).Select(x => x.PersonId.Value).Distinct().ToList();
        var persons = await _authDirectory.GetPersonsAsync(unitId);
        var contacts = persons.Where(x => personIds.Contains(x.Id))
            .Select(x => new { x.Id, x.EmailAddress, x.PhoneNumber, x.FirstName, x.LastName })
            .ToDictionary(x => x.Id);
        // personByUser maps a user id to a person id and contacts maps a person id to contact
        // details; the recipient loop chains the two lookups.
        var personByUser = userRows.Where(x => x.PersonId.HasValue).ToDictionary(x => x.Id, x => x.PersonId.Value);
        string actorName = null;
        // The actor's name comes from joining users to persons on PersonId. If there is no match,
        // or the name is blank, the message leaves out the closing clause that names who acted.
        if (actorUserId.HasValue)
        {
            var actorUsers = await _authDirectory.GetUsersAsync(unitId);
            var actorPersons = await _authDirectory.GetPersonsAsync(unitId);
            actorName = actorUsers.Join(actorPersons, user => user.PersonId, person => (int?)person.Id,
                    (user, person) => new { user, person })
                .Where(a => a.user.Id == actorUserId.Value && a.user.UnitId == unitId)
                .Select(a => (a.person.FirstName + " " + a.person.LastName).Trim())
                .FirstOrDefault();
        }

        var eventLabel = EventLabel(eventName);
        var title = "Alertă folder: " + folder.Name;
        var message = string.IsNullOrWhiteSpace(actorName)
            ? $"{eventLabel}: \"{itemName}\", în folderul \"{folder.Name}\"."
            : $"{eventLabel}: \"{itemName}\", în folderul \"{folder.Name}\", de către {actorName}.";
        // For deleted or shredded items the notification targets the folder. For other events it
        // targets itemFileFolderId when one is given, and otherwise the folder.
        var notificationTargetId = eventName is "itemDeleted" or "itemShredded" ? folderId : itemFileFolderId ?? folderId;

        // Channels are tried in order for each recipient: in-app, then email, then SMS. Each goes
        // through TrySendAsync, so an exception is logged and the loop moves on.
        foreach (var recipientId in recipientIds)
        {
            if (channels.Contains("inApp"))
                await TrySendAsync("inApp", recipientId, () => _notifications.AddAsync(unitId, recipientId, title, message, notificationTargetId));

            var contact = personByUser.TryGetValue(recipientId, out var personId) && contacts.TryGetValue(personId, out var found) ? found : null;
            var email = contact?.EmailAddress;
            if (channels.Contains("email"))
            {
                // A missing email address is logged as a warning, while a missing phone number
                // skips SMS with no log entry.
                if (string.IsNullOrWhiteSpace(email))
                    _logger.LogWarning("Folder alert email skipped because user {UserId} has no email address in unit {UnitId}.", recipientId, unitId);
                else
                    await TrySendAsync("email", recipientId, () => SendEmailAsync(email, title, message, eventLabel, itemName, folder.Name));
            }

            if (channels.Contains("sms") && !string.IsNullOrWhiteSpace(contact?.PhoneNumber))
                await TrySendAsync("sms", recipientId, () => SendSmsAsync(contact.PhoneNumber, message));
        }
    }

    /// <summary>
    /// Looks up the item in the unit and dispatches to its parent folder. It passes the item's
    /// name, or "#" followed by its id when the name is null, and uses the item id as the
    /// notification target. An item that is not found, or has no parent, produces no alert.
    /// </summary>
    public async Task DispatchForItemAsync(int unitId, int? actorUserId, int fileFolderId, string eventName)
    {
        var file = await _dmsDB.DmsFilesFolders.AsNoTracking()
            .Where(x => x.Id == fileFolderId && x.UnitId == unitId)
            .Select(x => new { x.Id, x.ParentId, x.Name })
            .FirstOrDefaultAsync();
        if (file?.ParentId != null)
            await DispatchAsync(unitId, actorUserId, file.ParentId.Value, eventName, file.Name ?? $"#{file.Id}", file.Id);
    }

    /// <summary>
    /// Each id must name an existing, not-deleted folder in the unit, otherwise
    /// KeyNotFoundException is thrown. Folders the user owns pass directly. Each remaining folder
    /// needs a CanEdit permission granted to the user, to one of their departments or to one of
    /// their groups. For example, with ids {3,5,8} where the user owns 3, if only folder 5 has such
    /// a permission then 1 != 2 and UnauthorizedAccessException is thrown. The count checks rely on
    /// the ids already being distinct.
    /// </summary>
    private async Task EnsureCanConfigureAsync(int unitId, int userId, IReadOnlyCollection<int> folderIds)
    {
        var folders = await _dmsDB.DmsFilesFolders.AsNoTracking()
            .Where(x => folderIds.Contains(x.Id) && x.UnitId == unitId && x.DeletedDate == null && x.IsFolder == true)
            .Select(x => new { x.Id, x.UserId })
            .ToListAsync();
        if (folders.Count != folderIds.Count) throw new KeyNotFoundException("Unul sau mai multe foldere nu există.");

        var ownedIds = folders.Where(x => x.UserId == userId).Select(x => x.Id).ToHashSet();
        var remainingIds = folderIds.Where(x => !ownedIds.Contains(x)).ToList();
        if (remainingIds.Count == 0) return;

        var departmentIds = (await _authDirectory.GetUserDepartmentsAsync(unitId))
            .Where(x => x.UserId == userId).Select(x => x.DepartmentId).ToList();
        var groupIds = (await _authDirectory.GetUserGroupsAsync(unitId))
            .Where(x => x.UserId == userId).Select(x => x.GroupId).ToList();
        var permitted = await _dmsDB.DmsFilesPermissions.AsNoTracking()
            .Where(x => remainingIds.Contains(x.FileFolderId)
                && x.CanEdit == true
                && (x.UserId == userId
                    || (x.DepartmentId.HasValue && departmentIds.Contains(x.DepartmentId.Value))
                    || (x.GroupId.HasValue && groupIds.Contains(x.GroupId.Value))))
            .Select(x => x.FileFolderId)
            .Distinct()
            .ToListAsync();
        if (permitted.Count != remainingIds.Count) throw new UnauthorizedAccessException("Nu aveți dreptul să configurați alerte pentru toate folderele selectate.");
    }

    /// <summary>
    /// The owner option adds folder.UserId. The usersWithAccess option adds every user named on any
    /// of the folder's permission rows, whatever their CanEdit value, plus all members of the
    /// departments and groups named there. Using a HashSet means a user reached in several ways
    /// gets one message per channel.
    /// </summary>
    private async Task<HashSet<int>> ResolveRecipientIdsAsync(DmsFilesFolder folder, HashSet<string> recipientOptions)
    {
        var result = new HashSet<int>();
        if (recipientOptions.Contains("owner") && folder.UserId.HasValue) result.Add(folder.UserId.Value);
        // When usersWithAccess is not selected, only the owner, if one was added, is returned, and
        // the permission table is not queried.
        if (!recipientOptions.Contains("usersWithAccess")) return result;

        var permissions = await _dmsDB.DmsFilesPermissions.AsNoTracking()
            .Where(x => x.FileFolderId == folder.Id)
            .ToListAsync();
        foreach (var userId in permissions.Where(x => x.UserId.HasValue).Select(x => x.UserId.Value))
            result.Add(userId);

        var departmentIds = permissions.Where(x => x.DepartmentId.HasValue).Select(x => x.DepartmentId.Value).Distinct().ToList();
        if (departmentIds.Count > 0)
        {
            var departmentUsers = (await _authDirectory.GetUserDepartmentsAsync(folder.UnitId))
                .Where(x => x.DepartmentId.HasValue && departmentIds.Contains(x.DepartmentId.Value) && x.UserId.HasValue)
                .Select(x => x.UserId.Value)
                .Distinct()
                .ToList();
            result.UnionWith(departmentUsers);
        }

        var groupIds = permissions.Where(x => x.GroupId.HasValue).Select(x => x.GroupId.Value).Distinct().ToList();
        if (groupIds.Count > 0)
        {
            var groupUsers = (await _authDirectory.GetUserGroupsAsync(folder.UnitId))
                .Where(x => x.GroupId.HasValue && groupIds.Contains(x.GroupId.Value) && x.UserId.HasValue)
                .Select(x => x.UserId.Value)
                .Distinct()
                .ToList();
            result.UnionWith(groupUsers);
        }

        return result;
    }

    /// <summary>
    /// Sends a plain-text part and an HTML part. The sender address and name fall back to built-in
    /// defaults when configuration lacks them, and the recipient address is trimmed.
    /// </summary>
    private async Task SendEmailAsync(string email, string subject, string message, string eventLabel, string itemName, string folderName)
    {
        var fromEmail = _configuration["AppSettings:Email:FromAddress"] ?? "no-reply@dms.local";
        var fromName = _configuration["AppSettings:Email:FromName"] ?? "Document Management System";
        var documentUrl = BuildMyDocumentsSearchUrl(itemName);
        var html = BuildModernEmailHtml(subject, eventLabel, itemName, folderName ?? "Folder", message, documentUrl);
        var mail = new SendGridMessage();
        mail.SetFrom(new EmailAddress(fromEmail, fromName));
        mail.AddTo(new EmailAddress(email.Trim()));
        mail.SetSubject(subject);
        mail.AddContent(SendGrid.MimeType.Text, message);
        mail.AddContent(SendGrid.MimeType.Html, html);
        await _messaging.SendEmail(mail);
    }

    /// <summary>
    /// ClientBaseUrl is used first, then ClientPublicBaseUrl, with trailing slashes removed. A base
    /// of "host/" and the item "a b.pdf" give "host/#/my-documents?search=a%20b.pdf". With no base
    /// configured the method returns null, and the email then has no button.
    /// </summary>
    private string BuildMyDocumentsSearchUrl(string itemName)
    {
        var baseUrl = (_configuration["AppSettings:ClientBaseUrl"] ?? _configuration["AppSettings:ClientPublicBaseUrl"] ?? string.Empty).Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl + "/#/my-documents?search=" + Uri.EscapeDataString(itemName);
    }

    /// <summary>
    /// Every inserted value passes through HtmlEncode, with null treated as empty. The logo image
    /// is used only when LogoUrl is set, with a text heading otherwise, and the button appears only
    /// when documentUrl is not blank.
    /// </summary>
    private string BuildModernEmailHtml(string title, string eventLabel, string itemName, string folderName, string message, string documentUrl)
    {
        string Encode(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
        var logoUrl = _configuration["AppSettings:Email:LogoUrl"] ?? string.Empty;
        var logo = !string.IsNullOrWhiteSpace(logoUrl)
            ? $@"<img src=""{Encode(logoUrl)}"" alt=""DMS"" style=""max-width:220px;height:auto;display:block;margin:0 auto;"" />"
            : @"<div style=""color:#ffffff;font-weight:700;font-size:20px;letter-spacing:.08em;"">DMS</div>";
        var button = !string.IsNullOrWhiteSpace(documentUrl)
            ? $@"<div style=""text-align:center;margin:26px 0 6px;"">
  <a href=""{Encode(documentUrl)}""
     style=""background:#4c1d95;color:#ffffff;padding:12px 24px;text-decoration:none;border-radius:9px;font-weight:700;display:inline-block;"">
    Deschide documentul
  </a>
</div>"
            : string.Empty;

        return $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""UTF-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
  <title>{Encode(title)}</title>
</head>
<body style=""margin:0;padding:0;background:#f4f6f8;font-family:Arial,Helvetica,sans-serif;"">
  <table width=""100%"" cellpadding=""0"" cellspacing=""0"" role=""presentation"" style=""background:#f4f6f8;padding:28px 12px;"">
    <tr>
      <td align=""center"">
        <table width=""600"" cellpadding=""0"" cellspacing=""0"" role=""presentation""
               style=""width:100%;max-width:600px;background:#ffffff;border-radius:14px;overflow:hidden;box-shadow:0 6px 20px rgba(15,23,42,.10);"">
          <tr>
            <td style=""padding:23px;background:#111827;text-align:center;"">{logo}</td>
          </tr>
          <tr>
            <td style=""padding:30px;color:#172033;font-size:15px;line-height:1.65;"">
              <div style=""display:inline-block;padding:5px 10px;margin-bottom:12px;border-radius:999px;background:#f0e9ff;color:#5b21b6;font-size:12px;font-weight:700;text-transform:uppercase;"">
                Alertă automată
              </div>
              <h2 style=""margin:0 0 8px;font-size:21px;line-height:1.3;color:#111827;"">{Encode(eventLabel)}</h2>
              <p style=""margin:0 0 22px;color:#64748b;"">A fost înregistrată o activitate într-un folder monitorizat.</p>

              <table width=""100%"" cellpadding=""0"" cellspacing=""0"" role=""presentation""
                     style=""border-collapse:collapse;border:1px solid #e2e8f0;border-radius:10px;overflow:hidden;font-size:14px;"">
                <tr>
                  <td style=""width:34%;padding:11px 13px;background:#f8fafc;border-bottom:1px solid #e2e8f0;font-weight:700;"">Eveniment</td>
                  <td style=""padding:11px 13px;border-bottom:1px solid #e2e8f0;"">{Encode(eventLabel)}</td>
                </tr>
                <tr>
                  <td style=""padding:11px 13px;background:#f8fafc;border-bottom:1px solid #e2e8f0;font-weight:700;"">Document</td>
                  <td style=""padding:11px 13px;border-bottom:1px solid #e2e8f0;""><strong>{Encode(itemName)}</strong></td>
                </tr>
                <tr>
                  <td style=""padding:11px 13px;background:#f8fafc;font-weight:700;"">Folder</td>
                  <td style=""padding:11px 13px;"">{Encode(folderName)}</td>
                </tr>
              </table>

              <p style=""margin:20px 0 0;color:#475569;"">{Encode(message)}</p>
              {button}
            </td>
          </tr>
          <tr>
            <td style=""padding:17px 22px;background:#f8fafc;color:#64748b;font-size:12px;text-align:center;border-top:1px solid #e2e8f0;"">
              Acest mesaj a fost trimis automat din sistemul DMS.<br />
              Vă rugăm să nu răspundeți la acest email.
            </td>
          </tr>
        </table>
      </td>
    </tr>
  </table>
</body>
</html>";
    }

    /// <summary>
    /// The message gets a prefix and loses its accents, so "ș" becomes "s" and "ă" becomes "a".
    /// </summary>
    private async Task SendSmsAsync(string phone, string message)
    {
        await _messaging.SendSMSOptivoice(phone.Trim(), StripDiacritics("DMS. " + message));
    }

    /// <summary>
    /// Catches and logs any exception with the channel and user id. Failed deliveries are never
    /// reported to the dispatch callers.
    /// </summary>
    private async Task TrySendAsync(string channel, int recipientId, Func<Task> send)
    {
        try { await send(); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Folder alert delivery failed through {Channel} for user {UserId}.", channel, recipientId);
        }
    }

    /// <summary>
    /// Null input gives an empty list; ids of zero or below are dropped and duplicates removed.
    /// </summary>
    private static List<int> NormalizeFolderIds(IEnumerable<int> folderIds) => folderIds?.Where(x => x > 0).Distinct().ToList() ?? [];

    /// <summary>
    /// Drops blank entries, trims and de-duplicates the rest, then rejects any value not in the
    /// allowed set. Matching is case-sensitive because the sets use the default string comparer.
    /// For example, [" email ", "email", "", "fax"] throws naming "fax", and null gives an empty
    /// list.
    /// </summary>
    private static List<string> ValidateValues(IEnumerable<string> values, HashSet<string> allowed, string valueType)
    {
        var result = values?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct().ToList() ?? [];
        var invalid = result.Where(x => !allowed.Contains(x)).ToList();
        if (invalid.Count > 0) throw new ArgumentException($"Valoare invalidă pentru {valueType}: {string.Join(", ", invalid)}.");
        return result;
    }

    /// <summary>
    /// The first row's set seeds the result and each later row narrows it, while no rows at all
    /// give an empty list. Output order follows HashSet enumeration, not the stored order.
    /// </summary>
    private static List<string> IntersectValues(IEnumerable<string> jsonValues)
    {
        HashSet<string> result = null;
        foreach (var jsonValue in jsonValues)
        {
            var current = Deserialize(jsonValue);
            result = result == null ? current : new HashSet<string>(result.Intersect(current));
        }
        return result?.ToList() ?? [];
    }

    /// <summary>
    /// Blank input, malformed JSON and a JSON null all give an empty set instead of an exception.
    /// </summary>
    private static HashSet<string> Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<HashSet<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Names outside the list get the generic label, although DispatchAsync only lets allowed
    /// events through.
    /// </summary>
    private static string EventLabel(string eventName) => eventName switch
    {
        "itemAdded" => "Element adăugat",
        "itemDeleted" => "Element șters",
        "documentSigned" => "Document semnat",
        "versionAdded" => "Versiune nouă",
        "versionRestored" => "Versiune veche restaurată",
        "propertiesEdited" => "Proprietăți document modificate",
        "documentDownloaded" => "Document descărcat",
        "sentToWorkflow" => "Document trimis pe flux",
        "permissionsChanged" => "Permisiuni modificate",
        "sharedExternally" => "Document partajat extern",
        "connectionsChanged" => "Conexiuni document modificate",
        "itemShredded" => "Document distrus",
        _ => "Activitate în folder"
    };

    private static string StripDiacritics(string value)
    {
        // Typographic quotes, dashes and the ellipsis are not combining marks, so the mark filter
        // below would not remove them; they are replaced with plain equivalents first.
        value = value.Replace('„', '"').Replace('”', '"').Replace('“', '"').Replace('’', '\'').Replace('–', '-').Replace('—', '-').Replace("…", "...");
        // FormD splits accented letters into a base letter plus combining marks, and the loop then
        // drops those marks.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var c in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        // Recomposes any remaining sequences into composed form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// TZConvert resolves the IANA zone id on any platform. The result is Bucharest wall-clock
    /// time, with daylight saving applied by the zone rules.
    /// </summary>
    private static DateTime RomanianNow()
    {
        var timeZone = TZConvert.GetTimeZoneInfo("Europe/Bucharest");
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
    }

    /// <summary>
    /// These sets define the vocabulary that SaveAsync validates against and that DispatchAsync
    /// uses to filter events; the names are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> AllowedEvents =
    [
        "itemAdded", "itemDeleted", "documentSigned", "versionAdded", "versionRestored",
        "propertiesEdited", "documentDownloaded", "sentToWorkflow", "permissionsChanged",
        "sharedExternally", "connectionsChanged", "itemShredded"
    ];

    private static readonly HashSet<string> AllowedChannels = ["email", "sms", "inApp"];
    private static readonly HashSet<string> AllowedRecipients = ["owner", "usersWithAccess"];
}
