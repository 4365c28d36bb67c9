/*
 * Holds one progress snapshot of a running scan as a record, and derives Scanned and Remaining
 * from its own fields on each read.
 */
namespace PhotoScan.Core.Scanning;

/// <summary>Snapshot of scanning progress, safe to read while a scan is running.</summary>
public sealed record ScanProgress(int Total, int Processed, int Skipped, int WithFindings,
    int Errors, IReadOnlyDictionary<string, int> TagCounts, string Current, TimeSpan Elapsed,
    int VideosFound, bool Paused,
    int PhotosTotal = 0, int PhotosDone = 0, int VideosTotal = 0, int VideosDone = 0,
    string CurrentKind = "Photo")   // which queue the worker is on: "Photo" | "Video"
{
    /// <summary>Items actually scanned this run (excludes skipped ones).</summary>
    public int Scanned => Processed - Skipped;

    /// <summary>
    /// Estimated time remaining, computed from the rate of freshly scanned items. Null until there's a
    /// meaningful sample (a few items, a couple of seconds in). The remaining count is clamped at 0.
    /// </summary>
    public TimeSpan? Remaining
    {
        get
        {
            // Requiring at least three scanned items also keeps the division below from dividing
            // by zero.
            if (Scanned < 3 || Elapsed.TotalSeconds < 2.0)
                return null;
            // Skipped items count toward the remaining work but not toward the rate, e.g. 10s
            // elapsed over 5 scanned is 2s each, times 80 left of 100 total, gives 160s.
            return TimeSpan.FromSeconds(Elapsed.TotalSeconds / Scanned * Math.Max(0, Total - Processed));
        }
    }
}
