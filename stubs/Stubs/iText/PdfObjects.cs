// Stand-in for iText 7 iText.Kernel.Pdf object model (not served here): PdfObject, PdfDictionary, PdfArray, PdfString, PdfName as views over PdfSharpCore's objects.
using Sharp = PdfSharpCore.Pdf;

namespace iText.Kernel.Pdf;

/// <summary>A PDF object read through PdfSharpCore; indirect references are resolved on access.</summary>
public class PdfObject
{
    internal readonly Sharp.PdfItem Item;

    internal PdfObject(Sharp.PdfItem item) => Item = item;

    internal static Sharp.PdfItem? Resolve(Sharp.PdfItem? item) =>
        item is Sharp.Advanced.PdfReference reference ? reference.Value : item;

    internal static PdfObject? Wrap(Sharp.PdfItem? item) => Resolve(item) switch
    {
        null => null,
        Sharp.PdfDictionary dictionary => new PdfDictionary(dictionary),
        Sharp.PdfArray array => new PdfArray(array),
        Sharp.PdfString text => new PdfString(text),
        Sharp.PdfName name => new PdfName(name.Value.TrimStart('/')),
        var other => new PdfObject(other)
    };

    public override string ToString() => Item.ToString() ?? "";
}

/// <summary>A PDF name such as /Annots; compared by its text.</summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    public static readonly PdfName A = new("A");
    public static readonly PdfName AA = new("AA");
    public static readonly PdfName Annots = new("Annots");
    public static readonly PdfName JavaScript = new("JavaScript");
    public static readonly PdfName JS = new("JS");
    public static readonly PdfName Kids = new("Kids");
    public static readonly PdfName Metadata = new("Metadata");
    public static readonly PdfName Names = new("Names");
    public static readonly PdfName OpenAction = new("OpenAction");

    private readonly string value;

    internal PdfName(string name) : base(new Sharp.PdfName("/" + name)) => value = name;

    /// <summary>The key as PdfSharpCore spells it, with the leading slash.</summary>
    internal string Key => "/" + value;

    public bool Equals(PdfName? other) => other is not null && other.value == value;
    public override bool Equals(object? obj) => obj is PdfName other && Equals(other);
    public override int GetHashCode() => value.GetHashCode();
    public override string ToString() => Key;
}

/// <summary>A PDF string; ToString gives its decoded text.</summary>
public sealed class PdfString : PdfObject
{
    internal PdfString(Sharp.PdfString text) : base(text) { }

    public override string ToString() => ((Sharp.PdfString)Item).Value;
}

/// <summary>A PDF array.</summary>
public sealed class PdfArray : PdfObject
{
    internal PdfArray(Sharp.PdfArray array) : base(array) { }

    private Sharp.PdfArray Array => (Sharp.PdfArray)Item;

    public int Size() => Array.Elements.Count;

    internal PdfObject? Get(int index) => Wrap(Array.Elements[index]);

    public PdfDictionary? GetAsDictionary(int index) => Get(index) as PdfDictionary;

    public PdfString? GetAsString(int index) => Get(index) as PdfString;
}

/// <summary>A PDF dictionary (or the dictionary of a stream).</summary>
public sealed class PdfDictionary : PdfObject
{
    internal PdfDictionary(Sharp.PdfDictionary dictionary) : base(dictionary) { }

    internal Sharp.PdfDictionary Dictionary => (Sharp.PdfDictionary)Item;

    /// <summary>Two views of one PDF dictionary are equal, as iText hands out one object per dictionary.</summary>
    public override bool Equals(object? obj) => obj is PdfDictionary other && ReferenceEquals(other.Item, Item);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Item);

    public PdfObject? Get(PdfName key) => Wrap(Dictionary.Elements[key.Key]);

    public PdfArray? GetAsArray(PdfName key) => Get(key) as PdfArray;

    public PdfDictionary? GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

    public PdfString? GetAsString(PdfName key) => Get(key) as PdfString;

    public ICollection<PdfName> KeySet() =>
        Dictionary.Elements.Keys.Select(key => new PdfName(key.TrimStart('/'))).ToList();

    /// <summary>Removes the entry and returns its former value, or null when there was none.</summary>
    public PdfObject? Remove(PdfName key)
    {
        var old = Get(key);
        Dictionary.Elements.Remove(key.Key);
        return old;
    }
}
