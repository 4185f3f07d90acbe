/*
 * Turns a template's category selection into an array of distinct ids.
 */
namespace LandeLor.Services;

public static class WorkflowTemplateCategoryPolicy
{
    public static int[] Normalize(int[]? categoryIds, int? legacyCategoryId)
    {
        // Falls back to the legacy id only when the array is null. (null, 5) gives [5], ({3,3,7},
        // null) gives [3,7], and an empty array throws.
        var ids = (categoryIds ?? (legacyCategoryId.HasValue ? new[] { legacyCategoryId.Value } : Array.Empty<int>()))
            .Distinct()
            .ToArray();
        // Also rejects any zero or negative id.
        if (ids.Length == 0 || ids.Any(id => id <= 0))
            throw new ArgumentException("Selectează cel puțin o categorie validă pentru șablon.");
        return ids;
    }
}
