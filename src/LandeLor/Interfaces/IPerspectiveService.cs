/*
 * Declares unit-scoped perspective operations for a user: list, fetch, create, update and delete
 * perspectives, and list the files a perspective selects in two forms, one of them flat.
 */
using LandeLor.Models;

namespace LandeLor.Interfaces
{
    public interface IPerspectiveService
    {
        Task<IEnumerable<PerspectiveDTO>> GetPerspectivesForUserAsync(int unitId, int userId);
        Task<PerspectiveDTO> CreatePerspectiveAsync(CreatePerspectiveRequest request, int unitId, int userId);
        /// <summary>
        /// Deletion takes only the perspective and user ids, with no unit id.
        /// </summary>
        Task<bool> DeletePerspectiveAsync(int perspectiveId, int userId);
        Task<IEnumerable<FilesFolderListDTO>> GetFilesByPerspectiveAsync(int unitId, int userId, int perspectiveId);
        Task<PerspectiveDTO> GetPerspectiveByIdAsync(int unitId, int userId, int perspectiveId);
        Task<IEnumerable<FilesFolderListDTO>> GetFilesFlatForPerspectiveAsync(int unitId, int userId, int perspectiveId);
        Task<PerspectiveDTO> UpdatePerspectiveAsync(int unitId, int userId, int perspectiveId, UpdatePerspectiveRequest request);
    }
}
