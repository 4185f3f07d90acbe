// Stand-in for iText 7 iText.Kernel.Pdf documents (not served here): PdfReader, PdfWriter, PdfDocument, PdfPage, PdfDocumentInfo, PdfCatalog, handing on to PdfSharpCore (open, edit, save) and PdfPig (text).
using System.Text;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using Sharp = PdfSharpCore.Pdf;
using SharpIO = PdfSharpCore.Pdf.IO;

namespace iText.Kernel.Pdf;

/// <summary>The source of a PDF: its bytes are read at once.</summary>
public class PdfReader : IDisposable
{
    private readonly Stream source;
    internal readonly byte[] Bytes;

    public PdfReader(Stream stream)
    {
        source = stream;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        Bytes = copy.ToArray();
    }

    internal void Close() => source.Dispose();

    public void Dispose() => Close();
}

/// <summary>The target of a PDF: the document is written to the stream when it is closed.</summary>
public class PdfWriter : IDisposable
{
    internal readonly Stream Output;

    public PdfWriter(Stream stream) => Output = stream;

    internal void Close() => Output.Dispose();

    public void Dispose() => Close();
}

/// <summary>
/// A PDF document: read from a PdfReader, written to a PdfWriter, or both (read, edit, save).
/// Page content drawn with PdfCanvas is added when the document is closed.
/// </summary>
public class PdfDocument : IDisposable
{
    internal readonly Sharp.PdfDocument Doc;
    /// <summary>The bytes the document was read from, or null for a new document.</summary>
    internal readonly byte[]? SourceBytes;
    private readonly PdfReader? reader;
    private readonly PdfWriter? writer;
    private readonly Dictionary<Sharp.PdfPage, PdfPage> pages = new();
    private readonly List<PdfCanvas> canvases = [];
    private readonly Dictionary<ImageData, Sharp.Advanced.PdfImage> images = new();
    private UglyToad.PdfPig.PdfDocument? textDocument;
    private Sharp.PdfDocument? importSource;
    private bool closed;

    public PdfDocument(PdfReader reader) : this(reader, null) { }

    public PdfDocument(PdfWriter writer)
    {
        this.writer = writer;
        Doc = new Sharp.PdfDocument();
    }

    public PdfDocument(PdfReader reader, PdfWriter? writer)
    {
        this.reader = reader;
        this.writer = writer;
        SourceBytes = reader.Bytes;
        // A document that is only read is opened for import: it reads the same and its pages can be copied.
        Doc = SharpIO.PdfReader.Open(new MemoryStream(reader.Bytes),
            writer is null ? SharpIO.PdfDocumentOpenMode.Import : SharpIO.PdfDocumentOpenMode.Modify);
    }

    public int GetNumberOfPages() => Doc.PageCount;

    /// <summary>The page with the given 1-based number.</summary>
    public PdfPage GetPage(int pageNum)
    {
        if (pageNum < 1 || pageNum > Doc.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageNum), $"Requested page number {pageNum} is out of bounds.");
        return Wrap(Doc.Pages[pageNum - 1], hadContent: true);
    }

    /// <summary>Adds an empty page of the given size at the end.</summary>
    public PdfPage AddNewPage(PageSize pageSize)
    {
        var page = Doc.AddPage();
        page.Elements.SetRectangle("/MediaBox", new Sharp.PdfRectangle(
            new PdfSharpCore.Drawing.XPoint(pageSize.GetX(), pageSize.GetY()),
            new PdfSharpCore.Drawing.XPoint(pageSize.GetX() + pageSize.GetWidth(), pageSize.GetY() + pageSize.GetHeight())));
        return Wrap(page, hadContent: false);
    }

    public PdfDocumentInfo GetDocumentInfo() => new(Doc.Info);

    public PdfCatalog GetCatalog() => new(Doc.Internals.Catalog);

    /// <summary>Adds the drawn content, writes the document to the writer (if any) and releases it.</summary>
    public void Close()
    {
        if (closed) return;
        closed = true;
        try
        {
            if (writer is not null)
            {
                foreach (var canvas in canvases)
                    canvas.Page.AppendContent(canvas.GetContent());
                Doc.Save(writer.Output, false);
                writer.Close();
            }
        }
        finally
        {
            reader?.Close();
            textDocument?.Dispose();
            importSource?.Dispose();
            Doc.Dispose();
        }
    }

    public void Dispose() => Close();

    private PdfPage Wrap(Sharp.PdfPage page, bool hadContent)
    {
        if (!pages.TryGetValue(page, out var wrapper))
        {
            int number = 0;
            while (!ReferenceEquals(Doc.Pages[number], page)) number++;
            wrapper = new PdfPage(this, page, number + 1, hadContent && page.Elements.ContainsKey("/Contents"));
            pages[page] = wrapper;
        }
        return wrapper;
    }

    internal void AddCanvas(PdfCanvas canvas) => canvases.Add(canvas);

    /// <summary>The image as an image XObject of this document, made once per image.</summary>
    internal Sharp.Advanced.PdfImage GetImage(ImageData image)
    {
        if (!images.TryGetValue(image, out var pdfImage))
        {
            var bytes = image.Bytes;
            pdfImage = new Sharp.Advanced.PdfImage(Doc, PdfSharpCore.Drawing.XImage.FromStream(() => new MemoryStream(bytes)));
            if (pdfImage.Reference is null) Doc.Internals.AddObject(pdfImage);
            images[image] = pdfImage;
        }
        return pdfImage;
    }

    /// <summary>PdfPig's view of the source bytes, for text and image positions.</summary>
    internal UglyToad.PdfPig.PdfDocument GetTextDocument() =>
        textDocument ??= UglyToad.PdfPig.PdfDocument.Open(SourceBytes
            ?? throw new InvalidOperationException("Only a document read from a PdfReader can be parsed."));

    /// <summary>A PdfSharpCore copy of the source opened for page import.</summary>
    internal Sharp.PdfDocument GetImportSource() =>
        writer is null ? Doc : (importSource ??= SharpIO.PdfReader.Open(new MemoryStream(SourceBytes
            ?? throw new InvalidOperationException("Only a document read from a PdfReader can be copied.")), SharpIO.PdfDocumentOpenMode.Import));
}

/// <summary>One page of a PdfDocument.</summary>
public class PdfPage
{
    internal readonly PdfDocument Document;
    internal readonly Sharp.PdfPage Page;
    internal readonly int Number;
    /// <summary>Whether the page had content before this program drew on it; that content is then wrapped in q/Q.</summary>
    private readonly bool hadContent;
    private bool wrapped;
    internal bool IgnoreRotationForContent;

    internal PdfPage(PdfDocument document, Sharp.PdfPage page, int number, bool hadContent)
    {
        Document = document;
        Page = page;
        Number = number;
        this.hadContent = hadContent;
    }

    public PdfDictionary GetPdfObject() => new(Page);

    /// <summary>The media box.</summary>
    public Rectangle GetPageSize() => ToRectangle(Page.MediaBox);

    /// <summary>The media box as seen after the page's /Rotate: width and height swap for 90 and 270 degrees.</summary>
    public PageSize GetPageSizeWithRotation()
    {
        var box = GetPageSize();
        return Rotation is 90 or 270
            ? new PageSize(new Rectangle(box.GetY(), box.GetX(), box.GetHeight(), box.GetWidth()))
            : new PageSize(box);
    }

    /// <summary>When set, PdfCanvas coordinates are those of the page as displayed (after /Rotate).</summary>
    public PdfPage SetIgnorePageRotationForContent(bool ignorePageRotationForContent)
    {
        IgnoreRotationForContent = ignorePageRotationForContent;
        return this;
    }

    /// <summary>
    /// Copies this page's content and resources into <paramref name="toDocument"/> as a form XObject whose
    /// space is this page's user space, clipped to its crop box (the page's /Rotate is not applied).
    /// </summary>
    public PdfFormXObject CopyAsFormXObject(PdfDocument toDocument)
    {
        var target = toDocument.Doc;
        // PdfSharpCore copies a page and everything it uses only as a whole page; the copy is taken
        // out of the page tree again once its content and resources are in the form.
        var copy = target.AddPage(Document.GetImportSource().Pages[Number - 1], Sharp.AnnotationCopyingType.DoNotCopy);
        target.Pages.Remove(copy);
        using var content = new MemoryStream();
        foreach (var part in copy.Contents)
        {
            var bytes = part.Stream?.UnfilteredValue;
            if (bytes is null) continue;
            content.Write(bytes);
            content.WriteByte((byte)'\n');
        }
        var form = new Sharp.PdfDictionary(target);
        form.Elements.SetName("/Type", "/XObject");
        form.Elements.SetName("/Subtype", "/Form");
        form.Elements.SetRectangle("/BBox", Page.Elements.ContainsKey("/CropBox") ? Page.CropBox : Page.MediaBox);
        if (copy.Elements["/Resources"] is { } resources)
            form.Elements["/Resources"] = resources;
        form.CreateStream(content.ToArray());
        form.Stream.Zip();
        target.Internals.AddObject(form);
        return new PdfFormXObject(form);
    }

    /// <summary>The page's /Rotate, as 0, 90, 180 or 270.</summary>
    internal int Rotation => ((Page.Elements.GetInteger("/Rotate") % 360) + 360) % 360;

    /// <summary>Adds the XObject to the page resources under a new name and returns that name.</summary>
    internal string AddXObject(Sharp.PdfDictionary xObject)
    {
        var resources = Page.Resources;
        var xObjects = resources.Elements.GetDictionary("/XObject");
        if (xObjects is null)
        {
            xObjects = new Sharp.PdfDictionary(Document.Doc);
            resources.Elements["/XObject"] = xObjects;
        }
        int index = 0;
        string name;
        do name = "/ItX" + index++; while (xObjects.Elements.ContainsKey(name));
        xObjects.Elements.SetReference(name, xObject);
        return name;
    }

    /// <summary>Appends a content stream; the page's earlier content is first wrapped in q/Q so its state does not leak.</summary>
    internal void AppendContent(string operators)
    {
        var text = new StringBuilder();
        if (hadContent && !wrapped)
        {
            SetStream(Page.Contents.PrependContent(), "q\n");
            text.Append("Q\n");
            wrapped = true;
        }
        text.Append(operators);
        SetStream(Page.Contents.AppendContent(), text.ToString());
    }

    private static void SetStream(Sharp.Advanced.PdfContent content, string operators)
    {
        var bytes = Encoding.ASCII.GetBytes(operators);
        if (content.Stream is null) content.CreateStream(bytes);
        else content.Stream.Value = bytes;
    }

    private static Rectangle ToRectangle(Sharp.PdfRectangle box)
    {
        double x1 = Math.Min(box.X1, box.X2), y1 = Math.Min(box.Y1, box.Y2);
        return new Rectangle((float)x1, (float)y1, (float)Math.Abs(box.X2 - box.X1), (float)Math.Abs(box.Y2 - box.Y1));
    }
}

/// <summary>The document information dictionary (/Info).</summary>
public class PdfDocumentInfo
{
    private readonly Sharp.PdfDocumentInformation info;

    internal PdfDocumentInfo(Sharp.PdfDocumentInformation info) => this.info = info;

    public PdfDocumentInfo SetAuthor(string author) { info.Author = author; return this; }
    public PdfDocumentInfo SetCreator(string creator) { info.Creator = creator; return this; }
    public PdfDocumentInfo SetKeywords(string keywords) { info.Keywords = keywords; return this; }
    public PdfDocumentInfo SetSubject(string subject) { info.Subject = subject; return this; }
    public PdfDocumentInfo SetTitle(string title) { info.Title = title; return this; }

    /// <summary>Sets a custom entry; a null value removes it.</summary>
    public PdfDocumentInfo SetMoreInfo(string key, string? value)
    {
        if (value is null) info.Elements.Remove("/" + key);
        else info.Elements.SetString("/" + key, value);
        return this;
    }

    /// <summary>A custom entry, or null when it is not there.</summary>
    public string? GetMoreInfo(string key) =>
        info.Elements.ContainsKey("/" + key) ? info.Elements.GetString("/" + key) : null;
}

/// <summary>The document catalog (/Root).</summary>
public class PdfCatalog
{
    private readonly Sharp.PdfDictionary catalog;

    internal PdfCatalog(Sharp.PdfDictionary catalog) => this.catalog = catalog;

    public PdfDictionary GetPdfObject() => new(catalog);
}
