// Stand-in for iText 7 iText.Kernel.Pdf.Canvas.Parser (+ .Data, .Listener) (not served here): PdfCanvasProcessor reports a page's text and images to an IEventListener, with the positions PdfPig reads.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public enum EventType
    {
        RENDER_TEXT,
        RENDER_IMAGE
    }

    /// <summary>
    /// Reads a page with PdfPig and sends the listener one RENDER_TEXT event per text-showing operator
    /// (Tj, TJ, ', "), in content order, then one RENDER_IMAGE event per image.
    /// </summary>
    public class PdfCanvasProcessor
    {
        private readonly IEventListener listener;

        public PdfCanvasProcessor(IEventListener eventListener) => listener = eventListener;

        public void ProcessPageContent(PdfPage page)
        {
            var textPage = page.Document.GetTextDocument().GetPage(page.Number);
            var toUserSpace = UserSpace(textPage);
            var supported = listener.GetSupportedEvents();
            if (supported is null || supported.Contains(EventType.RENDER_TEXT))
            {
                var run = new List<Letter>();
                foreach (var letter in textPage.Letters)
                {
                    if (run.Count > 0 && run[^1].TextSequence != letter.TextSequence)
                    {
                        listener.EventOccurred(TextRenderInfo.Of(run, toUserSpace), EventType.RENDER_TEXT);
                        run = [];
                    }
                    run.Add(letter);
                }
                if (run.Count > 0)
                    listener.EventOccurred(TextRenderInfo.Of(run, toUserSpace), EventType.RENDER_TEXT);
            }
            if (supported is null || supported.Contains(EventType.RENDER_IMAGE))
            {
                foreach (var image in textPage.GetImages())
                    listener.EventOccurred(new ImageRenderInfo(image.BoundingBox, toUserSpace), EventType.RENDER_IMAGE);
            }
        }

        /// <summary>
        /// PdfPig gives positions on the page as displayed: its /Rotate applied and the crop box's lower-left
        /// corner at (0, 0). This maps them back to the page's user space, where PdfCanvas draws.
        /// </summary>
        private static Func<PdfPoint, PdfPoint> UserSpace(Page textPage)
        {
            var box = textPage.CropBox.Bounds;
            double x = box.Left, y = box.Bottom, w = box.Width, h = box.Height;
            int rotation = ((textPage.Rotation.Value % 360) + 360) % 360;
            return rotation switch
            {
                90 => p => new PdfPoint(x + w - p.Y, y + p.X),
                180 => p => new PdfPoint(x + w - p.X, y + h - p.Y),
                270 => p => new PdfPoint(x + p.Y, y + h - p.X),
                _ => (Func<PdfPoint, PdfPoint>)(p => new PdfPoint(x + p.X, y + p.Y))
            };
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    public interface IEventData
    {
    }

    /// <summary>Text shown by one operator, or (from GetCharacterRenderInfos) one of its characters.</summary>
    public class TextRenderInfo : IEventData
    {
        private readonly IReadOnlyList<Glyph> glyphs;

        private TextRenderInfo(IReadOnlyList<Glyph> glyphs) => this.glyphs = glyphs;

        internal static TextRenderInfo Of(IEnumerable<Letter> letters, Func<PdfPoint, PdfPoint> toUserSpace) =>
            new(letters.Select(letter => Glyph.Of(letter, toUserSpace)).ToList());

        public string GetText() => string.Concat(glyphs.Select(glyph => glyph.Text));

        /// <summary>One TextRenderInfo per glyph shown.</summary>
        public IList<TextRenderInfo> GetCharacterRenderInfos() =>
            glyphs.Select(glyph => new TextRenderInfo([glyph])).ToList();

        /// <summary>The line at the font's ascent, from the start of the first glyph to the end of the last.</summary>
        public LineSegment GetAscentLine() => new(glyphs[0].AscentStart, glyphs[^1].AscentEnd);

        /// <summary>The line at the font's descent, from the start of the first glyph to the end of the last.</summary>
        public LineSegment GetDescentLine() => new(glyphs[0].DescentStart, glyphs[^1].DescentEnd);

        private sealed record Glyph(string Text, Vector AscentStart, Vector AscentEnd, Vector DescentStart, Vector DescentEnd)
        {
            /// <summary>
            /// The glyph's box from descent to ascent along its baseline (PdfPig's loose rectangle), or, when
            /// the font gives no ascent and descent, 0.2 and 0.8 of the point size below and above the baseline.
            /// </summary>
            public static Glyph Of(Letter letter, Func<PdfPoint, PdfPoint> toUserSpace)
            {
                Vector Point(PdfPoint point)
                {
                    var user = toUserSpace(point);
                    return new Vector((float)user.X, (float)user.Y, 1);
                }

                var loose = letter.GlyphRectangleLoose;
                if (loose.Height > 0)
                    return new Glyph(letter.Value, Point(loose.TopLeft), Point(loose.TopRight), Point(loose.BottomLeft), Point(loose.BottomRight));
                var size = letter.PointSize > 0 ? letter.PointSize : letter.FontSize;
                PdfPoint from = letter.StartBaseLine, to = letter.EndBaseLine;
                double dx = to.X - from.X, dy = to.Y - from.Y, length = Math.Sqrt(dx * dx + dy * dy);
                // The unit normal to the baseline points up from the text.
                double nx = length > 0 ? -dy / length : 0, ny = length > 0 ? dx / length : 1;
                Vector Shift(PdfPoint point, double by) => Point(new PdfPoint(point.X + nx * by, point.Y + ny * by));
                return new Glyph(letter.Value, Shift(from, 0.8 * size), Shift(to, 0.8 * size), Shift(from, -0.2 * size), Shift(to, -0.2 * size));
            }
        }
    }

    /// <summary>An image drawn on the page.</summary>
    public class ImageRenderInfo : IEventData
    {
        private readonly Matrix ctm;

        /// <summary>The matrix maps the image's unit square onto where PdfPig places it on the page.</summary>
        internal ImageRenderInfo(PdfRectangle bounds, Func<PdfPoint, PdfPoint> toUserSpace)
        {
            PdfPoint origin = toUserSpace(bounds.BottomLeft), right = toUserSpace(bounds.BottomRight), up = toUserSpace(bounds.TopLeft);
            ctm = new Matrix((float)(right.X - origin.X), (float)(right.Y - origin.Y),
                (float)(up.X - origin.X), (float)(up.Y - origin.Y), (float)origin.X, (float)origin.Y);
        }

        public Matrix GetImageCtm() => ctm;
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IEventListener
    {
        void EventOccurred(IEventData data, EventType type);

        ICollection<EventType> GetSupportedEvents();
    }
}
