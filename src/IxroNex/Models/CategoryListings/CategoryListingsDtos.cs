using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services
{
    /// <summary>One metadata value of a listed document, read as its field type (DocumentCategorizedService).</summary>
    public class MetaBagValue
    {
        public string? RawValue { get; set; }
        public int? TypeCode { get; set; }
        public string? NormalizedType { get; set; }
        public string? Format { get; set; }
        public DateTime? DateValue { get; set; }
        public int? IntValue { get; set; }
        public decimal? NumberValue { get; set; }
        public bool? BoolValue { get; set; }
    }

    /// <summary>Every unit/category-folder path ("unit name/category folder id") of the given units and category folders.</summary>
    public static class UnitCategoryPathHelper
    {
        public static List<string> BuildCompleteUnitCategoryPath(List<DmsUnit> units, List<DmsCategoriesFolder> categories) =>
            units.SelectMany(u => categories.Select(c => $"{u.Name ?? u.Id.ToString()}/{c.Id}")).ToList();
    }
}
