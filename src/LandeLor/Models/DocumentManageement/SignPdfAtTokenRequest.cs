using Microsoft.AspNetCore.Http;

namespace LandeLor.Models.DocumentManageement
{
    public class SignPdfAtTokenRequest
    {
        /// <summary>PDF-ul original.</summary>
        public IFormFile OriginalPdf { get; set; } = default!;

        /// <summary>Imaginea semnăturii (PNG/JPG).</summary>
        public IFormFile SignatureImage { get; set; } = default!;

        /// <summary>Token-ul unde se pune semnătura (default: [[SEMNATURA]]).</summary>
        public string Token { get; set; } = "[[SEMNATURA]]";

        /// <summary>Dacă este true, semnează toate aparițiile token-ului, nu doar prima.</summary>
        public bool AllMatches { get; set; } = false;
        
        /// <summary>Dimensiunea finală a imaginii în PDF, în puncte (pt).</summary>
        public float? TargetWidth { get; set; }
        /// <summary>
        /// When only one dimension is given, the other is presumably left to the signing code. Both
        /// are in PDF points, where 72 pt is one inch.
        /// </summary>
        public float? TargetHeight { get; set; }
    }
}
