/*
 * Carries one fee of a unit. Code and Name default to empty strings rather than null, Amount is a
 * decimal, and the notice text is optional.
 */
namespace LandeLor.Models.DocumentManageement;

/// <summary>Taxa de eliberare din DmsPaymentFee.</summary>
public class PaymentFeeDto
{
    public int Id { get; set; }
    public int UnitId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? PaymentNotice { get; set; }
    public bool IsActive { get; set; }
}
