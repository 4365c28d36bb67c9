/*
 * Turns image files into base64 JPEG data URIs the page can show. Thumbnails and frames are found
 * through ThumbnailMaker's paths, full photos by their own path, and zoom previews are built by
 * PreviewMaker.
 */
using System.Collections.Concurrent;
using PhotoScan.Core.Catalog;

namespace PhotoScan.App;

/// <summary>
/// Reads images off disk as data URIs the page can show.
/// </summary>
public sealed class ImageService
{
    /// <summary>
    /// Keyed by path alone, so isVideo does not take part. A null result is stored too, so a
    /// preview that fails returns null for the rest of the session.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _previews = new();

    /// <summary>
    /// An empty hash gives null without touching the disk.
    /// </summary>
    public string? Thumbnail(string thumbsFolder, string sha256)
        => string.IsNullOrEmpty(sha256)
            ? null
            : ReadAsDataUri(ThumbnailMaker.PathFor(thumbsFolder, sha256));

    public string? FullPhoto(string path) => ReadAsDataUri(path);

    public string? Frame(string framesFolder, string? name)
        => string.IsNullOrEmpty(name) ? null : ReadAsDataUri(ThumbnailMaker.FramePathFor(framesFolder, name));

    /// <summary>
    /// The zoom pane's picture: a photo, or a video's key frame, made by
    /// <see cref="PreviewMaker"/>. Remembered per path for the session.
    /// </summary>
    public string? Preview(string path, bool isVideo)
        => _previews.GetOrAdd(path, (Func<string, string?>)(p =>
        {
            var bytes = isVideo ? PreviewMaker.Video(p) : PreviewMaker.Photo(p);
            return bytes is null ? null : "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
        }));

    /// <summary>
    /// Missing, locked or unreadable files give null instead of an exception. The URI always claims
    /// JPEG, whatever the file holds.
    /// </summary>
    private static string? ReadAsDataUri(string path)
    {
        try
        {
            return File.Exists(path)
                ? "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(path))
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
