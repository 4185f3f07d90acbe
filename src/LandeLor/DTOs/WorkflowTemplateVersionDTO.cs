/*
 * Carries one version of a workflow template: its number, name, current flag, creator, step and
 * document counts, and first use time.
 */
namespace LandeLor.DTOs
{
    public class WorkflowTemplateVersionDTO
    {
        public int Id { get; set; }
        public int RootId { get; set; }
        public int VersionNumber { get; set; }
        /// <summary>
        /// Name starts as an empty string rather than null.
        /// </summary>
        public string Name { get; set; } = "";
        public bool IsCurrent { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? CreatedByUserId { get; set; }
        public string? CreatedByUserName { get; set; }
        public int StepCount { get; set; }
        public int DocumentsCount { get; set; }
        public DateTime? FirstUsedAt { get; set; }
    }
}
