/*
 * Holds the shapes of register data: one listing row with its Petent, status, deadline and recent
 * workflow actions; the counts per state of a unit's register; a secondary register's numbering
 * and stamp settings; and a folder's entry in a secondary register. The types carry no logic. They
 * refer to each other only through LastActions, which holds WorkflowActionDTO items.
 */
namespace LandeLor.Models.DocumentManageement
{
    /// <summary>An entry of a register listing (RegistrationService.GetGeneralRegRegisterItemsAsync).</summary>
    public class GeneralRegisterItemDTO
    {
        public int RegisterId { get; set; }
        public int RootFileFolderId { get; set; }
        /// <summary>
        /// The two registration numbers default to empty strings, while PrimaryRegistrationNumber
        /// stays null when unset, so an unset value must be tested differently for each.
        /// </summary>
        public string RegistrationNumber { get; set; } = "";
        public string SecondaryRegistrationNumber { get; set; } = "";
        public string? PrimaryRegistrationNumber { get; set; }
        /// <summary>
        /// RegistrationSortNumber is a plain int next to the text numbers, so it reads 0 when never
        /// set.
        /// </summary>
        public int RegistrationSortNumber { get; set; }
        public DateTime Date { get; set; }
        public int? DeadlineDays { get; set; }
        public DateTime? DeadlineDate { get; set; }
        public string? PetentObservations { get; set; }
        public int? PetentId { get; set; }
        public string? PetentType { get; set; }
        public string? PetentName { get; set; }
        public string? PetentEmail { get; set; }
        public string? PetentPhone { get; set; }
        public int? StatusId { get; set; }
        public string? StatusCode { get; set; }
        public string? Status { get; set; }
        public string? StatusColor { get; set; }
        public int? StatusSortOrder { get; set; }
        /// <summary>
        /// LastActions starts as an empty list, so a row with no actions holds an empty collection
        /// rather than null.
        /// </summary>
        public List<WorkflowActionDTO> LastActions { get; set; } = new();
        public string? FlowInitiatorName { get; set; }
        public string? EntryCategoryName { get; set; }
        public string? PetentOutgoingNumber { get; set; }
        /// <summary>
        /// Both day counts are nullable, so a row can leave them unset instead of reporting 0 days.
        /// </summary>
        public int? DaysLeft { get; set; }
        public int? AbsDaysLeft { get; set; }
        public int? DocumentTypeId { get; set; }
        public string? DocumentTypeName { get; set; }
        public int? ClassificationId { get; set; }
        public string? ClassificationName { get; set; }
    }

    /// <summary>A workflow step shown among a register entry's last actions.</summary>
    public class WorkflowActionDTO
    {
        public int StepId { get; set; }
        public string? ActionName { get; set; }
        public DateTime? CreateDate { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>Register counts of a unit (RegistrationService.FilesStatisticsAsync).</summary>
    public class RegisterStatsDTO
    {
        public int Registered { get; set; }
        public int InProgress { get; set; }
        public int Overdue { get; set; }
        public int Finalized { get; set; }
        public int MyInProgress { get; set; }
        public int Canceled { get; set; }
        public int InClarifications { get; set; }
    }

    public class SecondaryRegisterDTO
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string? RegisterName { get; set; }
        public string? SecondaryRegisterName { get; set; }
        public string? RegistryFormat { get; set; }
        public int? RegistryStartNumber { get; set; }
        public string? RegistryResetPolicy { get; set; }
        public string? RegistryPrefix { get; set; }
        /// <summary>
        /// StampX and StampY are nullable, so an unset position stays distinct from a 0 coordinate.
        /// </summary>
        public int? StampX { get; set; }
        public int? StampY { get; set; }
        /// <summary>
        /// SkipSecondaryStamp defaults to false, so a register built without it keeps the secondary
        /// stamp.
        /// </summary>
        public bool SkipSecondaryStamp { get; set; }
    }

    /// <summary>A folder's entry in a secondary register.</summary>
    public class FileSecondaryRegisterDTO
    {
        public int RegisterId { get; set; }
        public int SecondaryRegisterId { get; set; }
        public string? SecondaryRegisterName { get; set; }
        /// <summary>
        /// RegistrationNumber defaults to an empty string rather than null, while
        /// PetentObservations stays null when unset.
        /// </summary>
        public string RegistrationNumber { get; set; } = "";
        public DateTime Date { get; set; }
        public string? PetentObservations { get; set; }
    }
}
