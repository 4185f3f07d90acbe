/*
 * Looks up the step's folder entry and that entry's unit in one projected query, then queues a
 * notification for each distinct user and writes them all with one save.
 */
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>Tells the users' clients of a new step: one notification row per user.</summary>
    public class ClientSyncService(IApplicationDbContext db) : IClientSyncService
    {
        public async Task NotifyStepCreatedAsync(int stepId, List<int> userIds, bool isGroupStep)
        {
            var step = await db.DmsFilesSteps.Where(s => s.Id == stepId).Select(s => new { s.FileFolderId, s.FileFolder.UnitId }).FirstOrDefaultAsync();
            // An unknown step id returns quietly without adding anything.
            if (step == null) return;
            // Distinct keeps a user listed twice from getting two rows; only the message text
            // differs for group steps.
            foreach (var userId in userIds.Distinct())
                db.DmsNotifications.Add(new DmsNotification { UnitId = step.UnitId, UserId = userId, FileFolderId = step.FileFolderId, Title = "Pas nou în flux",
                    Message = isGroupStep ? "Un pas de grup v-a fost atribuit." : "Un pas v-a fost atribuit.", CreatedAt = DateTime.Now });
            await db.Instance.SaveChangesAsync();
        }
    }
}
