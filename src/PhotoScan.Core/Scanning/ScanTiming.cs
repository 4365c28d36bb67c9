/*
 * Holds what a scan analysed and derives per-item averages from the busy totals, each returning
 * zero when its count is zero, so Describe never divides by zero; Describe prints both wall clocks
 * as hh:mm:ss beside those averages.
 */
namespace PhotoScan.Core.Scanning;

/// The accumulated cost of everything a scan analysed.
/// Two busy measures, deliberately: <see cref="VideoBusy"/> counts the summed per-frame time of every
/// sampled frame (parallel frames both count, so dividing by frames gives a clean per-frame cost),
/// while <see cref="VideoWall"/> is the wall clock of the whole video stage (what actually elapsed).
public sealed record ScanTiming(int PhotosAnalysed, TimeSpan PhotoBusy, TimeSpan PhotoWall,
    int VideosAnalysed, TimeSpan VideoBusy, TimeSpan VideoWall, int FramesAnalysed)
{
    public double SecondsPerPhoto => PhotosAnalysed == 0 ? 0 : PhotoBusy.TotalSeconds / PhotosAnalysed;
    /// <summary>
    /// Uses VideoBusy, the summed frame time, so 3 videos whose frames took 90 s in total give 30 s
    /// each, however many frames ran in parallel.
    /// </summary>
    public double SecondsPerVideo => VideosAnalysed == 0 ? 0 : VideoBusy.TotalSeconds / VideosAnalysed;
    public double SecondsPerFrame => FramesAnalysed == 0 ? 0 : VideoBusy.TotalSeconds / FramesAnalysed;

    public string Describe() =>
        $"photos {PhotosAnalysed:N0}: wall {PhotoWall:hh\\:mm\\:ss}, " +
        $"{SecondsPerPhoto:F1} s each (per worker) | " +
        $"videos {VideosAnalysed:N0}: wall {VideoWall:hh\\:mm\\:ss}, " +
        $"{SecondsPerVideo:F1} s each (per worker), {FramesAnalysed:N0} frames, " +
        $"{SecondsPerFrame:F1} s per frame";
}
