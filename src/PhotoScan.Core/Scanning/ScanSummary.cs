namespace PhotoScan.Core.Scanning;

/// <summary>Final result of a scan run.</summary>
public sealed record ScanSummary(int Total, int Skipped, int Scanned, int WithFindings,
    int Errors, int VideosFound, IReadOnlyDictionary<string, int> TagCounts,
    TimeSpan Elapsed, bool Cancelled, int VideosScanned = 0,
    ScanTiming? Timing = null);
