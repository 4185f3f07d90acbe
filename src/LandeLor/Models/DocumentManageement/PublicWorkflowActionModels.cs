using System;
using System.Collections.Generic;
using LandeLor.Services;

namespace LandeLor.Models.DocumentManageement
{
    /// <summary>
    /// Model principal pentru detaliile unei acțiuni de workflow (aprobare/semnare/redactare/verificare)
    /// </summary>
    public class PublicWorkflowActionInfoDto
    {
        public bool Ok { get; set; }
        public string? Code { get; set; }
        public int? FileFolderId { get; set; }
        public string? DocumentName { get; set; }
        public string? CategoryName { get; set; }
        public string? WorkflowName { get; set; }
        public string? StepName { get; set; }
        /// <summary>
        /// StepType selects which actions the public page offers.
        /// </summary>
        public string? StepType { get; set; } // "approve", "sign", "edit", "hybrid"
        public string? Instructions { get; set; }
        /// <summary>
        /// Defaults to "both" when the step does not restrict the allowed actions.
        /// </summary>
        public string AllowedActions { get; set; } = "both";
        public bool IsManualFlow { get; set; }
        public List<ExtraFieldValueDTO> Metadata { get; set; } = new();
        public List<PublicWorkflowRecipientDto> Departments { get; set; } = new();
        public List<PublicWorkflowRecipientDto> Persons { get; set; } = new();
    }

    /// <summary>
    /// Model pentru a trimite rezultatul unei acțiuni de workflow
    /// </summary>
    public class PublicWorkflowActionRequestDto
    {
        /// <summary>
        /// Empty by default, so a missing action has to be rejected by whoever handles the request.
        /// </summary>
        public string Action { get; set; } = ""; // "approve", "reject", "send_to_email"
        public string? Comment { get; set; }
        /// <summary>
        /// The single DepartmentId and PersonId sit beside the list fields, so a client may send
        /// either form.
        /// </summary>
        public int? DepartmentId { get; set; }
        public int? PersonId { get; set; }
        public List<int> DepartmentIds { get; set; } = new();
        public List<int> PersonIds { get; set; } = new();
        /// <summary>
        /// Used when Action is "send_to_email".
        /// </summary>
        public List<WorkflowExternalSigningRecipient> ExternalSigningRecipients { get; set; } = new();
    }

    // Named by IPublicWorkflowActionService, which nothing implements or calls.
    public class PublicWorkflowRecipientDto
    {
    }

    public class PublicWorkflowActionResultDto
    {
    }
}
