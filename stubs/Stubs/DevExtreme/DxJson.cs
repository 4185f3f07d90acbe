// Stand-in for DevExtreme.AspNet.Data (not served here): turns the grid's JSON (filter, sort,
// summary arrays) into plain .NET values, and reads values that arrive as JsonElement or
// Newtonsoft JValue.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevExtreme.AspNet.Data
{
    internal static class DxJson
    {
        /// <summary>Parses JSON text into List&lt;object?&gt; / string / int / long / decimal / double / bool / null.</summary>
        public static object? Parse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            return FromElement(doc.RootElement);
        }

        public static object? FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Array:
                    var list = new List<object?>();
                    foreach (var item in e.EnumerateArray()) list.Add(FromElement(item));
                    return list;
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in e.EnumerateObject()) dict[p.Name] = FromElement(p.Value);
                    return dict;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    if (e.TryGetInt32(out var i)) return i;
                    if (e.TryGetInt64(out var l)) return l;
                    if (e.TryGetDecimal(out var m)) return m;
                    return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        /// <summary>A JsonElement or Newtonsoft JValue becomes its plain value; other values pass through.</summary>
        public static object? Unwrap(object? value)
        {
            if (value is JsonElement je) return je.ValueKind == JsonValueKind.Array ? je : FromElement(je);
            if (value != null && value.GetType().FullName == "Newtonsoft.Json.Linq.JValue")
                return value.GetType().GetProperty("Value")!.GetValue(value);
            return value;
        }

        /// <summary>The item as a list (IList, or a JSON array element), else null. Strings are not lists.</summary>
        public static IList? AsList(object? value)
        {
            if (value is string) return null;
            if (value is JsonElement je)
                return je.ValueKind == JsonValueKind.Array ? (IList?)FromElement(je) : null;
            return value as IList;
        }

        /// <summary>Sort from JSON: [{"selector":"x","desc":true}] or ["x"].</summary>
        public static SortingInfo[]? ParseSort(string? json)
        {
            if (AsList(Parse(json)) is not IList list) return null;
            var result = new List<SortingInfo>();
            foreach (var item in list)
            {
                if (item is string s) result.Add(new SortingInfo { Selector = s });
                else if (item is IDictionary<string, object?> d && d.TryGetValue("selector", out var sel) && sel is string selector)
                    result.Add(new SortingInfo { Selector = selector, Desc = d.TryGetValue("desc", out var desc) && IsTrue(desc) });
            }
            return result.ToArray();
        }

        /// <summary>Total summary from JSON: [{"selector":"x","summaryType":"sum"}].</summary>
        public static SummaryInfo[]? ParseSummary(string? json)
        {
            if (AsList(Parse(json)) is not IList list) return null;
            var result = new List<SummaryInfo>();
            foreach (var item in list)
                if (item is IDictionary<string, object?> d)
                    result.Add(new SummaryInfo
                    {
                        Selector = d.TryGetValue("selector", out var sel) ? sel as string : null,
                        SummaryType = d.TryGetValue("summaryType", out var st) ? st as string ?? "" : ""
                    });
            return result.ToArray();
        }

        public static bool IsTrue(object? value) => value switch
        {
            bool b => b,
            string s => bool.TryParse(s, out var b) && b,
            _ => false
        };

        public static string? ToInvariantString(object? value) => value switch
        {
            null => null,
            string s => s,
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    /// <summary>Lets System.Text.Json read DataSourceLoadOptionsBase.Filter (an array, or a string holding one) as plain values.</summary>
    internal sealed class DxJsonListConverter : JsonConverter<IList?>
    {
        public override IList? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.String) return DxJson.AsList(DxJson.Parse(root.GetString()));
            return DxJson.AsList(DxJson.FromElement(root));
        }

        public override void Write(Utf8JsonWriter writer, IList? value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value, typeof(object), options);
    }
}
