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
}
