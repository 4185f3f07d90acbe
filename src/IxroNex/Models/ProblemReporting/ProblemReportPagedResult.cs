/*
 * One page of problem reports, with the page number, page size and total count from which the
 * navigation flags are derived.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace IxroNex.Models.ProblemReporting;

public class ProblemReportPagedResult
{
    public int TotalCount { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// Rounds up: 45 reports at 20 per page gives 3 pages, and 0 reports gives 0 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);
    /// <summary>
    /// With 0 reports TotalPages is 0, so HasNextPage is false on any page.
    /// </summary>
    public bool HasNextPage => Page < TotalPages;
    /// <summary>
    /// Stays false when there are no reports, even if Page is above 1.
    /// </summary>
    public bool HasPreviousPage => Page > 1 && TotalCount > 0;
    public List<ProblemReportDto> Items { get; set; } = new();
}
