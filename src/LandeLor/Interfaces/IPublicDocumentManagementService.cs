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
        /// Persiste os ficheiros em Azure, extrai o texto de cada um
        /// e regista o texto extraído na tabela de versões.
        /// </summary>
        Task<(int? extractedTextVersionId, int? versionFileId)> UploadFilesToAzureForPublicAsync(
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
