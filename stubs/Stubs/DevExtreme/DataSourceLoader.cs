// Stand-in for DevExtreme.AspNet.Data (not served here): DataSourceLoader filters, sorts, pages,
// counts and totals an IQueryable or IEnumerable the way a DevExtreme grid asks.
using DevExtreme.AspNet.Data.ResponseModel;

namespace DevExtreme.AspNet.Data
{
    public static class DataSourceLoader
    {
        /// <summary>Loads from an in-memory sequence (run through LINQ to Objects).</summary>
        public static LoadResult Load<T>(IEnumerable<T> source, DataSourceLoadOptionsBase options)
            => Load(source.AsQueryable(), options);

        /// <summary>Loads from a query; on EF Core the filter, sort, paging, count and totals become SQL.</summary>
        public static LoadResult Load<T>(IQueryable<T> source, DataSourceLoadOptionsBase options)
        {
            var (filtered, paged) = Prepare(source, options);
            return Finish(filtered, options, paged.ToList());
        }

        /// <summary>As Load; rows are read asynchronously when the query supports it (EF Core does).
        /// The count and totals run as plain synchronous queries.</summary>
        public static async Task<LoadResult> LoadAsync<T>(IQueryable<T> source, DataSourceLoadOptionsBase options, CancellationToken cancellationToken = default)
        {
            var (filtered, paged) = Prepare(source, options);
            List<T> rows;
            if (paged is IAsyncEnumerable<T> asyncRows)
            {
                rows = new List<T>();
                await foreach (var row in asyncRows.WithCancellation(cancellationToken)) rows.Add(row);
            }
            else rows = paged.ToList();
            return Finish(filtered, options, rows);
        }

        static (IQueryable<T> Filtered, IQueryable<T> Paged) Prepare<T>(IQueryable<T> source, DataSourceLoadOptionsBase options)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(options);

            var filtered = source;
            if (options.Filter is { Count: > 0 } filter)
            {
                // Unset StringToLower: ignore case in memory, keep the database's comparison otherwise.
                bool lower = options.StringToLower ?? source is EnumerableQuery;
                filtered = filtered.Where(DxQueryBuilder.Filter<T>(filter, lower));
            }

            var keys = new List<SortingInfo>();
            foreach (var s in options.Sort ?? Array.Empty<SortingInfo>())
                if (s != null && !string.IsNullOrWhiteSpace(s.Selector) && !keys.Any(k => k.Selector == s.Selector)) keys.Add(s);
            if (!string.IsNullOrWhiteSpace(options.DefaultSort) && !keys.Any(k => k.Selector == options.DefaultSort))
                keys.Add(new SortingInfo { Selector = options.DefaultSort! });
            if (keys.Count > 0 && options.SortByPrimaryKey != false)
                foreach (var pk in options.PrimaryKey ?? Array.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(pk) && !keys.Any(k => k.Selector == pk)) keys.Add(new SortingInfo { Selector = pk });

            var paged = keys.Count > 0 ? DxQueryBuilder.Sort(filtered, keys) : filtered;
            if (options.Skip > 0) paged = paged.Skip(options.Skip);
            if (options.Take > 0) paged = paged.Take(options.Take);
            return (filtered, paged);
        }

        static LoadResult Finish<T>(IQueryable<T> filtered, DataSourceLoadOptionsBase options, List<T> rows)
        {
            int? count = null;
            int Count() => count ??= filtered.Count();

            var result = new LoadResult { data = rows };
            if (options.RequireTotalCount) result.totalCount = Count();
            if (options.TotalSummary is { Length: > 0 } summaries)
                result.summary = summaries.Select(s => (s == null ? null : DxQueryBuilder.Summary(filtered, s, Count))!).ToArray();
            return result;
        }
    }
}
