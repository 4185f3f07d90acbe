namespace IxroNex.Models.ExternalApis
{
    /// <summary>A document (its hash) sent to the STS signing API; named by ISignatureService.</summary>
    public class StsDocumentToSign
    {
    }
}
