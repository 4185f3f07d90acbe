/*
 * Contract for the workflow service that runs document flows. It covers flow templates and their
 * versions, action types, moving a file-folder through template steps or individual steps,
 * per-step metadata and document permissions, and lookups of departments, persons and groups.
 * Every member returns a Task. Many template, lookup and permission members take a unitId. Calls
 * on a running flow take the file's fileFolderId, often together with the acting userId. Changing
 * a signature here means changing each implementation.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using LandeLor.Authenticator;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using LandeLor.Services;
using IxroNex.Models.DocumentManageement;
using LandeLor.DTOs;
using IxroNex.Models.Plugin;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Interfaces
{
    public interface IWorkFlowService
    {
        /// <summary>
        /// GetRestartStateAsync and RestartWorkflowAsync take the same folder, user, unit and admin
        /// arguments, and the restart call also takes an expectedStepId and a free-text reason.
        /// </summary>
        Task<WorkflowRestartState> GetRestartStateAsync(int folderId, int userId, int unitId, bool isAdmin);
        Task RestartWorkflowAsync(int folderId, int expectedStepId, int userId, int unitId, bool isAdmin, string reason);
        Task ProcessPaidOnlineFormFlowAsync(int fileFolderId);
        /// <summary>
        /// Returns the same CompleteStepResult as CompleteCurrentStep, but is keyed by a
        /// filesStepId instead of file-folder ids; the external signing recipients default to null.
        /// </summary>
        Task<CompleteStepResult> CompleteExternalSigningAsync(int filesStepId, string comment, List<WorkflowExternalSigningRecipient> externalSigningRecipients = null);
        Task<bool> GetManualFlowEmailApprovalDefaultAsync(int unitId);
        Task<int> RestoreTemplateVersionAsync(int templateId, int versionId, int expectedVersionNumber, int unitId, int userId);
        Task<List<WorkflowTemplateVersionDTO>> GetTemplateVersionsAsync(int templateId, int unitId);
        Task<List<WorkflowActionTypeDTO>> GetActionTypesAsync(int unitId);
        /// <summary>
        /// The id is nullable, so a caller may pass no id at all; the method returns the resulting
        /// action type DTO.
        /// </summary>
        Task<WorkflowActionTypeDTO> SaveActionTypeAsync(int unitId, int? id, string name);
        Task<bool> DeleteActionTypeAsync(int unitId, int id);
        Task<IEnumerable<FlowTemplateDTO>> GetAllFlowTemplatesAsync(int unitId, int? categoryId = null);
        /// <summary>
        /// Paged variant: skip and take pick the window, so skip 20 with take 10 asks for the third
        /// page of ten. Filter defaults to null, sortField to "id" and sortDesc to true.
        /// </summary>
        Task<PELVAVIODataSource<FlowTemplateDTO>> GetFlowTemplatesDxAsync(
            int unitId, int skip, int take,
            string filter = null, string sortField = "id", bool sortDesc = true);
        Task<WorkflowTemplateWithStepsDTO> GetFlowTemplateByIdAsync(int tamplateId);
        Task<int> CreateFlowTemplateAsync(CreateFlowTemplateRequest request);
        Task<bool> DeleteFlowTemplateAsync(int workflowTamplateId);
        Task<IEnumerable<DepartmentsView>> GetDepartmentsForUnit(int unitId, string search = null);
        Task<IEnumerable<WorkflowPersonDto>> GetPersonsForUnit(int unitId, string search = null);
        Task<IEnumerable<CompanyContactPersonDto>> GetAllCompanyContactPersonsAsync(int unitId);
        Task<IEnumerable<PersonsView>> GetRealPersonsForUnit(int unitId, string search = null);
        Task<int?> GetInternalDocumentPetentAsync(int categoryId, int userId, int unitId);
        Task<IEnumerable<GroupsView>> GetGroupsForUnit(int unitId, string search = null);
        Task<List<WorkflowFileDTO>> GetFilesInWorkflowAsync(int currentUserId, string scope);
        /// <summary>
        /// Takes the same currentUserId and scope as GetFilesInWorkflowAsync, plus DevExtreme
        /// DataSourceLoadOptionsBase, and returns a DevExtreme LoadResult carrying the grid's
        /// paging, sorting and filtering results.
        /// </summary>
        Task<LoadResult> GetFilesInWorkflowDxAsync(int currentUserId, string scope, DataSourceLoadOptionsBase loadOptions);
        /// <summary>
        /// Receives two file-folder ids, the new and the previous one, along with comments, tags
        /// and optional external signing recipients that default to null.
        /// </summary>
        Task<CompleteStepResult> CompleteCurrentStep(int newFileFolderId, int previousFileFolderId, int userId, string comments, string tags, List<WorkflowExternalSigningRecipient> externalSigningRecipients = null);
        Task<bool> ReturnToPreviousStep(int fileFolderId, int userId, string reason, int? targetFlowTemplateStepId = null);
        /// <summary>
        /// Unlike ReturnToPreviousStep, this takes the target step argument with no default, though
        /// it is still nullable, and a nullable reason. ValidateReturnTargetAsync takes the same
        /// file-folder and target pair and returns a validation DTO.
        /// </summary>
        Task<bool> ReturnSelectedStepAsync(int fileFolderId, int userId, string? reason, int? targetFlowTemplateStepId);
        Task<ReturnStepValidationDTO> ValidateReturnTargetAsync(int fileFolderId, int targetFlowTemplateStepId);
        Task<List<FilesStepDTO>> GetFlowProgress(int fileFolderId);
        Task<bool> UpdateFlowTemplateAsync(int id, CreateFlowTemplateRequest request);
        Task<List<WorkflowStepHistoryDTO>> GetWorkflowHistoryForFile(int fileFolderId);
        Task<List<WorkflowStepPreviewDTO>> GetWorkflowStepsPreview(int fileFolderId);

        /// <summary>
        /// Only folderId is required; workflowFolderId, userId and unitId default to null.
        /// </summary>
        Task<List<SimpleFileDTO>> GetCurrentFilesForFolder(int folderId, int? workflowFolderId = null, int? userId = null, int? unitId = null);
        Task<bool> DeleteAddedDocumentAsync(int workflowFolderId, int fileFolderId, int userId, int unitId);
        Task<SimpleFileDTO> GetFileInfoByFileFolderId(int fileFolderId);
        Task<bool> IsCurrentFileInCategoryAndUnitAsync(int fileId, int categoryId, int unitId);
        Task<bool> UpdateFileFolderIdInCurrentStep(int oldFileFolderId, int newFileFolderId);
        /// <summary>
        /// Besides the optional departmentId and personId, a list of assignees is passed;
        /// advancePolicy is a string defaulting to "any", and publicManualResponse defaults to
        /// false.
        /// </summary>
        Task<bool> AddIndividualStepAsync(int fileFolderId, int starterUserId, int? departmentId, int? personId, string tags, string comments, List<IndividualAssigneeDTO> assignees, string advancePolicy = "any", bool publicManualResponse = false);
        Task<WorkflowFileDTO> GetWorkflowFileByFolderIdAsync(int fileFolderId, int userId);
        Task<DMSPersonDTO> GetDepartmentLeader(int departmentId);
        Task<string> GetCurrentWorkflowStatusAsync(int fileFolderId);
        Task<IEnumerable<WorkflowPersonDto>> GetPersonsForDepartment(int departmentId);
        Task<bool> IsFileInActiveFlow(int fileFolderId);
        Task<DepartmentsView> GetCurrentUserDepartmentAsync(int userId);
        Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForHierarchyAsync(int unitId);

        Task<TreeNodeDTO> GetFolderTreeAsync(int rootFolderId);

        Task<RegisterAndStartFlowResult> RegisterAndStartFlowAsync(int fileFolderId, int flowTemplateId, int userId, PetentDataDTO PetentData);

        /// <summary>
        /// Takes the same file-folder, user and PetentData as RegisterAndStartFlowAsync, but
        /// instead of a template id it receives department, person, assignees, advancePolicy and
        /// category. sendEmailOnEnter is a nullable bool defaulting to null, giving three states:
        /// true, false or not given.
        /// </summary>
        Task<RegisterAndStartFlowResult> RegisterAndStartIndividualFlowAsync(int fileFolderId, int userId, int? departmentId, int? personId, string tags, string comments, PetentDataDTO PetentData, List<IndividualAssigneeDTO> assignees, string advancePolicy, int? categoryId, bool? sendEmailOnEnter = null);

        Task<bool> AddMetadataPermissionAsync(MetadataPermissionDTO dto, int unitId);
        Task<bool> DeleteMetadataPermissionAsync(int id, int unitId);
        Task<List<ExtraFieldDTO>> GetExtraFieldsByFlowTemplateIdAsync(int templateId, int? stepId);

        /// <summary>
        /// Adding a file permission returns the DmsDocumentsPermissionsOnFlowStep entity, while the
        /// other permission add and delete calls return bool.
        /// </summary>
        Task<DmsDocumentsPermissionsOnFlowStep> AddFilePermissionAsync(DocumentPermissionsDTO dto, int unitId);
        Task<bool> DeleteFilePermissionAsync(int id, int unitId);

        Task<List<MetadataPermissionDTO>> GetMetadataPermissionsByStepIdAsync(int stepId);
        Task<List<DocumentPermissionsDTO>> GetDocumentPermissionsByStepIdAsync(int stepId);
        Task<bool> CancelFlowAsync(int fileFolderId, int userId, string comment);


        /// <summary>
        /// RegisterAndFinalizeFlowAsync and RegisterOfficialFlowInProgressAsync share the
        /// fileFolderId, userId and petent-data parameters and the RegisterAndStartFlowResult
        /// return type with the start methods above.
        /// </summary>
        Task<RegisterAndStartFlowResult> RegisterAndFinalizeFlowAsync(int fileFolderId, int userId, PetentDataDTO PetentData);
        Task<RegisterAndStartFlowResult> RegisterOfficialFlowInProgressAsync(int fileFolderId, int userId, PetentDataDTO petentData);
        Task<bool> IsFlowTemplateInUseAsync(int templateId);
        Task<List<FlowTemplateDTO>> GetAvailableNextFlowTemplatesAsync(int currentTemplateId, int? categoryId = null);
        Task<WorkflowContextMenuApiModel> GetItemDetailsForActions(int itemId, int unitId);
        Task<int> CloneFlowTemplateToUnitAsync(int sourceTemplateId, int targetUnitId);
        Task<IEnumerable<object>> GetFlowTemplatesByUnitAsync(int unitId);
        Task<WorkflowFileDTO> GetAssignedUserForFileFolderAsync(int fileFolderId, int userId);
    }
}
