/*
 * Saves JPEGs named by content hash: Make scales an image to a fixed 320-pixel width at quality
 * 80, and SaveFull encodes a video frame at its own size at quality 92. Both skip all work when
 * the target file already exists. Both then pass the encoded bytes to WriteAtomically, which
 * writes a uniquely named partial file and renames it into place instead of writing the target
 * directly.
 */
namespace PhotoScan.Core.Catalog;

using SkiaSharp;

/// <summary>
/// Resizes an image to a small detail-grid JPEG under the catalog's Thumbs
/// folder, named by the file's content hash. Existing thumbnails are left
/// alone. For a video, pass a representative frame as the image.
/// </summary>
public static class ThumbnailMaker
{
    /// <summary>Thumbnail width in pixels; height follows the aspect ratio.</summary>
    public const int Width = 320;

    /// <summary>Full path of the thumbnail for a given content hash.</summary>
    public static string PathFor(string thumbsFolder, string sha256)
        => Path.Combine(thumbsFolder, sha256 + ".jpg");

    /// <summary>The path of a video frame's full-size saved image.</summary>
    public static string FramePathFor(string framesFolder, string name)
        => Path.Combine(framesFolder, name + ".jpg");

    /// <summary>
    /// Writes a video frame at its own size (up to its native resolution) under
    /// the catalog's Video frames folder, named by the video's content hash and
    /// the frame's index. Existing frames are left alone.
    /// </summary>
    public static void SaveFull(SKBitmap image, string folder, string name)
    {
        var path = FramePathFor(folder, name);
        // This check is only a fast path, since two threads can both pass it before either writes;
        // WriteAtomically handles that race.
        if (File.Exists(path)) return;
        using var copy = SKImage.FromBitmap(image);
        using var jpeg = copy.Encode(SKEncodedImageFormat.Jpeg, 92);
        WriteAtomically(path, jpeg);
    }

    // Writes via a partial file + atomic rename. The shared "Skipped (already in
    // catalog)" folder can ingest identical copies of one file in
    // parallel; two threads that both saw this hash as missing would otherwise
    // write the same destination directly and could replace or corrupt one
    // another's frames.
    private static void WriteAtomically(string path, SKData encoded)
    {
        // The GUID keeps each writer's partial file separate, for example "<hash>.jpg.<32 hex
        // digits>.partial", so concurrent writers never share a file.
        var temp = $"{path}.{Guid.NewGuid():N}.partial";
        using (var stream = File.Create(temp))
            encoded.SaveTo(stream);
        try
        {
            // With overwrite on, a second writer replaces the first's finished file instead of
            // failing; the catch covers a move that still fails while a finished file exists.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                                   && File.Exists(path))
        {
            // Another thread already wrote the finished file; discard ours.
            try { File.Delete(temp); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Saves the thumbnail if it does not already exist.</summary>
    public static void Make(SKBitmap image, string thumbsFolder, string name)
    {
        var path = PathFor(thumbsFolder, name);
        if (File.Exists(path)) return;

        // For a 4000x3000 image this gives round(3000 * 320 / 4000) = 240; Max keeps very wide
        // images from getting zero height.
        var height = Math.Max(1, (int)Math.Round(image.Height * (double)Width / image.Width));
        using var thumb = new SKBitmap(new SKImageInfo(Width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(thumb))
        using (var source = SKImage.FromBitmap(image))
            canvas.DrawImage(source,
                new SKRect(0, 0, Width, height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var jpeg = SKImage.FromBitmap(thumb).Encode(SKEncodedImageFormat.Jpeg, 80);
        WriteAtomically(path, jpeg);
    }
}
