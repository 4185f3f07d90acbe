/*
 * Declares tag operations, each taking a unitId. They cover listing and editing tags, the tags
 * assigned to a file-folder, and per-tag translations.
 */
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Interfaces
{
    /// <summary>
    /// Service responsible for tag CRUD and file-folder ↔ tag associations (TAGS / TAGSFILEFOLDER).
    /// </summary>
    public interface ITagsService
    {
        /// <summary>
        /// languageId is optional on the tag reads and defaults to null.
        /// </summary>
        Task<List<TagsDTO>> GetAllTagsAsync(int unitId, int? languageId = null);
        Task<TagsDTO> GetTagByIdAsync(int id, int unitId);
        Task<TagsDTO> AddTagAsync(string name, string color, int unitId);
        Task<TagsDTO> UpdateTagAsync(int id, string newName, string color, int unitId);
        Task<bool> DeleteTagAsync(int id, int unitId);
        Task<List<TagsDTO>> GetTagsForFileFolder(int fileFolderId, int unitId, int? languageId = null);
        /// <summary>
        /// Takes a whole tag list for one file-folder and returns a TagsDTO list, with the same
        /// optional languageId as the reads.
        /// </summary>
        Task<List<TagsDTO>> ChangeFileFolderTags(int fileFolderId, List<TagsDTO> tags, int unitId, int? languageId = null);
        Task FixNullTagColorsAsync(int unitId);
        /// <summary>
        /// The mobile listing also accepts an optional categoryId.
        /// </summary>
        Task<List<TagsDTO>> GetAllTagsMobileAsync(int unitId, int? categoryId = null, int? languageId = null);
        Task<List<TagTrDTO>> GetTranslationsForSelectedTagAsync(int tagId, int unitId);
        Task<TagTrDTO> GetTagTranslationByIdAsync(int translationId, int unitId);
        /// <summary>
        /// Translation upsert and delete return a bool result and are keyed by the TagTrDTO or its
        /// translationId within the unit.
        /// </summary>
        Task<bool> UpsertTagTranslationAsync(TagTrDTO translation, int unitId);
        Task<bool> DeleteTagTranslationAsync(int translationId, int unitId);
    }
}
