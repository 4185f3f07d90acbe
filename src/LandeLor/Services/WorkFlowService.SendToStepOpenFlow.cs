/*
 * Validates a primary file plus the extra files selected with it for a workflow, and returns them
 * in selection order. The checks run in this order: input, acting user, availability in the user's
 * unit, no active flow, then per-file permission; any failure throws ArgumentException. With no
 * extra ids it returns an empty list without touching the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LandeLor.Authenticator;
using System.ComponentModel.Design;

namespace LandeLor.Services
{
    /// <summary>
    /// Implementarea serviciului responsabil cu gestionarea fluxului de lucru pentru documente.
    /// </summary>
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Trimite la pas: validează fișierele suplimentare selectate și le returnează în ordinea selecției.
        /// </summary>
        public async Task<List<DmsFilesFolder>> SendToStepOpenFlow(
    int primaryId,
    int userId,
    PetentDataDTO? data = null)
        {
            int[]? additionalIds = data?.AdditionalFileFolderIds;
            if (additionalIds is { Length: > 0 })
            {
                // At most 199 extra ids are accepted, so 200 files counting the primary.
                if (additionalIds.Length > 199 || additionalIds.Any(id => id <= 0)) throw new ArgumentException("Selectează cel mult 200 de fișiere valide pentru același flux.");
                // Puts the primary first and drops duplicates: primary 5 with extras [7, 5, 9]
                // gives [5, 7, 9].
                int[] ids = additionalIds.Prepend(primaryId).Distinct().ToArray();
                var actor = _httpContextAccessor.HttpContext?.Items["User"] as PELVAVIOAuthenticatorDB.Models.User.UserDTO;
                if (actor == null || actor.Id != userId || actor.UnitId is not > 0) throw new ArgumentException("Unitatea utilizatorului nu a putut fi identificată.");
                var files = await _dmsDB.DmsFilesFolders.Include(f => f.DmsExtraFieldValues).Include(f => f.Tags).Where(f => ids.Contains(f.Id) && f.UnitId == actor.UnitId && f.DeletedDate == null && f.IsCurrentVersion == true && f.IsFolder != true && f.FileId != null).ToListAsync();
                // A smaller count means at least one id was filtered out, for example as deleted,
                // a folder or from another unit.
                if (files.Count != ids.Length) throw new ArgumentException("Unele fișiere nu mai sunt disponibile în unitatea curentă. Actualizează selecția.");
                bool any = await _dmsDB.DmsFilesSteps.AnyAsync(s => ids.Contains(s.FileFolderId) && s.Status == "In Progress");
                if (any) throw new ArgumentException("Unul dintre fișiere este deja pe un flux activ.");
                foreach (DmsFilesFolder file in files)
                {
                    FilePermissionEffectiveDTO access = await _permissionsService.GetEffectivePermissions(file.Id, userId);
                    // Owners pass regardless, and a null send right counts as denied.
                    if (!access.IsOwner && !access.CanSendWorkflow.GetValueOrDefault()) throw new ArgumentException("Nu ai dreptul să trimiți toate fișierele selectate pe flux.");
                }
                var byId = files.ToDictionary(f => f.Id);
                // The query does not keep the order of ids, so results are put back into that
                // order, with the primary first.
                return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            }
            return new List<DmsFilesFolder>();
        }
    }
}
