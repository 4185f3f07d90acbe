// Stand-in for DevExtreme.AspNet.Data (not served here): the response a DevExtreme data grid reads.
using System.Collections;

namespace DevExtreme.AspNet.Data.ResponseModel
{
    /// <summary>A loaded page. Property names are the JSON names the grid reads.</summary>
    public class LoadResult
    {
        /// <summary>The page's rows (a List of the source's element type when built by DataSourceLoader).</summary>
        public IEnumerable data { get; set; } = Array.Empty<object>();

        /// <summary>Filtered row count, or -1 when not asked for.</summary>
        public int totalCount { get; set; } = -1;

        /// <summary>One value per requested total summary, in request order; null when none asked for.</summary>
        public object[]? summary { get; set; }

        /// <summary>Group count; -1 (grouping is not supported by this stand-in).</summary>
        public int groupCount { get; set; } = -1;
    }
}
