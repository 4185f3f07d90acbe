// Stand-in for DevExtreme.AspNet.Data (not served here): the load options a DevExtreme data grid
// sends (filter, sort, paging, total count, total summaries).
using System.Collections;
using System.Text.Json.Serialization;

namespace DevExtreme.AspNet.Data
{
    /// <summary>What the grid asks for: filter, sort, page and totals.</summary>
    public class DataSourceLoadOptionsBase
    {
        /// <summary>Rows to skip (0 = none).</summary>
        public int Skip { get; set; }

        /// <summary>Rows to return (0 = all).</summary>
        public int Take { get; set; }

        /// <summary>When true, LoadResult.totalCount holds the filtered row count; else it is -1.</summary>
        public bool RequireTotalCount { get; set; }

        /// <summary>
        /// DevExtreme's filter array: ["field","op",value], ["field",value] (meaning "="),
        /// ["!", filter], or a group of filters joined with "and"/"or" (adjacent filters with no
        /// operator are joined with "and"; "and" binds tighter than "or").
        /// </summary>
        [JsonConverter(typeof(DxJsonListConverter))]
        public IList? Filter { get; set; }

        /// <summary>Sort keys, applied first to last.</summary>
        public SortingInfo[]? Sort { get; set; }

        /// <summary>A selector sorted by after Sort (or alone when Sort is empty).</summary>
        public string? DefaultSort { get; set; }

        /// <summary>Key members; used as the last sort key when the rows are sorted, so pages stay stable.</summary>
        public string[]? PrimaryKey { get; set; }

        /// <summary>False: the primary key is not added as a sort key.</summary>
        public bool? SortByPrimaryKey { get; set; }

        /// <summary>Totals over the filtered rows: count, sum, min, max, avg.</summary>
        public SummaryInfo[]? TotalSummary { get; set; }

        /// <summary>
        /// True: string comparisons ignore case (both sides lower-cased). Null: ignore case only for
        /// in-memory sources; database queries keep the database's comparison.
        /// </summary>
        public bool? StringToLower { get; set; }
    }

    /// <summary>One sort key.</summary>
    public class SortingInfo
    {
        public string Selector { get; set; } = "";
        public bool Desc { get; set; }
    }

    /// <summary>One total summary: SummaryType is "count", "sum", "min", "max" or "avg".</summary>
    public class SummaryInfo
    {
        public string? Selector { get; set; }
        public string SummaryType { get; set; } = "";
    }
}
