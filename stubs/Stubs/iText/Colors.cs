// Stand-in for iText 7 iText.Kernel.Colors (not served here): RGB colours for the PdfCanvas stand-in.
namespace iText.Kernel.Colors;

/// <summary>A device RGB colour, components 0..1.</summary>
public class Color
{
    internal readonly float Red, Green, Blue;

    internal Color(float red, float green, float blue)
    {
        Red = red; Green = green; Blue = blue;
    }
}

public static class ColorConstants
{
    public static readonly Color BLACK = new(0, 0, 0);
}
