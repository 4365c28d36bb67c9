/*
 * Defines records for index statistics, cleanup candidates and tagged files, plus a static helper
 * that renders 320-pixel-wide JPEG previews. Photo decodes the file's bytes directly. Video parses
 * the file, hands its stream to an external frame extractor and copies the first returned frame
 * into a bitmap. Both share one private encoder and turn the exception types they list into a null
 * result, so callers must handle null rather than catch.
 */
namespace PhotoScan.Core.Catalog;

/// <summary>
/// The live statistics over an index.
/// </summary>
public sealed record ScanStatistics(
    int PhotosTotal,
    int PhotosWithObjects,
    int PhotosWithoutObjects,
    int VideosTotal,
    int VideosWithObjects,
    int VideosWithoutObjects,
    int EventsTotal,
    int EventsWithObjects,
    int EventsEmpty,
    IReadOnlyDictionary<string, int> EventsPerTag,
    int RemovedPhotos,
    int RemovedVideos,
    int Errors,
    int NotScanned);

/// <summary>
/// One file of the cleanup list.
/// </summary>
public sealed record CleanupFile(
    long FileId,
    long FolderId,
    string FolderPath,
    string RelPath,
    string Kind,
    string? EventKey,
    long SizeBytes,
    string ModifiedUtc,
    string Status,
    string? ModelKey,
    bool HasFindings)
{
    /// <summary>
    /// The file's path on disk.
    /// </summary>
    public string FullPath => Path.Combine(FolderPath, RelPath);
}

/// <summary>
/// One file of a tag folder.
/// </summary>
public sealed record TaggedFile(
    long FileId,
    long FolderId,
    string FolderPath,
    string RelPath,
    string Tag,
    long SizeBytes,
    string ModifiedUtc)
{
    /// <summary>
    /// The file's path on disk.
    /// </summary>
    public string FullPath => Path.Combine(FolderPath, RelPath);
}

/// <summary>
/// Preview images rendered from the file, since it is the source.
/// </summary>
public static class PreviewMaker
{
    /// <summary>
    /// A photo as a small JPEG.
    /// </summary>
    public static byte[]? Photo(string path)
    {
        try
        {
            // The existence check returns null early. A file removed between this check and the
            // read still ends in the IOException branch below.
            if (!File.Exists(path)) { return null; }
            var image = Detection.ImageLoader.Decode(File.ReadAllBytes(path));
            // The finally block disposes the decoded bitmap whether or not encoding throws.
            try { return Encode(image); }
            finally { image?.Dispose(); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                        InvalidDataException or ArgumentException)
        {
            // Only the four listed exception types become null. Any other exception propagates to
            // the caller.
            return null;
        }
    }

    /// <summary>
    /// A video's first frame.
    /// </summary>
    public static byte[]? Video(string path)
    {
        try
        {
            if (!File.Exists(path)) { return null; }
            var folder = PhotoScan.Core.Video.FfmpegRunner.FindFolder();
            // Without a located tool folder there is no way to extract frames, so this returns
            // null before the video file is read.
            if (folder is null) { return null; }
            var stream = PhotoScan.Core.Video.AviVideo.Read(File.ReadAllBytes(path));
            // A zero or negative width or height would make an invalid bitmap and a division by
            // zero in Encode, so such streams return null.
            if (stream.Width <= 0 || stream.Height <= 0) { return null; }
            var runner = new PhotoScan.Core.Video.FfmpegRunner(folder);
            // The third argument is half the frame rate, rounded with .NET's default banker's
            // rounding. For example, 25 fps gives 12.5, which rounds to 12.
            var frames = runner.Frames(stream.AnnexB, stream.Fps, (int)System.Math.Round(stream.Fps / 2.0),
                stream.Width, stream.Height);
            if (frames.Count == 0) { return null; }
            // A frame is RGBA at the video's own size.
            var image = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(stream.Width, stream.Height,
                SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque));
            try
            {
                // The bytes are copied straight into the bitmap's pixel memory, so the first frame
                // is expected to hold width × height × 4 bytes. For example, a 640×480 frame is
                // 1,228,800 bytes.
                System.Runtime.InteropServices.Marshal.Copy(frames[0], 0, image.GetPixels(), frames[0].Length);
                return Encode(image);
            }
            finally { image?.Dispose(); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                    InvalidDataException or InvalidOperationException or TimeoutException)
        {
            return null;
        }
    }

    private static byte[] Encode(SkiaSharp.SKBitmap image)
    {
        const int Width = 320;
        // Height keeps the source aspect ratio, so 4000×3000 becomes 320×240. The Max guard stops
        // very wide images from reaching zero: 10000×4 rounds to 0 and becomes 1.
        var height = Math.Max(1, (int)Math.Round(image.Height * (double)Width / image.Width));
        using var scaled = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(Width, height,
            SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque));
        using (var canvas = new SkiaSharp.SKCanvas(scaled))
        using (var source = SkiaSharp.SKImage.FromBitmap(image))
        {
            // The whole source is stretched into the destination rectangle using linear filtering
            // with linear mipmaps.
            canvas.DrawImage(source, new SkiaSharp.SKRect(0, 0, Width, height),
                new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear));
        }
        // The JPEG quality is 80, and the image and encoded data are disposed after being copied
        // to the returned array.
        using var scaledImage = SkiaSharp.SKImage.FromBitmap(scaled);
        using var encoded = scaledImage.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80);
        return encoded.ToArray();
    }
}
