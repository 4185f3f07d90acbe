// Stand-in for DevExpress Office File API (DevExpress.XtraRichEdit, DevExpress.Office; not served
// here): a DOCX document server that reads, edits and saves with DocumentFormat.OpenXml. ExportToPdf
// is a plain stand-in for the renderer: the paragraphs' text laid out on PDF pages with PdfSharpCore.
using DevExpress.XtraRichEdit.API.Native;
using WP = DocumentFormat.OpenXml.Packaging;

namespace DevExpress.Office
{
    /// <summary>Measurement unit of Document's sizes (Section.Page, Section.Margins, shapes, images).</summary>
    public enum DocumentUnit
    {
        /// <summary>1/300 inch (the default).</summary>
        Document,
        /// <summary>1/72 inch.</summary>
        Point
    }
}

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat
    {
        /// <summary>DOCX (Office Open XML).</summary>
        OpenXml,
        /// <summary>Binary Word 97-2003; this stand-in can only open it when it is in fact a DOCX package.</summary>
        Doc
    }

    /// <summary>Loads a DOCX, exposes it as <see cref="API.Native.Document"/> for editing, saves it.</summary>
    public class RichEditDocumentServer : IDisposable
    {
        MemoryStream? _buffer;
        WP.WordprocessingDocument? _package;
        Document? _document;

        /// <summary>The loaded document.</summary>
        public Document Document => _document ?? throw new InvalidOperationException("RichEditDocumentServer: no document loaded.");

        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            Close();
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            buffer.Position = 0;
            try
            {
                _package = WP.WordprocessingDocument.Open(buffer, true);
            }
            catch (Exception ex) when (format == DocumentFormat.Doc)
            {
                buffer.Dispose();
                throw new NotSupportedException("Binary .doc files cannot be read here; only DOCX (Office Open XML) is supported.", ex);
            }
            _buffer = buffer;
            _document = new Document(_package);
        }

        public void SaveDocument(Stream stream, DocumentFormat format)
        {
            if (format != DocumentFormat.OpenXml) throw new NotSupportedException("Only DOCX (DocumentFormat.OpenXml) can be saved here.");
            var unit = Document.Unit;
            // Closing the package writes every change into the buffer; the package is then reopened
            // on a copy so the server stays usable.
            _package!.Dispose();
            var bytes = _buffer!.ToArray();
            stream.Write(bytes, 0, bytes.Length);
            _buffer.Dispose();
            _buffer = new MemoryStream();
            _buffer.Write(bytes, 0, bytes.Length);
            _buffer.Position = 0;
            _package = WP.WordprocessingDocument.Open(_buffer, true);
            _document = new Document(_package) { Unit = unit };
        }

        /// <summary>Stand-in for the renderer: writes the body paragraphs' plain text onto PDF pages
        /// (page size and margins of the first section); no images, tables or formatting.</summary>
        public void ExportToPdf(Stream stream) => DocxTextPdfWriter.Write(Document, stream);

        void Close()
        {
            _package?.Dispose();
            _buffer?.Dispose();
            _package = null;
            _buffer = null;
            _document = null;
        }

        public void Dispose() => Close();
    }
}
