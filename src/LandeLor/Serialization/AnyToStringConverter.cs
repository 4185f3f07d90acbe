using System.Text.Json;
using System.Text.Json.Serialization;

namespace LandeLor.Serialization;

/// <summary>
/// Converts any incoming JSON value into a string during deserialization.
/// Used for AI output normalization where prompts may ask for arrays/objects but target is string[].
/// </summary>
public sealed class AnyToStringConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.String)
            return reader.GetString();

        if (reader.TokenType == JsonTokenType.Number)
        {
            // Decimal keeps the exact digits, e.g. 1.10 stays "1.10"; numbers outside the decimal
            // range fall back to double.
            if (reader.TryGetDecimal(out var d)) return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (reader.TokenType == JsonTokenType.True)
            return "true";

        if (reader.TokenType == JsonTokenType.False)
            return "false";

        // Object or Array -> serialize raw JSON text
        using var doc = JsonDocument.ParseValue(ref reader);
        // GetRawText keeps the JSON as written, e.g. [1,2] becomes the string "[1,2]", so object
        // or array answers still fit a string target.
        return doc.RootElement.GetRawText();
    }

    /// <summary>
    /// Writes plain strings only; a value read from an array is written back as a quoted string,
    /// not as an array.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value == null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}
