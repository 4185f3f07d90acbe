using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;

namespace LandeLor.Services;

internal static class WorkflowVersionConfigurationGuard
{
    /// <summary>
    /// Throws when the step is missing or belongs to an archived template version; unitId is not
    /// read here, so it does not narrow the lookup.
    /// </summary>
    internal static async Task EnsureStandaloneEditAllowedAsync(IApplicationDbContext db, int stepId, int unitId)
    {
        // Projects just the template id with no tracking, so the check loads no full entity.
        var step = await db.DmsFlowTamplateSteps.AsNoTracking()
            .Where(s => s.Id == stepId)
            .Select(s => new { Archived = s.FlowTamplate != null && s.FlowTamplate.IsArchived })
            .SingleOrDefaultAsync();
        if (step == null)
            throw new ArgumentException("Pasul de flux nu există.");
        // Steps of an earlier (archived) version must be changed through the template editor,
        // which publishes a new version.
        if (step.Archived)
            throw new ArgumentException("Salvează configurația din editorul șablonului pentru a publica o versiune nouă.");
    }
}
