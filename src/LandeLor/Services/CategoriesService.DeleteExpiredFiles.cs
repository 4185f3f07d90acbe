/*
 * Marks files as deleted once their category's retention period, counted in days from the entry
 * date, has run out, optionally for one category only. It sets DeletedDate in memory, saves once
 * and returns how many files it marked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        public async Task<int> DeleteExpiredFilesAsync(int? categoryId)
        {
            // The same value is used as the cutoff and as the stamped DeletedDate.
            var today = OraRomaniei();
            // Files already marked deleted are skipped, so a rerun does not restamp them. Example:
            // entry ten days before today with retention 7 matches.
            var expiredQuery = from f in _dmsDB.DmsFilesFolders
                               where f.CategoryId != null &&
                                     f.EntryDate != null &&
                                     f.DeletedDate == null
                               join c in _dmsDB.DmsCategories on f.CategoryId equals c.Id
                               select new { File = f, Category = c }
                                into fc
                               where fc.Category.RetentionPeriod != null &&
                                     (fc.File.EntryDate.Value.AddDays((double)fc.Category.RetentionPeriod.Value) <= today)
                               select fc;

            // A null categoryId leaves every category in scope.
            if (categoryId != null)
            {
                expiredQuery = expiredQuery.Where(fc => fc.Category.Id == categoryId.Value);
            }

            var expiredFiles = await expiredQuery.ToListAsync();

            int index = 0;
            foreach (var fc in expiredFiles)
            {
                fc.File.DeletedDate = today;
                index++;
            }

            // The save runs only when at least one file was marked.
            if (index > 0)
            {
                await _dmsDB.Instance.SaveChangesAsync();
            }

            return index;
        }
    }
}
