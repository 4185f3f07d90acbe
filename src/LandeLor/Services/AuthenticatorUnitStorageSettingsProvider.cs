/*
 * Decides whether a unit keeps files on local storage by reading the unit's key from the database,
 * fetching that unit's storage details from Authenticator over HTTP and mapping the provider name
 * to a flag. Answers are cached per unit id on this instance, and local root paths come from the
 * environment provider.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

using LandeLor.Authenticator;
using LandeLor.Interfaces;

namespace LandeLor.Services;

/// <summary>
/// Reads per-unit storage routing from Authenticator. Local storage paths
/// come from the environment settings provider.
/// </summary>
public sealed class AuthenticatorUnitStorageSettingsProvider(
    DmsAuthViewsContext db,
    IHttpClientFactory httpClients,
    EnvironmentUnitStorageSettingsProvider paths) : IUnitStorageSettingsProvider
{
    /// <summary>
    /// Only answers reached without an exception are stored, so a failed lookup is tried again on
    /// the next call.
    /// </summary>
    private readonly Dictionary<int, bool> _localUnits = [];

    public async Task<bool> UsesLocalStorageAsync(int unitId)
    {
        if (unitId <= 0) throw new ArgumentOutOfRangeException(nameof(unitId));
        if (_localUnits.TryGetValue(unitId, out var local)) return local;

        // Ask Authenticator with the unit's key.
        var unitKey = await db.Set<DirectoryUnit>()
            .AsNoTracking()
            .Where(unit => unit.Id == unitId)
            .Select(unit => unit.Uniqueidentifier)
            .SingleOrDefaultAsync();
        // A missing unit row yields a null key, which fails here before any HTTP call.
        if (string.IsNullOrWhiteSpace(unitKey))
            throw new InvalidOperationException($"Authenticator unit key is missing for unit {unitId}.");

        using var client = httpClients.CreateClient("PelvavioAuthServiceClient");
        var escapedKey = Uri.EscapeDataString(unitKey);
        // The escaped key goes into both the path and the query string.
        using var response = await client.GetAsync($"api/UnitDetails/GetByUnitKey/{escapedKey}?key={escapedKey}");
        response.EnsureSuccessStatusCode();
        var details = await response.Content.ReadFromJsonAsync<UnitStorageDetails>()
            ?? throw new InvalidOperationException($"Authenticator returned empty settings for unit {unitId}.");
        if (details.UnitId != unitId)
            throw new InvalidOperationException($"Authenticator returned settings for a different unit than {unitId}.");

        // An Id of 0 or a blank provider means no shared setting, so the unit is cached as not
        // local.
        if (details.Id == 0 || string.IsNullOrWhiteSpace(details.FileStorageProvider))
        {
            // No shared setting exists for this unit yet.
            _localUnits[unitId] = false;
            return false;
        }

        var provider = details.FileStorageProvider;
        // Compared case-insensitively: "azure" gives false and "LOCAL" gives true, while any other
        // name throws and is not cached.
        local = string.Equals(provider, "Azure", StringComparison.OrdinalIgnoreCase)
            ? false
            : string.Equals(provider, "Local", StringComparison.OrdinalIgnoreCase)
                ? true
                : throw new InvalidOperationException($"Unknown FileStorageProvider '{provider}' in Authenticator for unit {unitId}.");

        _localUnits[unitId] = local;
        return local;
    }

    /// <summary>
    /// Uses the unit's own root when the environment provider returns one, otherwise DefaultRoot.
    /// </summary>
    public string GetLocalRoot(int unitId) => paths.GetLocalRoot(unitId) ?? paths.DefaultRoot;

    private sealed record UnitStorageDetails(int Id, int UnitId, string? FileStorageProvider);
}
