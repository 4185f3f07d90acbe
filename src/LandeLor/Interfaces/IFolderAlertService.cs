using IxroNex.Models.DocumentManageement;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Configuración y disparo de las alertas por carpeta.
    /// <para>
    /// <see cref="DispatchAsync"/> queda expuesto desde el principio para que cualquier punto del sistema
    /// pueda disparar una alerta sin tener que reestructurar esta abstracción más adelante.
    /// </para>
    /// </summary>
    public interface IFolderAlertService
    {
        /// <summary>
        /// Configuración de cada carpeta recibida. Las que no tengan ninguna fila se devuelven vacías, porque
        /// no estar configurada no es un error: es el estado por defecto.
        /// </summary>
        Task<FolderAlertConfigurationDto> GetAsync(
            int unitId, int userId, IReadOnlyCollection<int> folderIds);

        /// <summary>
        /// Sustituye la configuración de las carpetas incluidas en el DTO. Las demás carpetas de la unidad
        /// no se tocan.
        /// </summary>
        Task SaveAsync(int unitId, int userId, FolderAlertConfigurationDto configuration);

        /// <summary>
        /// Crea una fila en <c>dms_folder_alert_notifications</c> por cada regla habilitada cuyo evento
        /// coincida y cuya carpeta esté activa.
        /// <para>
        /// Con <paramref name="eventName"/> = null toma todos los eventos activos, que es el
        /// comportamiento por defecto del disparo real.
        /// </para>
        /// <para>
        /// <paramref name="itemFileFolderId"/> identifica el elemento que dio origen al disparo
        /// (documento, expediente o carpeta); los endpoints lo necesitan para abrir porque
        /// <c>dms_file_folder</c> no guarda la URL completa.
        /// </para>
        /// Nunca lanza: el contrato de la alerta es que falle en silencio.
        /// </summary>
        Task DispatchAsync(
            int unitId, int? actorUserId, int folderId, string eventName,
            string itemName, int? itemFileFolderId = null);

        /// <summary>
        /// Dispara los eventos de un elemento que ya está guardado y cuyo padre es una carpeta
        /// configurable.
        /// <para>
        /// <c>dms_file_folder</c> no guarda la carpeta de forma directa: la segunda fila de una
        /// carpeta es solo su índice y la carpeta real es su ascendente. Por tanto, si los datos de
        /// alerta se comprobaran antes de tener el elemento guardado, el disparo no llegaría nunca.
        /// Después de guardar la fila, el padre sí aparece y este método puede resolverlo.
        /// </para>
        /// <para>
        /// Solo se dispara el primer evento emparejado, en el orden de la tabla: la lista del
        /// administrador es un orden de prioridad.
        /// </para>
        /// Nunca lanza.
        /// </summary>
        Task DispatchForItemAsync(int unitId, int? actorUserId, int fileFolderId, string eventName);
    }
}
