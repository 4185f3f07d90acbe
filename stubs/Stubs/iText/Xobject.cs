// Stand-in for iText 7 iText.Kernel.Pdf.Xobject (not served here): XObjects held as PdfSharpCore dictionaries of the document they belong to.
using Sharp = PdfSharpCore.Pdf;

namespace iText.Kernel.Pdf.Xobject;

public class PdfXObject
{
    internal readonly Sharp.PdfDictionary Dictionary;

    internal PdfXObject(Sharp.PdfDictionary dictionary) => Dictionary = dictionary;
}

/// <summary>A form XObject, made by PdfPage.CopyAsFormXObject.</summary>
public class PdfFormXObject : PdfXObject
{
    internal PdfFormXObject(Sharp.PdfDictionary dictionary) : base(dictionary) { }
}
