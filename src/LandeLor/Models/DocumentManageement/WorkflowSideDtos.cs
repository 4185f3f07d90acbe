namespace IxroNex.Models.DocumentManageement
{
    /// <summary>A task that a workflow step makes in the tasks module (DmsFlowStepTask).</summary>
    public class FlowStepTaskDTO
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public string? Trigger { get; set; }
        public string? NameTemplate { get; set; }
        public string? DescriptionTemplate { get; set; }
        public List<int> AssigneeIds { get; set; } = new();
        public int? PriorityId { get; set; }
        public int? ProgressId { get; set; }
        public int? TaskSolutionTypeId { get; set; }
        public string? SolutionHintTemplate { get; set; }
        public int? DueInHours { get; set; }
    }

    public class UpsertFlowStepTaskRequest : FlowStepTaskDTO
    {
        public new int? Id { get; set; }
    }

    /// <summary>A unit's letterhead or footer band: the cropped PNG image.</summary>
    public class UnitDocumentHeaderDto
    {
        public string? FileName { get; set; }
        public string? ImageBase64 { get; set; }
        public bool FirstPageOnly { get; set; }
    }

    /// <summary>A unit's watermark: a text or an image, with opacity (percent) and angle.</summary>
    public class UnitDocumentWatermarkDto
    {
        public string? Kind { get; set; }
        public string? Text { get; set; }
        public string? ImageBase64 { get; set; }
        public string? FileName { get; set; }
        public int Opacity { get; set; } = 15;
        public float Angle { get; set; }
        public bool FirstPageOnly { get; set; }
    }
}

namespace LandeLor.Services
{
    /// <summary>What a citizen sees of a registered document.</summary>
    public class PublicDocumentStatusResult
    {
        public string? RegistrationNumber { get; set; }
        public DateTime? RegisteredAt { get; set; }
        public string? CategoryName { get; set; }
        public string? Status { get; set; }
        public string? StatusCode { get; set; }
        public DateTime? LastUpdatedAt { get; set; }
    }
}

namespace IxroNex.Models.DocumentManageement
{
    /// <summary>The alert settings of one or more folders (values common to all of them).</summary>
    public class FolderAlertConfigurationDto
    {
        public List<int> FolderIds { get; set; } = new();
        public bool Enabled { get; set; }
        public List<string> Events { get; set; } = new();
        public List<string> Channels { get; set; } = new();
        public List<string> Recipients { get; set; } = new();
    }
}

namespace IxroNex.Models.DocumentManageement
{
    /// <summary>An e-mail a template step sends when it is completed (DmsFlowStepEmailAlert).</summary>
    public class FlowStepEmailAlertDTO
    {
        public int Id { get; set; }
        public int FlowTemplateStepId { get; set; }
        public string? RecipientType { get; set; }
        public string? SubjectTemplate { get; set; }
        public string? BodyTemplate { get; set; }
        public List<int> AttachCategoryIds { get; set; } = new();
    }

    public class UpsertFlowStepEmailAlertRequest : FlowStepEmailAlertDTO
    {
        public new int? Id { get; set; }
    }
}

namespace IxroNex.Models.DocumentManageement
{
    /// <summary>An external signer's signature on one page: a stamp box or drawn strokes (0..1 page coordinates).</summary>
    public class ExternalSigningSubmission
    {
        public int DocumentId { get; set; }
        public string? FullName { get; set; }
        public int PageIndex { get; set; }
        public string? Mode { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        public List<List<ExternalSigningPoint>>? Strokes { get; set; }
    }

    public class ExternalSigningPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>The check of a PDF the external signer signed electronically.</summary>
    public class ExternalElectronicSignatureValidation
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
    }
}

namespace LandeLor.Configurations
{
    /// <summary>The DMS settings section (AppSettings) the external-signing invitation reads.</summary>
    public class DMSAppSettings
    {
        public string? SMSAPIKey { get; set; }
    }
}
