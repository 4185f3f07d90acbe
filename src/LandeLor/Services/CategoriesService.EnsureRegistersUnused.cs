/*
 * Throws when any secondary register of the category is still referenced by a register number or a
 * register, signalling that the category must not be permanently deleted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class CategoriesService : ICategoriesService
    {
        private async Task EnsureCategoryRegistersUnusedAsync(int categoryId)
        {
            // EF Core turns the nested Any calls into subqueries, so the check runs as one
            // database query; a category with no secondary registers passes.
            if (await _dmsDB.DmsSecondaryRegisters.Where((DmsSecondaryRegister s) => s.CategoryId == categoryId).AnyAsync((DmsSecondaryRegister s) => _dmsDB.DmsRegisterNumbers.Any((DmsRegisterNumber n) => n.SecoundaryRegisterId == s.Id) || _dmsDB.DmsRegisters.Any((DmsRegister r) => r.SecoundaryRegisterId == s.Id)))
            {
                throw new InvalidOperationException("Categoria are un registru secundar folosit și nu poate fi ștearsă definitiv. Numerotarea și istoricul trebuie păstrate.");
            }
        }
    }
}
