// Stand-in for iText 7 namespaces and types that the program's files import but never use (not served here):
// each holds one empty type, only so that those using directives resolve.
namespace iText.Kernel.Utils { public static class NamespaceAnchor { } }
namespace iText.Kernel.Pdf.Annot { public static class NamespaceAnchor { } }
namespace iText.Kernel.Pdf.Action { public static class NamespaceAnchor { } }
namespace iText.Kernel.Pdf.Canvas.Parser.ClipperLib { public static class NamespaceAnchor { } }
namespace iText.Kernel.Pdf.Colorspace { public class PdfShading { } }
namespace iText.Layout { public static class NamespaceAnchor { } }
namespace iText.Layout.Element { public static class NamespaceAnchor { } }
namespace iText.Layout.Properties { public static class NamespaceAnchor { } }
namespace iText.Layout.Renderer { public static class NamespaceAnchor { } }
namespace iText.Forms { public static class NamespaceAnchor { } }
namespace iText.Commons.Actions { public static class NamespaceAnchor { } }
namespace iText.Bouncycastle.X509 { public static class NamespaceAnchor { } }
namespace iText.IO.Util { public class IntHashtable { } }
namespace iText.Signatures { public class SignerProperties { } }
