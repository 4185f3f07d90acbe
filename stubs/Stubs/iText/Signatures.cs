// Stand-in for iText 7 iText.Signatures (not served here): SignatureUtil and PdfPKCS7 read the signature fields' /ByteRange and /Contents and hand the CMS check to BouncyCastle.
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Sharp = PdfSharpCore.Pdf;

namespace iText.Signatures;

/// <summary>The signature fields of a document read from a PdfReader.</summary>
public class SignatureUtil
{
    private readonly byte[] file;
    private readonly Dictionary<string, Sharp.PdfDictionary> signatures = new();

    public SignatureUtil(PdfDocument document)
    {
        file = document.SourceBytes ?? [];
        var fields = document.Doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
        if (fields is not null)
            CollectSignatures(fields, "", null);
    }

    /// <summary>The full names of the signed signature fields, in field order.</summary>
    public IList<string> GetSignatureNames() => signatures.Keys.ToList();

    /// <summary>Whether the signed byte range runs from the first byte to the last byte of the file.</summary>
    public bool SignatureCoversWholeDocument(string name)
    {
        var range = ByteRange(name);
        return range is [0, _, var start, var length] && start + length == file.Length;
    }

    /// <summary>The signature's CMS data and the bytes it signs; throws when the name is not a signed field.</summary>
    public PdfPKCS7 ReadSignatureData(string name)
    {
        if (!signatures.TryGetValue(name, out var signature))
            throw new ArgumentException($"There is no signature field named {name}.", nameof(name));
        var range = ByteRange(name);
        if (range is null || range.Length % 2 != 0) return new PdfPKCS7(null, [], "");
        // The signed bytes are the ranges joined; the gap between the first two is the /Contents hex string.
        using var signed = new MemoryStream();
        for (int i = 0; i < range.Length; i += 2)
        {
            if (range[i] < 0 || range[i + 1] < 0 || range[i] + range[i + 1] > file.Length)
                return new PdfPKCS7(null, [], "");
            signed.Write(file, (int)range[i], (int)range[i + 1]);
        }
        long from = range[0] + range[1], to = range.Length > 2 ? range[2] : from;
        byte[]? contents = null;
        if (from < to && to <= file.Length && file[from] == '<' && file[to - 1] == '>')
        {
            var hex = new string(System.Text.Encoding.ASCII.GetString(file, (int)from + 1, (int)(to - from - 2)).Where(Uri.IsHexDigit).ToArray());
            contents = Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0");
        }
        return new PdfPKCS7(contents, signed.ToArray(), signature.Elements.GetName("/SubFilter"));
    }

    private long[]? ByteRange(string name)
    {
        var array = signatures.TryGetValue(name, out var signature) ? signature.Elements.GetArray("/ByteRange") : null;
        return array?.Elements.Select(item => (long)Convert.ToDouble(item.ToString(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    private void CollectSignatures(Sharp.PdfArray fields, string parentName, string? parentType)
    {
        foreach (var item in fields.Elements)
        {
            if (PdfObject.Resolve(item) is not Sharp.PdfDictionary field) continue;
            var partial = field.Elements.GetString("/T");
            var name = partial.Length == 0 ? parentName : parentName.Length == 0 ? partial : parentName + "." + partial;
            var type = field.Elements.ContainsKey("/FT") ? field.Elements.GetName("/FT") : parentType;
            if (type == "/Sig" && PdfObject.Resolve(field.Elements["/V"]) is Sharp.PdfDictionary value && !signatures.ContainsKey(name))
                signatures[name] = value;
            if (field.Elements.GetArray("/Kids") is { } kids)
                CollectSignatures(kids, name, type);
        }
    }
}

/// <summary>One signature's CMS (PKCS#7) data together with the document bytes it signs.</summary>
public class PdfPKCS7
{
    private readonly byte[]? contents;
    private readonly byte[] signedBytes;
    private readonly string subFilter;

    internal PdfPKCS7(byte[]? contents, byte[] signedBytes, string subFilter)
    {
        this.contents = contents;
        this.signedBytes = signedBytes;
        this.subFilter = subFilter;
    }

    /// <summary>
    /// Checks with BouncyCastle that every signer's signature is valid for its certificate in the CMS data
    /// and that the signed digest matches the signed byte ranges (detached CMS: adbe.pkcs7.detached,
    /// ETSI.CAdES.detached; or the SHA-1 digest inside the CMS: adbe.pkcs7.sha1). Certificate trust,
    /// revocation and time stamps are not checked; adbe.x509.rsa_sha1 signatures are not supported and fail.
    /// </summary>
    public bool VerifySignatureIntegrityAndAuthenticity()
    {
        if (contents is null || subFilter == "/adbe.x509.rsa_sha1") return false;
        try
        {
            // The hex string is padded with zeros after the CMS structure: only the first ASN.1 object is read.
            ContentInfo contentInfo;
            using (var input = new Asn1InputStream(contents))
                contentInfo = ContentInfo.GetInstance(input.ReadObject());
            CmsSignedData cms;
            if (subFilter == "/adbe.pkcs7.sha1")
            {
                cms = new CmsSignedData(contentInfo);
                var digest = DigestUtilities.CalculateDigest("SHA-1", signedBytes);
                if (cms.SignedContent is null) return false;
                using var signedDigest = new MemoryStream();
                cms.SignedContent.Write(signedDigest);
                if (!signedDigest.ToArray().AsSpan().SequenceEqual(digest)) return false;
            }
            else
            {
                cms = new CmsSignedData(new CmsProcessableByteArray(signedBytes), contentInfo);
            }
            var signers = cms.GetSignerInfos().GetSigners();
            if (signers.Count == 0) return false;
            var certificates = cms.GetCertificates();
            foreach (var signer in signers)
            {
                var certificate = certificates.EnumerateMatches(signer.SignerID).FirstOrDefault();
                if (certificate is null || !signer.Verify(certificate)) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Malformed CMS data or an unknown algorithm: the signature cannot be shown to be valid.
            return false;
        }
    }
}
