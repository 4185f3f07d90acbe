using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Notificaciones internas del sistema, no las que se envían por correo electrónico o SMS.
    /// <para>
    /// La firma de creación se alinea a propósito con <c>FilesFolderHistoryService.AddEntryAsync</c>
    /// (unitId, optional userId, optional fileFolderId, payload), de modo que la primera llamada real
    /// a <see cref="AddAsync"/> sea un cambio mecánico de línea y no una reestructuración: la alerta de
    /// carpeta se conectará a esta abstracción sin retocarla.
    /// </para>
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// Crea una notificación para el usuario. <paramref name="userId"/> se pasa en el cuerpo y no se
        /// toma de la sesión: nada se conecta todavía y los consumidores futuros (el servicio HTTP bajo
        /// el login OAuth de negocio) comparten esa forma de obtener el usuario.
        /// Nunca lanza: los disparos son responsabilidad del llamador, no de la persistencia.
        /// </summary>
        Task AddAsync(int unitId, int userId, string title, string message, int? fileFolderId = null);

        /// <summary>
        /// Notificaciones sin leer del usuario dentro de la unidad, de la más reciente a la más antigua.
        /// </summary>
        Task<IReadOnlyList<DmsNotification>> GetUnreadAsync(int unitId, int userId);

        /// <summary>
        /// No hace nada si el usuario no es propietario de la notificación o si ya estaba leída: esto
        /// último hace que la marca sea idempotente y que el front pueda ignorar su fallo en caliente.
        /// </summary>
        Task MarkReadAsync(int unitId, int userId, int id);
    }
}
