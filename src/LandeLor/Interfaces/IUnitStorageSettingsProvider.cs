namespace LandeLor.Interfaces
{
    /// <summary>
    /// Provides per-unit storage backend resolution.
    /// </summary>
    public interface IUnitStorageSettingsProvider
    {
        /// <summary>
        /// When this is false, the unit uses the non-local storage backend.
        /// </summary>
        Task<bool> UsesLocalStorageAsync(int unitId);

        /// <summary>
        /// Returns null when the unit has no local root.
        /// </summary>
        string? GetLocalRoot(int unitId);
    }
}
