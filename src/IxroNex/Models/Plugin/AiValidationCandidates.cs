/*
 * Candidate values pulled from text for validation: document numbers, amounts and dates. Each
 * keeps the raw matched text beside a normalised form (Value, or Iso for dates). Amounts also
 * carry an optional currency and a flag for total-like figures.
 */
namespace IxroNex.Models.Plugin;

public class DocNumberCandidate
{
    public string Kind { get; set; } = "";
    public string Raw { get; set; } = "";
    public string Value { get; set; } = "";
}

public class AmountCandidate
{
    public decimal Value { get; set; }
    public string? Currency { get; set; }
    public bool IsTotalLike { get; set; }
    public string Raw { get; set; } = "";
}

public class DateCandidate
{
    public string Raw { get; set; } = "";
    public string Iso { get; set; } = "";
}
