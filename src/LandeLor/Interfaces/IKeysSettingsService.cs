namespace LandeLor.Interfaces
{
    /// <summary>
    /// Configuración de claves de la unidad + proveedor IA (mix con settings globales).
    /// </summary>
    public interface IKeysSettingsService
    {
        /// <summary>
        /// Configuración pública (secretos enmascarados, flags HasKey*).
        /// </summary>
        Task<UnitAiSettingsDto> GetAsync(int unitId);

        /// <summary>
        /// Indica si la aplicación de chatbot con IA está habilitada para la unidad.
        /// Consulta la configuración de la unidad sin cargar ni devolver secretos.
        /// Usada por el controlador del chatbot antes de iniciar una sesión de RAG.
        /// </summary>
        Task<bool> IsChatbotAssistantEnabledAsync(int unitId);

        /// <summary>
        /// Resolución runtime por unidad con fallback a <c>AiChatOptions</c>.
        /// </summary>
        Task<UnitAiRuntimeSettingsDto> GetRuntimeSettingsAsync(int unitId);

        /// <summary>
        /// Guarda o actualiza la configuración de la unidad.
        /// </summary>
        Task<UnitAiSettingsDto> SaveAsync(
            int unitId,
            int currentUserId,
            SaveUnitAiSettingsRequest request);

        /// <summary>
        /// Borra la fila de configuración de la unidad: vuelve al fallback global.
        /// </summary>
        Task ResetAsync(int unitId);
    }
}
