// Stand-in for iText 7 iText.IO.Image (not served here): image bytes with their pixel size (read with ImageSharp); PdfSharpCore embeds them when drawn.
namespace iText.IO.Image;

public class ImageData
{
    internal readonly byte[] Bytes;
    private readonly int width, height;

    internal ImageData(byte[] bytes, int width, int height)
    {
        Bytes = bytes;
        this.width = width;
        this.height = height;
    }

    /// <summary>Width in pixels.</summary>
    public float GetWidth() => width;

    /// <summary>Height in pixels.</summary>
    public float GetHeight() => height;
}

public static class ImageDataFactory
{
    /// <summary>Reads any image ImageSharp recognizes (PNG, JPEG, GIF, BMP, TIFF, WebP ...); throws when the bytes are not one.</summary>
    public static ImageData Create(byte[] bytes)
    {
        var info = SixLabors.ImageSharp.Image.Identify(bytes)
            ?? throw new ArgumentException("The image format cannot be recognized.", nameof(bytes));
        return new ImageData(bytes, info.Width, info.Height);
    }
}
