/*
 * Stores, lists and marks in-app notifications kept as DmsNotification rows, each read or update
 * filtered by both unit and user. Adding a row is best effort: a failed save is logged and
 * swallowed rather than thrown.
 */
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>In-app notifications: DmsNotification rows of a user in a unit.</summary>
    public class NotificationService : INotificationService
    {
        private readonly IApplicationDbContext _db;
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(IApplicationDbContext db, ILogger<NotificationService> logger)
        {
            _db = db;
            _logger = logger;
        }

        public async Task AddAsync(int unitId, int userId, string title, string message, int? fileFolderId = null)
        {
            var row = new DmsNotification
            {
                UnitId = unitId, UserId = userId, Title = title, Message = message,
                FileFolderId = fileFolderId, CreatedAt = DateTime.Now
            };
            try
            {
                _db.DmsNotifications.Add(row);
                // This save also writes any other changes the caller has pending on the same
                // context.
                await _db.Instance.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // The failed row must not ride along with the caller's next save.
                _db.Instance.Entry(row).State = EntityState.Detached;
                // The exception is only logged as a warning, so callers get no signal that the
                // notification was lost.
                _logger.LogWarning(ex, "Notificarea pentru utilizatorul {UserId} nu a putut fi salvată.", userId);
            }
        }

        public async Task<IReadOnlyList<DmsNotification>> GetUnreadAsync(int unitId, int userId) =>
            await _db.DmsNotifications.AsNoTracking()
                .Where(n => n.UnitId == unitId && n.UserId == userId && !n.IsRead)
                .OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id)
                .ToListAsync();

        public async Task MarkReadAsync(int unitId, int userId, int id)
        {
            // Because of the unit, user and unread filters, marking a foreign, missing or
            // already-read id does nothing and throws nothing.
            var notification = await _db.DmsNotifications
                .FirstOrDefaultAsync(n => n.Id == id && n.UnitId == unitId && n.UserId == userId && !n.IsRead);
            if (notification == null) return;
            notification.IsRead = true;
            await _db.Instance.SaveChangesAsync();
        }
    }
}
