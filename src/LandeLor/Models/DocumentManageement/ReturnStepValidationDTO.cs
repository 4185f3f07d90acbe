/*
 * Reports whether a workflow step is eligible to return to, whether it is a branch step and how
 * each branch matches, together with the steps already executed.
 */
using System.Collections.Generic;

using LandeLor.Services;

namespace LandeLor.Models.DocumentManageement
{
    public class ReturnStepValidationDTO
    {
        public bool IsEligible { get; set; }
        public bool IsBranchStep { get; set; }
        /// <summary>
        /// Starts true, so it reads as matching until something sets it false.
        /// </summary>
        public bool ConditionsStillMatch { get; set; } = true;
        public List<ReturnStepBranchValidationDTO> Branches { get; set; } = new();
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<ReturnCandidateStepDTO> ExecutedSteps { get; set; } = new();
    }

    public class ReturnStepBranchValidationDTO
    {
        public string BranchName { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public bool Matches { get; set; }
    }
}
