/*
 * Carries whether a workflow can restart, and its possibly null current step.
 */
namespace LandeLor.DTOs
{
    public sealed class WorkflowRestartState
    {
        public bool CanRestart { get; set; }
        public bool IsCorrectionStep { get; set; }
        public int? CurrentStepId { get; set; }
    }
}
