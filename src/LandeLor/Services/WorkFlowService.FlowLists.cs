/*
 * Returns the id and name of each flow template that is neither deleted nor archived and whose
 * category belongs to the given unit.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        public async Task<IEnumerable<object>> GetFlows(int unitId)
        {
            // The category condition is an Any subquery rather than a join, so each template
            // appears at most once and templates without a matching category are left out.
            return await _dmsDB.DmsFlowTamplates.Where(t => t.IsDeleted != true && !t.IsArchived
                    && _dmsDB.DmsCategories.Any(c => c.Id == t.CategoryId && c.UnitId == unitId))
                .Select(t => new { id = t.Id, name = t.Name })
                .ToListAsync();
        }
    }
}
