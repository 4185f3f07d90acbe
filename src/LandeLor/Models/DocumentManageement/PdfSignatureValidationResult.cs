using System;
using System.Collections.Generic;

namespace LandeLor.Models.DocumentManageement
{
    /// <summary>
    /// Rezultatul verificării semnăturilor digitale PDF.
    /// </summary>
    public class PdfSignatureValidationResult
    {
        /// <summary>True dacă fișierul a putut fi procesat (PDF deschis), indiferent de semnături.</summary>
        public bool Ok { get; set; }
        
        /// <summary>Mesaj de eroare critică (ex: criptat, corupt).</summary>
        public string? Error { get; set; }
        
        /// <summary>Avertisment general (ex: lipsă LTV, SHA1).</summary>
        public string? Warning { get; set; }
        
        /// <summary>Indică dacă au fost găsite semnături în PDF (chiar dacă cu erori).</summary>
        public bool AnySignatureFound { get; set; }

        /// <summary>Nivel calculat: "qualified", "advanced", "none".</summary>
        public string Level { get; set; } = "none"; 
        
        /// <summary>Dacă cel puțin o semnătură are integritate criptografică validă.</summary>
        public bool AnyCryptographicallyValid { get; set; }

        /// <summary>Dacă cel puțin o semnătură e confirmată ca calificată (TSP).</summary>
        public bool AnyQualifiedConfirmed { get; set; }

        /// <summary>Detalii per semnătură.</summary>
        public List<PdfSignatureValidationDetail> Details { get; set; } = new();
    }

    /// <summary>
    /// IntegrityOk and ChainOk come from the cryptographic check. The Qc and Qscd flags come from
    /// certificate profile fields. TrustedListOk, RevocationOk and QscdConfirmed come from external
    /// checks.
    /// </summary>
    public class PdfSignatureValidationDetail
    {
        public string SignatureName { get; set; } = "";
        
        // Statuturi Cripto
        public bool IntegrityOk { get; set; }
        public bool ChainOk { get; set; }
        
        // Statuturi Calificare (Profile)
        public bool HasQcStatements { get; set; }
        public bool HasQcComplianceStatement { get; set; }
        public bool HasQcSscdStatement { get; set; }
        public bool HasQscdIndication { get; set; }
        /// <summary>
        /// This is only a local guess from certificate fields. QscdConfirmed records whether an
        /// external check confirmed it.
        /// </summary>
        public bool IsQualifiedByLocalHeuristics { get; set; }
        
        // Statuturi Externe (Server)
        public bool TrustedListOk { get; set; } // Verificat vs ETSI List
        public bool RevocationOk { get; set; }  // Verificat vs CRL/OCSP
        public bool QscdConfirmed { get; set; }
        /// <summary>
        /// Warnings are per signature, separate from the result-level Warning.
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        // Info meta
        public string? Subject { get; set; }
        public string? Issuer { get; set; }
        public string? Thumbprint { get; set; }
        public DateTime? NotBefore { get; set; }
        /// <summary>
        /// NotBefore and NotAfter are null when the signing certificate could not be read.
        /// </summary>
        public DateTime? NotAfter { get; set; }
        /// <summary>
        /// Kept as a string, so the date format depends on how the signature was read.
        /// </summary>
        public string? SignDate { get; set; }
    }
}
