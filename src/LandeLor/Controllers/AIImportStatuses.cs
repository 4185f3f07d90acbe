/*
 * Holds the status values of an AI import as string constants, each spelled the same as its own
 * name, so stored and compared statuses share one spelling. The three values beginning with
 * Finished are set apart from the step-by-step ones.
 */
namespace LandeLor.Controllers;

public static class AIImportStatuses
{
    public const string Pending = "Pending";
    public const string Processing = "Processing";
    public const string Analyzing = "Analyzing";
    public const string Categorizing = "Categorizing";
    public const string MappingMetadata = "MappingMetadata";
    public const string Uploading = "Uploading";
    public const string SavingMetadata = "SavingMetadata";
    public const string DryRunDone = "DryRunDone";
    public const string Done = "Done";
    public const string NeedsReview = "NeedsReview";
    public const string Error = "Error";

    public const string Finished = "Finished";
    public const string FinishedNeedsReview = "FinishedNeedsReview";
    public const string FinishedWithErrors = "FinishedWithErrors";
}
