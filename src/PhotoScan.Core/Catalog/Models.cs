/*
 * Holds catalogue records for scanned files and the events that group them, and ranks an event's
 * stills. Each Still's BestScore feeds EventRow.Best, which breaks ties by putting stills whose
 * IsFrame is false first, then by ordinal RelPath. BestFor ranks the same way on one tag's score.
 * TotalPictures adds PhotoCount to the FramesAnalysed of members whose Kind is "Video", and a null
 * Members list counts as empty.
 */
namespace PhotoScan.Core.Catalog;

using PhotoScan.Core.Detection;

/// <summary>
/// A finding, flattened to an image join key. Shared by a photo row and by frames sampled from a
/// video, so an event's front image can come from either; <c>Kind</c> says which.
/// </summary>
public sealed partial record Still(
    long FileId,
    string Kind,
    string RelPath,
    string? Sha256,
    double? FrameSeconds,
    string? TakenAt,
    IReadOnlyList<DetectionResult> Detections)
{
    /// <summary>
    /// A still with no detections scores 0, so it sorts after any still with a positive score;
    /// detections scoring 0.4 and 0.9 give 0.9.
    /// </summary>
    public float BestScore => Detections.Count == 0 ? 0f : Detections.Max(d => d.Score);

    /// The image name: the hash alone, or the hash with the frame offset in milliseconds for a video frame.
    public string? ImageName => Sha256 is null ? null : FrameSeconds is null ? Sha256 : $"{Sha256}_{(int)Math.Round(FrameSeconds.Value * 1000)}";
}

/// A file in an event's timeline, with whether it produced any findings.
public sealed record EventMember(long FileId, string Kind, string RelPath, long SizeBytes, int? FramesAnalysed, bool HasFindings);

/// <summary>
/// An event: consecutive files grouped within one folder. The timeline may mix photos and videos.
/// </summary>
public sealed record EventRow(
    long EventId,
    long FolderId,
    string FolderPath,
    string EventKey,
    string StartedAt,
    int PhotoCount,
    int VideoCount,
    long? VideoFileId,
    string? VideoRelPath,
    IReadOnlyList<Still> Stills,
    IReadOnlyList<EventMember>? Members = null)
{
    /// All files in the event's timeline; empty when none were supplied.
    public IReadOnlyList<EventMember> Files => Members ?? Array.Empty<EventMember>();

    /// Frames analysed across the videos in the timeline.
    public int FramesFromVideo => Files.Where(m => m.Kind == "Video").Sum(m => m.FramesAnalysed ?? 0);

    /// Photos plus the frames analysed from videos.
    public int TotalPictures => PhotoCount + FramesFromVideo;

    /// "Best" ranks the captured stills ahead of the intermediate samples: two frames sometimes tie
    /// on score, and the photo a person shot should beat the frame the video cut there.
    public Still Best => Stills.OrderByDescending(s => s.BestScore).ThenBy(s => s.IsFrame ? 1 : 0).ThenBy(s => s.RelPath, StringComparer.Ordinal).First();

    /// <summary>
    /// Detections from every still are merged by tag and only the top score is kept, so tag "x" at
    /// 0.3 in one still and 0.7 in another maps to 0.7; with no detections the dictionary is empty.
    /// </summary>
    public IReadOnlyDictionary<string, float> TagScores =>
        Stills.SelectMany(s => s.Detections)
            .GroupBy(d => d.Tag)
            .ToDictionary(g => g.Key, g => g.Max(d => d.Score));

    /// <summary>
    /// Only stills holding the tag are ranked, by that tag's top score; First throws
    /// InvalidOperationException when none holds it, and without a RelPath tie-break, equal
    /// candidates keep their order in Stills.
    /// </summary>
    public Still BestFor(string tag) => Stills
        .Where(s => s.Detections.Any(d => d.Tag == tag))
        .OrderByDescending(s => s.Detections.Where(d => d.Tag == tag).Max(d => d.Score))
        .ThenBy(s => s.IsFrame ? 1 : 0)
        .First();
}
