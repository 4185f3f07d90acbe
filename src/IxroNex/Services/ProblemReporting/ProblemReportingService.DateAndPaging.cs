/*
 * ProblemReportQueryPolicy checks report queries. It turns filter dates into whole days in the
 * Europe/Bucharest zone and turns page numbers into row offsets, throwing ArgumentException on bad
 * input.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using LandeLor.Interfaces;
using IxroNex.Models;
using IxroNex.Models.ProblemReporting;
using SyviTecDB.Models;

namespace IxroNex.Services.ProblemReporting;

public partial class ProblemReportingService : IProblemReportingService
{
}

internal static class ProblemReportQueryPolicy
{
    private static readonly TimeZoneInfo ReportTimeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Europe/Bucharest");

    public static (DateTime? From, DateTime? ToExclusive) DateBounds(DateTime? from, DateTime? to)
    {
        var fromDay = from.HasValue ? CalendarDay(from.Value) : (DateTime?)null;
        var toDay = to.HasValue ? CalendarDay(to.Value) : (DateTime?)null;
        if (fromDay.HasValue && toDay.HasValue && fromDay.Value > toDay.Value)
            throw new ArgumentException("Data de început nu poate fi după data de sfârșit.");
        // The upper bound becomes the start of the day after To, so the whole To day is included.
        // On DateTime.MaxValue's day it stays null, since AddDays would overflow.
        var toExclusive = toDay.HasValue && toDay.Value < DateTime.MaxValue.Date ? toDay.Value.AddDays(1) : (DateTime?)null;
        return (fromDay, toExclusive);
    }

    private static DateTime CalendarDay(DateTime value)
    {
        // Unspecified values are taken as already local. UTC and Local values are moved to UTC and
        // then into the report zone, so 23:30 UTC lands on the next day there.
        var local = value.Kind == DateTimeKind.Unspecified ? value : TimeZoneInfo.ConvertTimeFromUtc(value.ToUniversalTime(), ReportTimeZone);
        return DateTime.SpecifyKind(local.Date, DateTimeKind.Unspecified);
    }

    public static int PageOffset(int page, int pageSize)
    {
        if (page < 1 || pageSize < 1 || pageSize > 100) throw new ArgumentException("Pagina trebuie să fie cel puțin 1, iar pageSize între 1 și 100.");
        // Page 3 with size 20 gives (3-1)*20 = 40; the long math catches overflow before the cast.
        var offset = ((long)page - 1) * pageSize;
        if (offset > int.MaxValue) throw new ArgumentException("Numărul paginii este prea mare.");
        return (int)offset;
    }
}
