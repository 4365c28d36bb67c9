/*
 * For fits the image inside the target with one scale, rounds the resized size and centres it.
 * Render draws exactly that layout and ToImageBox inverts it, so a box can only be mapped back
 * with the Letterbox its input was rendered with.
 */
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// The image→model coordinate transformation the detector applies (aspect-preserving resize +
/// grey padding). Kept as a value so the detector's boxes can be mapped back onto the image it
/// was computed for.
public readonly record struct Letterbox(int Width, int Height, float Scale, int PadX, int PadY, int NewW, int NewH)
{
    public static Letterbox For(int width, int height, int size) => For(width, height, size, size);

    public static Letterbox For(int width, int height, int targetW, int targetH)
    {
        // For 4000x3000 into 1280x768 the scale is min(0.32, 0.256) = 0.256, giving 1024x768 with
        // PadX 128 and PadY 0.
        var scale = Math.Min(targetW / (float)width, targetH / (float)height);
        var newW = Math.Max(1, (int)MathF.Round(width * scale));
        var newH = Math.Max(1, (int)MathF.Round(height * scale));
        // Integer halving puts an odd leftover pixel on the right or bottom.
        return new Letterbox(targetW, targetH, scale, (targetW - newW) / 2, (targetH - newH) / 2, newW, newH);
    }

    /// Model-space cx,cy,w,h (centre form, 0..target px) → image-normalised x,y,w,h, clipped to
    /// the image.
    public RawBox ToImageBox(int classId, float score, float cx, float cy, float w, float h,
        int imageW, int imageH)
    {
        // Undo the resize: subtract the padding, divide by the scale, renormalise by image dims.
        var x0 = (cx - (w / 2f) - PadX) / Scale / imageW;
        var y0 = (cy - (h / 2f) - PadY) / Scale  / imageH;
        var x1 = (cx + (w / 2f) - PadX) / Scale / imageW;
        var y1 = (cy + (h / 2f) - PadY) / Scale / imageH;
        // With the layout above, cx 640 and w 256 give x0 = (384 / 0.256) / 4000 = 0.375 and x1 =
        // 0.625; clamping cuts off the parts of a box that reach into the padding.
        x0 = Math.Clamp(x0, 0, 1); y0 = Math.Clamp(y0, 0, 1);
        x1 = Math.Clamp(x1, 0, 1); y1 = Math.Clamp(y1, 0, 1);
        return new RawBox(classId, score, x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    /// Renders the letterboxed bitmap the detector is fed: the resized image centred on a
    /// 114-grey fill.
    public SKBitmap Render(SKBitmap source)
    {
        // The caller owns and disposes the returned bitmap.
        var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(114, 114, 114));
            using var srcImage = SKImage.FromBitmap(source);
            var dst = new SKRect(PadX, PadY, PadX + NewW, PadY + NewH);
            canvas.DrawImage(srcImage, dst, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint: null);
        }
        return bitmap;
    }
}
