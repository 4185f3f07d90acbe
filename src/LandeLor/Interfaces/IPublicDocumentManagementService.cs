using Microsoft.AspNetCore.Http;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Ações públicas (sem autenticação) usadas pelo portal público.
    /// </summary>
    public interface IPublicDocumentManagementService
    {
        /// <summary>
        /// The folder is looked up by name under a parent, or created when missing; a null parent
        /// id refers to the top level.
        /// </summary>
        Task<DmsFilesFolder> GetOrCreateFolderForPublicAsync(int unitId, string name, int? parentId);

        /// <summary>
        /// Persiste os ficheiros em Azure e regista o documento e a versão; devolve o ficheiro e
        /// a linha do documento.
        /// </summary>
        Task<(int? fileId, int? fileFolderId)> UploadFilesToAzureForPublicAsync(
            int folderId,
            int unitId,
            List<FormFileLikeDTO> files,
            int? categoryId = null,
            int? fileFolderId = null);

        /// <summary>
        /// Faz upload de um único ficheiro (Azure), extrai o texto
        /// e regista o documento + versão + texto extraído. Devolve o id do versionFile criado.
        /// </summary>
        Task<int> UploadSingleFileToFolderPublicAsync(
            int folderId,
            int unitId,
            IFormFile file,
            int categoryId);
    }
}
