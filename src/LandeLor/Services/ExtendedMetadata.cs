using System.Text.Json;

namespace LandeLor.Services;

/// <summary>
/// Types 9–11: combined fields with N columns in one value cell.
/// </summary>
public static class ExtendedMetadata
{
    public const int Sum = 9;
    public const int Multiline = 10;
    public const int Table = 11;

    /// <summary>
    /// True for codes 9, 10 and 11; null and anything outside that range are false.
    /// </summary>
    public static bool IsExtended(int? type) => type is >= Sum and <= Table;

    public sealed record Column(string Name, int TypeCode);

    /// <summary>The columns of a Multiline/Table field: a JSON array of {name, typeCode}, or an object with "columns".</summary>
    public static List<Column> Columns(string? configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration)) return [];
        using var doc = JsonDocument.Parse(configuration);
        var cols = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("columns", out var c) ? c : doc.RootElement;
        return cols.ValueKind != JsonValueKind.Array ? [] : cols.EnumerateArray()
            .Select(x => new Column(x.GetProperty("name").GetString() ?? "", x.TryGetProperty("typeCode", out var t) ? t.GetInt32() : 1)).ToList();
    }

    /// <summary>
    /// The canonical stored text: a Sum as its formatted number, a Multiline as one JSON object and a
    /// Table as a JSON array of objects keyed by column name, each cell in its column's type.
    /// Null when empty; ArgumentException when a value does not fit.
    /// </summary>
    public static string? Normalize(int type, string? value, string? configuration, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return required ? throw new ArgumentException("Valoarea este obligatorie.") : null;
        try
        {
            if (type == Sum) return CalculatedMetadata.Format(decimal.Parse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture));
            var columns = Columns(configuration);
            using var doc = JsonDocument.Parse(value);
            var rows = type == Table ? doc.RootElement.EnumerateArray().ToList() : [doc.RootElement];
            var result = rows.Select(row => columns.ToDictionary(c => c.Name, c => Cell(c, row.TryGetProperty(c.Name, out var v) ? v : default))).ToList();
            if (required && result.All(r => r.Values.All(v => v is null))) throw new ArgumentException("Valoarea este obligatorie.");
            return type == Table ? JsonSerializer.Serialize(result) : JsonSerializer.Serialize(result[0]);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new ArgumentException("Valoarea nu respectă formatul coloanelor.", ex);
        }
    }

    static object? Cell(Column column, JsonElement v)
    {
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        var text = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        if (string.IsNullOrWhiteSpace(text)) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return column.TypeCode switch
        {
            2 => long.Parse(text, inv),
            3 => decimal.Parse(text, System.Globalization.NumberStyles.Number, inv),
            4 => DateTime.Parse(text, inv).ToString("yyyy-MM-dd", inv),
            6 => bool.Parse(text),
            _ => text
        };
    }
}
