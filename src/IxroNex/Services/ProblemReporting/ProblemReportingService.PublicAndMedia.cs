/*
 * Turns a public embed key into its owning unit, checks that the requested publication is enabled
 * for that category, and then returns the unit's public categories.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
    public async Task<List<PublicProblemReportCategoryDto>> GetPublicCategoriesByEmbedKeyAsync(
        string embedKey,
        string publication = "form")
    {
        if (string.IsNullOrWhiteSpace(embedKey))
        {
            throw new ArgumentException("embedKey este obligatoriu.");
        }

        // The caller's key is trimmed and lowercased before the equality check, so " Abc " is
        // looked up as "abc".
        var normalizedEmbedKey = embedKey.Trim().ToLowerInvariant();
        // Only active, non-deleted categories match, and only the unit id and the two publication
        // flags are read.
        var category = await _db.DmsProblemReportCategories.AsNoTracking()
            .Where(c =>
                c.EmbedKey == normalizedEmbedKey &&
                c.IsActive &&
                !c.IsDeleted)
            .Select(c => new
            {
                c.UnitId,
                c.IsPublicFormEnabled,
                c.IsPublicMapEnabled
            })
            .FirstOrDefaultAsync();

        // Unknown, inactive and deleted keys all end in this same exception.
        if (category == null)
        {
            throw new ArgumentException("Publicarea solicitată nu mai este disponibilă.");
        }

        // Any value other than "map" (case-insensitive), including an unrecognised one, falls
        // through to the form flag check.
        if (string.Equals(publication, "map", StringComparison.OrdinalIgnoreCase))
        {
            if (!category.IsPublicMapEnabled)
            {
                throw new InvalidOperationException("Harta publică a fost oprită de administrator.");
            }
        }
        else if (!category.IsPublicFormEnabled)
        {
            throw new InvalidOperationException("Formularul online a fost oprit de administrator.");
        }

        // The result lists the whole unit's public categories, not just the matched one.
        return await GetPublicCategoriesAsync(category.UnitId);
    }

}
