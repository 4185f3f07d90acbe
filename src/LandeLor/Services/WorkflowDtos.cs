using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public class AdvanceToNextStepResult
    {
    }
    public class CompanyContactPersonDto
    {
    }
    public class CompleteStepResult
    {
    }
    public class CreateFlowTemplateRequest
    {
    }
    public class DMSPersonDTO
    {
    }
    public class DocumentPermissionsDTO
    {
    }
    public class ExternalSigningConfiguration
    {
    }
    public class ExtraFieldDTO
    {
    }
    public class FilesStepDTO
    {
    }
    public class FlowStepTransitionRequest
    {
    }
    public class FlowTemplateAssigneeRequest
    {
    }
    public class FlowTemplateDTO
    {
    }
    public class FlowTemplateStepRequest
    {
    }
    public class IndividualAssigneeDTO
    {
    }
    public class MetadataPermissionDTO
    {
    }
    public class PetentDataDTO
    {
    }
    public class RegisterAndStartFlowResult
    {
    }
    public class RegistrationDTO
    {
    }
    public class ReturnCandidateStepDTO
    {
    }
    public class SimpleCategoryDTO
    {
    }
    public class SimpleFileDTO
    {
    }
    public class StepAssigneeDTO
    {
    }
    public class StepTemplateDetails
    {
    }
    public class TagDTO
    {
    }
    public class TreeNodeDTO
    {
    }
    public class WorkflowActionTypeDTO
    {
    }
    public class WorkflowAssignedPersonDTO
    {
    }
    public class WorkflowExternalSigningRecipient
    {
    }
    public class WorkflowFileDTO
    {
    }
    public class WorkflowManualFeedbackDTO
    {
    }
    public class WorkflowPersonDto
    {
    }
    public class WorkflowStepHistoryDTO
    {
    }
    public class WorkflowStepPreviewDTO
    {
    }
    public class WorkflowTemplateStepDTO
    {
    }
    public class WorkflowTemplateWithStepsDTO
    {
    }
    public class WorkflowTemplateStepAssigneeDTO
    {
    }
    public class WorkflowTemplateTransitionDTO
    {
    }
    public class WorkflowStepDocumentPermissionDTO
    {
    }
    public class WorkflowStepMetadataPermissionDTO
    {
    }
    public class FlowTemplateStepDTO
    {
    }
    public class FlowTemplateAssigneeDTO
    {
    }
    public class FlowStepTransitionDTO
    {
    }
    public class FlowStepTransitionConditionDTO
    {
    }
}
