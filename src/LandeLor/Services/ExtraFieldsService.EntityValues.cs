using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    /// <summary>
    /// Resolves extra fields for documents/folders/briefcases by querying
    /// DmsExtraField and joining DmsExtraFieldValue for a specific entity.
    /// </summary>
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Loads all extra fields linked to category and unit, optionally filtered by
        /// entity type (documents, folders, briefcases) and language, together with
        /// their stored values for the specific entity.
        /// </summary>
        public async Task<List<ExtraFieldDTO>> GetExtraFieldsForEntityAsync(
            int categId, int unitId, int? fileFolderId, int entityType, int? languageId)
        {
            // Fetch all extra field definitions that apply to this category + unit
            var query = from ef in _dmsDB.DmsExtraFields
                               .Include(e => e.DmsExtraFieldsTranslations)
                        where ef.CategoryId == categId
                           && ef.UnitId == unitId
                        select ef;

            // entityType: 1=documents, 2=folders, 3=briefcases
            if (entityType == 1) query = query.Where(ef => ef.Document == true);
            else if (entityType == 2) query = query.Where(ef => ef.Folder == true);
            else if (entityType == 3) query = query.Where(ef => ef.Briefcase == true);

            // The category and unit filters run in the database; the Include loads every
            // translation of each matching field, so the label lookups below run in memory.
            var extraFields = await query.ToListAsync();

            // For each field resolve its label and existing value for this entity
            var result = new List<ExtraFieldDTO>();

            foreach (var ef in extraFields)
            {
                // Get label for the requested language; fall back to the field's name
                string label = null;
                if (languageId.HasValue)
                {
                    // When several translations exist for the language, the first match wins; with no
                    // requested language, or no translation for it, the label is the field's name.
                    var lang = ef.DmsExtraFieldsTranslations
                                 .FirstOrDefault(l => l.LanguageId == languageId.Value);
                    label = lang?.Name;
                }
                if (label == null)
                {
                    label = ef.Name;
                }

                // Load saved value for this specific entity
                string savedValue = null;

                if (fileFolderId.HasValue)
                {
                    // This builds one or two value queries for each field definition, so a
                    // category with many fields makes many round trips to the database.
                    var valueQuery = from efv in _dmsDB.DmsExtraFieldValues
                                     where efv.ExtraFieldId == ef.Id && efv.FileFolderId == fileFolderId.Value
                                     select efv;

                    // Language-specific value takes priority over generic
                    if (languageId.HasValue)
                    {
                        var tv = await (from t in valueQuery
                                        where t.NameLanguageId == languageId.Value
                                        select t).FirstOrDefaultAsync();
                        savedValue = tv?.StringValue;

                        // Fall back to generic value (no language filter) if not found for this language
                        if (savedValue == null)
                        {
                            // This query has no language filter, so it returns whichever row for
                            // this field and entity comes first, which may belong to another
                            // language rather than a language-neutral one.
                            var generic = await valueQuery.FirstOrDefaultAsync();
                            savedValue = generic?.StringValue;
                        }
                    }
                    else
                    {
                        var generic = await valueQuery.FirstOrDefaultAsync();
                        savedValue = generic?.StringValue;
                    }
                }

                result.Add(new ExtraFieldDTO
                {
                    ExtraFieldId = ef.Id,
                    Label = label,
                    FieldValue = savedValue,
                });
            }

            return result;
        }

        /// <summary>
        /// Upserts list of extra-field values for a document/folder/briefcase.
        /// Inserts a new DmsExtraFieldValue row when none exists for the given
        /// ExtraFieldId + FileFolderId (+ NameLanguageId) combination,
        /// or updates the existing row. Null FieldValues are skipped.
        /// </summary>
        public async Task SaveExtraFieldValuesAsync(
            List<ExtraFieldDTO> extraFields, int? fileFolderId, int? addUser)
        {
            if (extraFields == null || !extraFields.Any()) return;

            // Local server time is used, and every row inserted or updated in this call gets the
            // same AddDate.
            var now = DateTime.Now;

            foreach (var extraField in extraFields)
            {
                // A null FieldValue leaves the stored value untouched, while an empty string is
                // saved and overwrites it.
                if (extraField.FieldValue == null) continue;

                // A missing LanguageId is stored under language 1, so the lookup and any new row
                // use 1 rather than a null language.
                int langId = extraField.LanguageId ?? 1;

                // Check whether a value already exists for this field + entity + language
                var valueQuery = from efv in _dmsDB.DmsExtraFieldValues
                                 where efv.ExtraFieldId == extraField.ExtraFieldId
                                    && efv.FileFolderId == fileFolderId
                                    && efv.NameLanguageId == langId
                                 select efv;

                // Each pass runs its own lookup, and new rows are only tracked until
                // SaveChangesAsync, so two entries in the same list with the same field and
                // language both miss here and both get inserted.
                var existing = await valueQuery.FirstOrDefaultAsync();

                if (existing == null)
                {
                    // Insert
                    var newValue = new DmsExtraFieldValue
                    {
                        ExtraFieldId = extraField.ExtraFieldId ?? 0,
                        FileFolderId = fileFolderId ?? 0,
                        NameLanguageId = langId,
                        StringValue = extraField.FieldValue,
                        Username = addUser?.ToString(),
                        AddUser = addUser,
                        AddDate = now,
                    };
                    _dmsDB.DmsExtraFieldValues.Add(newValue);
                }
                else
                {
                    // Update
                    existing.StringValue = extraField.FieldValue;
                    // On update the row's author and date are replaced with the latest saver, so
                    // the original creator is not kept.
                    existing.Username = addUser?.ToString();
                    existing.AddUser = addUser;
                    existing.AddDate = now;
                }
            }

            // All inserts and updates are written in one SaveChangesAsync call; if it throws, none
            // of the pending changes are written.
            await _dmsDB.Instance.SaveChangesAsync();
        }
    }
}
