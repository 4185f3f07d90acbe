/*
 * Builds a map from unit IDs to absolute storage directories out of two configuration values,
 * validating everything in the constructor so a bad setting fails as soon as the provider is
 * created. The default root comes from its own key or a platform fallback, and per-unit roots come
 * from a JSON object. After construction the map is only read, by the lookup and the storage
 * check.
 */
using System.Globalization;
using System.Text.Json;
using LandeLor.Interfaces;

namespace LandeLor.Services;

/// <summary>
/// Reads unit storage roots from configuration key DMS_LOCAL_STORAGE_UNITS, for example:
///   {"1":"/mnt/dms/unit1","2":"/mnt/dms/unit2"}
/// DMS_LOCAL_STORAGE_ROOT sets the default root.
/// </summary>
public sealed class EnvironmentUnitStorageSettingsProvider : IUnitStorageSettingsProvider
{
    public const string VariableName = "DMS_LOCAL_STORAGE_UNITS";
    public const string RootVariableName = "DMS_LOCAL_STORAGE_ROOT";

    private readonly Dictionary<int, string> _roots = [];
    public string DefaultRoot { get; }

    public EnvironmentUnitStorageSettingsProvider(IConfiguration configuration)
    {
        var dr = configuration[RootVariableName];
        // When the root key is missing or blank, Windows uses a Data folder under the application
        // directory and other systems use /mnt/dms.
        if (string.IsNullOrWhiteSpace(dr))
            dr = OperatingSystem.IsWindows()
                ? Path.Combine(AppContext.BaseDirectory, "Data")
                : "/mnt/dms";
        // Checked before GetFullPath, so a relative value such as "data" is rejected instead of
        // being resolved against the current directory.
        if (!Path.IsPathFullyQualified(dr))
            throw new InvalidOperationException(
                $"{RootVariableName} requires an absolute mounted directory.");
        DefaultRoot = Path.GetFullPath(dr);

        var json = configuration[VariableName];
        if (string.IsNullOrWhiteSpace(json))
            return;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("Expected a JSON object mapping unit IDs to mounted directories.");
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // NumberStyles.None rejects signs, spaces and separators, so "+1" or " 1" fail;
                // zero is also refused.
                if (!int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
                    throw new FormatException($"Invalid unit ID '{p.Name}'.");
                if (p.Value.ValueKind != JsonValueKind.String
                    || (p.Value.GetString() is not { } s || string.IsNullOrWhiteSpace(s))
                    || !Path.IsPathFullyQualified(s))
                    throw new FormatException($"Unit {id} requires an absolute mounted directory.");
                // TryAdd returns false for a repeated key, so {"1":"/a","1":"/b"} is rejected.
                if (!_roots.TryAdd(id, Path.GetFullPath(s)))
                    throw new FormatException($"Duplicate unit ID {id}.");
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or NotSupportedException)
        {
            // Wraps parse and path errors, including an ArgumentException from GetFullPath, into
            // one exception type that names the variable.
            throw new InvalidOperationException(
                $"Invalid {VariableName}. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// An unlisted unit yields null, not DefaultRoot.
    /// </summary>
    public string GetLocalRoot(int unitId)
        => _roots.GetValueOrDefault(unitId);

    public Task<bool> UsesLocalStorageAsync(int unitId)
        => Task.FromResult(_roots.ContainsKey(unitId));
}
