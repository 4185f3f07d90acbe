using IxroNex.Models.DocumentManageement;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Operaciones del Registro de Dummy.
    /// </summary>
    public interface IDummyRegistryService
    {
        /// <summary>
        /// Idempotencia: garantiza los Dummy del día si procede; no duplica si ya existían.
        /// </summary>
        Task EnsureDailyDummiesAsync(int userId);

        /// <summary>
        /// Lee la configuración por unidad.
        /// </summary>
        Task<DummyRegistryConfigDTO> GetConfigAsync(int unitId);

        /// <summary>
        /// Usuarios del cliente activos y en el procedimiento de generación automática.
        /// </summary>
        Task<List<DummyRegistryUserDTO>> GetGenerationUsersAsync(int unitId);

        /// <summary>
        /// Crea/actualiza la configuración por unidad (Custodio real = Custodio/CustodioFileFolderId).
        /// </summary>
        Task<bool> SaveConfigAsync(DummyRegistryConfigDTO dto);

        /// <summary>
        /// Elimina la configuración por unidad.
        /// </summary>
        Task<bool> DeleteConfigAsync(int unitId);

        /// <summary>
        /// Pool completo de la unidad (activos e inactivos).
        /// </summary>
        Task<List<DummyRegistryPoolItemDTO>> GetPoolAsync(int unitId);

        /// <summary>
        /// Crea/actualiza una entrada del pool (Mode se snapshotea desde Configuracion).
        /// </summary>
        Task<bool> SavePoolItemAsync(DummyRegistryPoolItemDTO dto);

        /// <summary>
        /// Elimina una entrada del pool.
        /// </summary>
        Task<bool> DeletePoolItemAsync(int id);

        /// <summary>
        /// Estado del día de la unidad (DTO de Hecho 2).
        /// </summary>
        Task<TodayStatusDTO> GetTodayStatusAsync(int unitId);

        /// <summary>
        /// Siembra del día (Hecho 3). Reason manual (obligatorio) o automatic-fallback.
        /// </summary>
        Task<SeedResultDTO> SeedTodayAsync(int unitId, int userId, string reason);

        /// <summary>
        /// Siembra automática perezosa en el primer login del usuario en el día: compor el pool del día si procede. Nunca lanza.
        /// </summary>
        Task<SeedResultDTO> FirstLoginSeedAsync(int unitId, int userId);

        /// <summary>
        /// Lista del día para el modo supervisor (totales + inicio del día configurable).
        /// </summary>
        Task<List<DummyRegistryDailySlotDTO>> GetDailyAsync(int unitId, DateTime? date, bool onlyDummy);

        /// <summary>
        /// Reclamación de un Dummy (fila completa).
        /// </summary>
        Task<bool> ClaimDummySlotAsync(int unitId, int fileFolderId, int userId, DummyRegistryClaimRequest request);

        /// <summary>
        /// Verifica la contraseña del Registro de Dummy contra el passphrase global.
        /// </summary>
        Task<bool> VerifyPasswordAsync(int unitId, string password);

        /// <summary>
        /// Estado de protección/sesión del visor (Enabled, Protecting).
        /// </summary>
        Task<(bool Enabled, bool Protecting)> GetProtectionStatusAsync(int unitId);

        /// <summary>
        /// Activa o desactiva la contraseña en el visor. La clave se genera para tener un único passphrase global.
        /// </summary>
        Task<bool> SetViewerProtectedAsync(int unitId, bool enabled);

        /// <summary>
        /// Establece la contraseña del visor favoreciendo el passphrase global: si ya existe, el valor nuevo pasa
        /// a ser su key. No aplica protección por sí solo; la activa/desactiva ViewerProtected.
        /// </summary>
        Task<(bool Success, string Message)> SetPasswordAsync(int unitId, string newPassword, string currentPassword);
    }
}
