using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>
    /// Servicio de campos extra. Encapsula CRUD de extraFields.
    /// </summary>
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Borra el campo extra y sus filas hijas (values, pendingAlerts, translations). Si el campo viene de la plantilla de su categoria, exige
        /// <paramref name="allowTemplateFieldDeletion"/>=true para no romper plantillas existentes. Tambien exige que el campo no sea
        /// SumSource de otros campos.
        /// </summary>
        public async Task<bool> DeleteExtraFieldAsync(int extraFieldId, int unitId, bool allowTemplateFieldDeletion = false)
        {
            // Filtering by unitId as well as the id means a field belonging to another unit reads
            // as not found and the method returns false.
            DmsExtraField? extraF = await _dmsDB.DmsExtraFields.FirstOrDefaultAsync(ef => ef.Id == extraFieldId && ef.UnitId == unitId);

            if (extraF is not null)
            {
                // Runs before any removal, so a field that feeds a sum is refused while nothing is
                // yet marked for deletion.
                await EnsureNotSumSourceAsync(extraF.Id, unitId);

                var isFromTemplate = false;
                if (extraF.CategoryId is not null
                    && await _dmsDB.DmsCategories.AsNoTracking().AnyAsync(c => c.Id == extraF.CategoryId!.Value && c.UnitId == unitId && c.TemplateFileId != null))
                {
                    isFromTemplate = true;
                }

                // Both conditions must hold: the field's own flag and a template file on its
                // category within this unit. A flagged field whose category lost its template can
                // be deleted freely.
                if (extraF.IsFromTemplate == true && isFromTemplate && !allowTemplateFieldDeletion)
                {
                    return false;
                }

                var extraFieldValues = await _dmsDB.DmsExtraFieldValues
                    .Where(v => v.ExtraFieldId == extraF.Id && v.UnitId == unitId)
                    .ToListAsync();
                _dmsDB.DmsExtraFieldValues.RemoveRange(extraFieldValues);

                var pendingAlerts = await _dmsDB.DmsExtraFieldPendingAlerts
                    .Where(a => a.ExtraFieldId == extraF.Id)
                    .ToListAsync();
                if (pendingAlerts.Any()) _dmsDB.DmsExtraFieldPendingAlerts.RemoveRange(pendingAlerts);

                var translations = await _dmsDB.DmsExtraFieldsTranslations
                    .Where(t => t.ExtraFieldId == extraF.Id)
                    .ToListAsync();
                _dmsDB.DmsExtraFieldsTranslations.RemoveRange(translations);

                // Child rows are marked first; a single SaveChangesAsync then commits the values,
                // alerts, translations and the field together.
                _dmsDB.DmsExtraFields.Remove(extraF);
                await _dmsDB.Instance.SaveChangesAsync();

                return true;
            }

            return false;
        }
    }
}
