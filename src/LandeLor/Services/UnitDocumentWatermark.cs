/*
 * Reads, checks, prepares and draws a unit document's watermark, which is either a short text or a
 * small image stored as Base64 in a JSON DTO. Deserialize turns blank input into null, and
 * Serialize runs Validate before writing. Validate checks the ranges and also changes the object:
 * it trims text watermarks and clears their image fields. PrepareImage shrinks an uploaded picture
 * into a PNG setting. Render validates again and draws the watermark, centered and rotated, onto a
 * transparent 1200x1200 PNG.
 */
using System.Text.Json;
using SkiaSharp;

namespace LandeLor.Services;

public static class UnitDocumentWatermark
{
    public static IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto Deserialize(string json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto>(json);

    public static string Serialize(IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto value)
    {
        if (value == null) return null;
        Validate(value);
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Returns the decoded image bytes for an image watermark and null for a text one, so Render
    /// can reuse them. Opacity must be 5–40 and Angle −45–45, both inclusive. Any Kind other than
    /// "text" or "image" is rejected.
    /// </summary>
    private static byte[] Validate(IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto value)
    { if (value.Opacity < 5 || value.Opacity > 40 || value.Angle < -45 || value.Angle > 45) throw new ArgumentException("Transparența watermark-ului trebuie să fie între 5 și 40%, iar unghiul între -45 și 45 de grade.");
      if (value.Kind == "text") { value.Text = (value.Text ?? "").Trim(); if (value.Text.Length == 0 || value.Text.Length > 120 || value.Text.Any(char.IsControl)) throw new ArgumentException("Completează textul watermark-ului (maximum 120 de caractere)."); value.ImageBase64 = null; value.FileName = null; return null; }
      if (value.Kind != "image" || string.IsNullOrWhiteSpace(value.ImageBase64) || value.ImageBase64.Length > 3_000_000) throw new ArgumentException("Încarcă o imagine validă pentru watermark.");
      byte[] bytes; try { bytes = Convert.FromBase64String(value.ImageBase64); } catch (FormatException) { throw new ArgumentException("Imaginea watermark-ului nu este validă."); }
      // SKCodec reads only the image header, so a picture larger than 1600 px on either side, or
      // one that cannot be decoded, is rejected before any full decode.
      using var data=SKData.CreateCopy(bytes);using var codec=SKCodec.Create(data);if(codec==null||codec.Info.Width<1||codec.Info.Height<1||codec.Info.Width>1600||codec.Info.Height>1600)throw new ArgumentException("Imaginea watermark-ului nu este validă sau este prea mare.");
      return bytes; }
    public static IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto PrepareImage(byte[] bytes, string fileName)
    {
        // The size, extension and 12000 px / 40-megapixel limits are checked before decoding. The
        // scale is never above 1, so small images are not enlarged. For example, 1800x1200 gives
        // 900/1800 = 0.5, which makes it 900x600.
        if(bytes.Length==0||bytes.Length>5*1024*1024||!new[]{".png",".jpg",".jpeg",".webp"}.Contains(Path.GetExtension(fileName).ToLowerInvariant()))throw new ArgumentException("Încarcă o imagine PNG, JPG sau WEBP de maximum 5 MB.");using var data=SKData.CreateCopy(bytes);using var codec=SKCodec.Create(data);if(codec==null||codec.Info.Width>12000||codec.Info.Height>12000||(long)codec.Info.Width*codec.Info.Height>40000000)throw new ArgumentException("Imaginea nu a putut fi prelucrată sau are o rezoluție prea mare.");using var source=SKBitmap.Decode(codec);if(source==null)throw new ArgumentException("Imaginea nu a putut fi prelucrată.");var scale=Math.Min(1f,900f/Math.Max(source.Width,source.Height));
        // Math.Max(1, …) keeps very thin images at least one pixel wide or high. For example,
        // 3000x2 is scaled by 0.3, and the height of 0.6 truncates to 0, so it becomes 1.
        using var resized=source.Resize(new SKImageInfo(Math.Max(1,(int)(source.Width*scale)),Math.Max(1,(int)(source.Height*scale))),SKFilterQuality.High);using var image=SKImage.FromBitmap(resized);using var output=image.Encode(SKEncodedImageFormat.Png,100);
        // Only the bare file name is kept, without any directory part. Validate then applies the
        // stored-image limits to the re-encoded PNG.
        var result=new IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto{Kind="image",Angle=0,FileName=Path.GetFileName(fileName),ImageBase64=Convert.ToBase64String(output.ToArray())};Validate(result);return result;
    }
    /// <summary>
    /// Moving the origin to the canvas center makes the rotation turn around the middle of the
    /// image, not its corner.
    /// </summary>
    public static byte[] Render(IxroNex.Models.DocumentManageement.UnitDocumentWatermarkDto value)
    { var bytes=Validate(value);using var bitmap=new SKBitmap(new SKImageInfo(1200,1200));using var canvas=new SKCanvas(bitmap);canvas.Clear(SKColors.Transparent);canvas.Translate(600,600);canvas.RotateDegrees(value.Angle);
      // The alpha comes from the opacity percentage. For example, opacity 40 gives 255*40/100 =
      // 102.
      using var paint=new SKPaint{IsAntialias=true,Color=new SKColor(71,85,105,(byte)(255*value.Opacity/100))};
      // Text starts at size 110 and shrinks so that its width fits in 1000 px. For example, a
      // measured width of 2000 scales it by 0.5 to 55. Drawing at the negative bounds midpoint
      // puts the text's center on the rotated origin.
      if(value.Kind=="text"){using var typeface=SKTypeface.FromFamilyName("Arial",SKFontStyle.Bold);paint.Typeface=typeface;paint.TextSize=110;paint.TextSize*=Math.Min(1,1000f/Math.Max(1,paint.MeasureText(value.Text)));var bounds=new SKRect();paint.MeasureText(value.Text,ref bounds);canvas.DrawText(value.Text,-bounds.MidX,-bounds.MidY,paint);}
      else{using var image=SKBitmap.Decode(bytes);var scale=Math.Min(950f/image.Width,950f/image.Height);paint.Color=SKColors.White.WithAlpha((byte)(255*value.Opacity/100));canvas.DrawBitmap(image,new SKRect(-image.Width*scale/2,-image.Height*scale/2,image.Width*scale/2,image.Height*scale/2),paint);}
      // Everything is encoded as PNG so the transparent background is kept.
      using var snapshot=SKImage.FromBitmap(bitmap);using var output=snapshot.Encode(SKEncodedImageFormat.Png,100);return output.ToArray();
    }
}
