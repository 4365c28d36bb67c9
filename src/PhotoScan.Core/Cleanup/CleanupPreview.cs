/*
 * Records carrying cleanup from preview through progress to outcome; the preview derives photo and
 * video counts and byte sums from its items.
 */
namespace PhotoScan.Core.Cleanup;

/// <summary>What cleanup would change, worked out before anything moves.</summary>
public sealed record CleanupPreview(
    IReadOnlyList<CleanupItem> Items,
    IReadOnlyList<CleanupSkip> Skipped,
    int EmptyEvents,
    int EventsWithObjects)
{
    /// <summary>
    /// Kind matches case-sensitively, so items of any other Kind fall in neither count nor byte
    /// sum.
    /// </summary>
    public int PhotoCount => Items.Count(i => i.Kind == "Photo");
    public int VideoCount => Items.Count(i => i.Kind == "Video");
    public long PhotoBytes => Items.Where(i => i.Kind == "Photo").Sum(i => i.SizeBytes);
    public long VideoBytes => Items.Where(i => i.Kind == "Video").Sum(i => i.SizeBytes);
}

public sealed record CleanupProgress(int Done, int Total, string Current);

public sealed record CleanupResult(
    int Moved,
    int Failed,
    long BytesMoved,
    IReadOnlyList<string> Problems,
    bool Cancelled,
    string LogPath);
