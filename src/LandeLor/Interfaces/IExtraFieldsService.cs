/*
 * Contract to save a file entry's extra field values, reporting success.
 */
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Interfaces;

public interface IExtraFieldsService
{
    Task<bool> ModifyExtraFieldsValues(int fileFolderId, List<ExtraFieldDTO> fileFolderExtraFieldDTOs, int unitId);
}
