/*
 * Copies the bytes into Skia, reads the stored orientation from the codec, and decodes to opaque
 * RGBA; when that fails, it decodes with alpha and flattens the result onto white. Only the 180°
 * origin and the two 90° origins are then applied, and mirrored origins come back as decoded.
 * Every path hands the caller a new bitmap that the caller must dispose.
 */
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// Decodes a still into one opaque RGBA bitmap at full resolution, turned upright according to
/// its EXIF orientation.
public static class ImageLoader
{
    public static SKBitmap Decode(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("The file is not a readable image.");
        var origin = codec.EncodedOrigin;
        // Formats that cannot decode straight to opaque go through DecodeWithAlpha instead.
        var head = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Opaque))
            ?? DecodeWithAlpha(codec)
            ?? throw new InvalidDataException("The image could not be decoded.");
        // A camera JPEG is stored rotated; only the pure rotations are applied.
        if (origin is not (SKEncodedOrigin.BottomRight or SKEncodedOrigin.RightTop or SKEncodedOrigin.LeftBottom))
            return head;
        // Rotate draws into a new bitmap, so the unrotated decode is disposed here.
        using (head)
            return Rotate(head, origin);
    }

    // Decodes with alpha, then flattens it onto white to get an opaque bitmap.
    private static SKBitmap? DecodeWithAlpha(SKCodec codec)
    {
        using var withAlpha = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (withAlpha is null) return null;
        var bitmap = new SKBitmap(new SKImageInfo(withAlpha.Width, withAlpha.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(bitmap);
        // Transparent areas become white once the premultiplied image is drawn over this fill.
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(withAlpha, 0, 0);
        return bitmap;
    }

    private static SKBitmap Rotate(SKBitmap src, SKEncodedOrigin origin)
    {
        // Every orientation but the 180° one swaps the output dimensions.
        var transposed = origin is not SKEncodedOrigin.BottomRight;
        // A 4000x3000 image stored RightTop yields a 3000x4000 result.
        var w = transposed ? src.Height : src.Width;
        var h = transposed ? src.Width : src.Height;
        var dst = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(dst);
        switch (origin)
        {
            case SKEncodedOrigin.BottomRight:
                canvas.Translate(dst.Width, dst.Height);
                canvas.RotateDegrees(180);
                break;
            case SKEncodedOrigin.RightTop:
                // Rotating 90° and then shifting by the width maps a source point (x, y) to (width
                // − y, x), so the source's top-left corner lands top-right.
                canvas.Translate(dst.Width, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.LeftBottom:
                // The opposite turn maps (x, y) to (y, height − x), putting the source's top-left
                // corner at bottom-left.
                canvas.Translate(0, dst.Height);
                canvas.RotateDegrees(-90);
                break;
        }
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }
}
