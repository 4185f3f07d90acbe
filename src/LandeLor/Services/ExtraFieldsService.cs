/*
 * Manages extra-field data for a unit: it finds the next display position for a new field, writes
 * field values coming from a workflow onto a file folder, and pages lookup options drawn from a
 * directory service. The workflow write collapses the incoming rules to one per field, updates the
 * stored values already present for those fields, inserts rows for fields that had none, and
 * commits both in one save. Lookup options are fetched per data source, filtered by a lowercase
 * search, sorted, paged and mapped to id/name pairs. Addresses are first flattened to one line by
 * the formatter below.
 */
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class ExtraFieldsService : IExtraFieldsService
    {
        /// <summary>
        /// Returns one past the highest display order among the unit's non-deleted fields placed
        /// after position 6.
        /// </summary>
        public async Task<int> GetNextExtraFieldPositionForGeneralRegister(int unitId)
        {
            // Fields at positions 6 or lower are ignored. If no field qualifies, the max is null
            // and falls back to 0, so the result is 1. Orders 3, 7 and 9 give a max of 9 and a
            // result of 10.
            var minimumAvailablePosition = await _dmsDB.DmsExtraFields.Where(ef => ef.UnitId == unitId && ef.DisplayOrder > 6 && ef.IsDeleted != true).MaxAsync(ef => ef.DisplayOrder) ?? 0;

            return minimumAvailablePosition + 1;
        }

        /// <summary>
        /// Returns true once the values are saved, and false if any step throws.
        /// </summary>
        public async Task<bool> ModifyExtraFieldsValuesFromWorkflow(int fileFolderId, List<ExtraFieldWorkflowDTO> extraFieldsList, int unitId)
        {
            try
            {
                var extraFieldsDict = new Dictionary<int, ExtraFieldWorkflowDTO>();

                // Group by ExtraFieldId taking the first occurrence (since workflow may have multiple rules for same field)
                foreach (var item in extraFieldsList)
                {
                    // The first rule for a field wins: two rules for field 5 with values "a" then
                    // "b" store "a".
                    if (!extraFieldsDict.ContainsKey(item.ExtraFieldId))
                    {
                        extraFieldsDict[item.ExtraFieldId] = item;
                    }
                }

                // Matches non-deleted values on this folder and also values with no folder at all,
                // restricted to the collected field ids. These tracked rows are what the later
                // save updates.
                var existingcutsomValues = await _dmsDB.DmsExtraFieldValues
                    .Where(cf => (cf.FileFolderId == fileFolderId || cf.FileFolderId == null) && extraFieldsDict.Keys.Contains(cf.ExtraFieldId.Value) && cf.IsDeleted != true)
                    .ToListAsync();

                var modifiedValueIds = new List<int?>();

                var extraFieldKeys = extraFieldsDict.Keys.ToList();

                // update existing value for each extrafield
                foreach (var cf in existingcutsomValues)
                {
                    // The query filter guarantees each loaded row's field id is a key here.
                    // Several stored rows for one field all receive the same value.
                    var extraFieldValue = extraFieldsDict[cf.ExtraFieldId.Value];
                    cf.ModifiedByUserId = 1;
                    cf.ModifiedDate = DateTime.Now;
                    
                    // Choice fields keep the rule value exactly as given. Every other range type
                    // stores it trimmed, so " x " becomes "x".
                    cf.StringValue = extraFieldValue.ExtraFieldRangeTypeId == (int)GeneralStatuses.RangeType.Choice
                        ? extraFieldValue.Value
                        : extractValueFromRule(extraFieldValue);
                        
                    // Marks the field as already having a row, so the insert loop below skips it.
                    modifiedValueIds.Add(cf.ExtraFieldId);
                }

                var valuesToAdd = new List<DmsExtraFieldValue>();

                // add missing extrafields values to db
                foreach (var extraFieldId in extraFieldKeys)
                {
                    // A new row is created only for fields with no stored value among the rows
                    // loaded above.
                    if (!modifiedValueIds.Contains(extraFieldId))
                    {
                        var extraFieldValue = extraFieldsDict[extraFieldId];
                        bool isChoice = extraFieldValue.ExtraFieldRangeTypeId == (int)GeneralStatuses.RangeType.Choice;
                        
                        valuesToAdd.Add(new DmsExtraFieldValue
                        {
                            FileFolderId = fileFolderId,
                            UnitId = unitId,
                            ExtraFieldId = extraFieldId,
                            StringValue = isChoice ? extraFieldValue.Value : extractValueFromRule(extraFieldValue),
                            CreationDate = DateTime.Now,
                            CreatedByUserId = 1,
                            IsDeleted = false
                        });
                    }
                }

                if (valuesToAdd.Any())
                {
                    _dmsDB.DmsExtraFieldValues.AddRange(valuesToAdd);
                }

                // A single save persists both the updates to tracked rows and the inserted rows.
                await _dmsDB.Instance.SaveChangesAsync();

                return true;
            }
            catch (Exception)
            {
                // The exception is discarded, so callers only learn that the write failed.
                return false;
            }
        }

        /// <summary>
        /// Returns one page of id/name options for the data source code, or an empty list for
        /// sources without a directory list.
        /// </summary>
        public async Task<List<LookupOptionDTO>> GetLookupOptions(int unitId, int dataSourceCode, string? search, int skip, int take)
        {
            // Null means no filter. A whitespace-only search trims to "" and then matches every
            // entry, because Contains("") is true.
            search = search?.Trim().ToLower();

            // Codes outside the enum reach the default branch and yield an empty list.
            switch ((ExtraFieldDataSource)dataSourceCode)
            {
                case ExtraFieldDataSource.Persons:
                    {
                        // The directory result is filtered again by unit and then paged in memory,
                        // so skip and take count filtered entries, not raw ones.
                        var persons = await _authDirectory.GetPersonsAsync(unitId);
                        // Persons match on "First Last" and are sorted by last name only.
                        return persons
                            .Where(p => p.UnitId == unitId
                                && (search == null
                                    || (p.FirstName + " " + p.LastName).ToLower().Contains(search)))
                            .OrderBy(p => p.LastName)
                            .Skip(skip)
                            .Take(take)
                            .Select(p => new LookupOptionDTO
                            {
                                Id   = p.Id.ToString(),
                                Name = p.FirstName + " " + p.LastName
                            })
                            .ToList();
                    }

                case ExtraFieldDataSource.Users:
                    {
                        var users = await _authDirectory.GetUsersAsync(unitId);
                        return users
                            .Where(u => u.UnitId == unitId
                                && (search == null
                                    || u.UserName.ToLower().Contains(search)))
                            .OrderBy(u => u.UserName)
                            .Skip(skip)
                            .Take(take)
                            .Select(u => new LookupOptionDTO
                            {
                                Id   = u.Id.ToString(),
                                Name = u.UserName
                            })
                            .ToList();
                    }

                case ExtraFieldDataSource.Buildings:
                    {
                        // Buildings match on name or on Cf, and a null Cf counts as "".
                        var buildings = await _authDirectory.GetCommunBuildingsAsync(unitId);
                        return buildings
                            .Where(b => b.UnitId == unitId
                                && (search == null
                                    || b.Name.ToLower().Contains(search)
                                    || (b.Cf ?? "").ToLower().Contains(search)))
                            .OrderBy(b => b.Name)
                            .Skip(skip)
                            .Take(take)
                            .Select(b => new LookupOptionDTO
                            {
                                Id   = b.Id.ToString(),
                                Name = b.Name
                            })
                            .ToList();
                    }

                case ExtraFieldDataSource.Addresses:
                    {
                        var addresses = await _authDirectory.GetAddressesAsync(unitId);
                        // Formatting happens before filtering here, so the search, the removal of
                        // blank results and the sort all use the one-line address text.
                        return addresses
                            .Where(a => a.UnitId == unitId)
                            .Select(a => new LookupOptionDTO
                            {
                                Id   = a.Id.ToString(),
                                Name = MetadataDirectoryFormatter.Address(a)
                            })
                            .Where(a => !string.IsNullOrWhiteSpace(a.Name)
                                        && (search == null || a.Name.ToLower().Contains(search)))
                            .OrderBy(a => a.Name)
                            .Skip(skip)
                            .Take(take)
                            .ToList();
                    }

                case ExtraFieldDataSource.Companies:
                    {
                        var companies = await _authDirectory.GetCompaniesAsync(unitId);
                        return companies
                            .Where(c => c.UnitId == unitId
                                && (search == null
                                    || c.Name.ToLower().Contains(search)))
                            .OrderBy(c => c.Name)
                            .Skip(skip)
                            .Take(take)
                            .Select(c => new LookupOptionDTO
                            {
                                Id   = c.Id.ToString(),
                                Name = c.Name
                            })
                            .ToList();
                    }

                case ExtraFieldDataSource.GpsLocation:
                    // No options list exists for GPS locations.
                    return new List<LookupOptionDTO>();

                default:
                    return new List<LookupOptionDTO>();
            }
        }
        /// <summary>The value a workflow rule sets: the rule's value, trimmed.</summary>
        private static string? extractValueFromRule(ExtraFieldWorkflowDTO rule) => rule.Value?.Trim();
    }

    /// <summary>Directory entries as one line of text for metadata choices.</summary>
    internal static class MetadataDirectoryFormatter
    {
        /// <summary>"Street Number, bl. .., sc. .., et. .., ap. .., Settlement, County"; the empty parts are left out.</summary>
        public static string Address(DirectoryAddress a) => string.Join(", ", new[]
        {
            $"{a.Street} {a.Number}".Trim(), Part("bl.", a.Block), Part("sc.", a.Stair), Part("et.", a.Floor), Part("ap.", a.Apartment),
            a.Settlement ?? a.Village, a.County
        }.Where(p => !string.IsNullOrWhiteSpace(p)));

        /// <summary>
        /// Returns null for a blank value so that Address drops that part entirely. Part("bl.",
        /// "A2") gives "bl. A2", and Part("bl.", " ") gives null.
        /// </summary>
        static string? Part(string label, string? value) => string.IsNullOrWhiteSpace(value) ? null : $"{label} {value}";
    }
}
