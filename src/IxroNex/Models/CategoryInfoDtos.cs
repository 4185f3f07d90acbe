/*
 * Transfer objects holding a category's contact, schedule and submission settings, with its
 * ordered list of standard forms attached.
 */
namespace IxroNex.Models;

public class CategoryInfoDto
{
    public int? Id { get; set; }
    public int CategoryId { get; set; }
    public string? InfoText { get; set; }
    public string? Schedule { get; set; }
    public string? Address { get; set; }
    public string? EmailAddress { get; set; }
    public string? EmailSubject { get; set; }
    public string? EmailTemplate { get; set; }
    public string? RequiredDocuments { get; set; }
    public bool HasPhysicalSubmission { get; set; }
    public bool HasEmailSubmission { get; set; }
    /// <summary>
    /// Online submission starts enabled, while the other three submission flags start false.
    /// </summary>
    public bool HasOnlineSubmission { get; set; } = true;
    public bool HasDocuboxSubmission { get; set; }
    public List<CategoryStandardFormDto> StandardForms { get; set; } = new();
}

public class CategoryStandardFormDto
{
    public int? Id { get; set; }
    public int CategoryId { get; set; }
    /// <summary>
    /// Declared nullable yet initialised with null!, so a new instance holds null here.
    /// </summary>
    public string? Name { get; set; } = null!;
    public string? FileUrl { get; set; }
    public int? FileFolderId { get; set; }
    public int SortOrder { get; set; }
}
