/*
 * Holds one scanned file's catalog entry as a positional record; the video fields default to null,
 * so constructors may omit them.
 */
namespace PhotoScan.Core.Catalog;

public sealed record FileRecord(
    string RelPath,
    long SizeBytes,
    string ModifiedUtc,
    string Sha256,
    string Kind,
    string? TakenAt,
    string Status,
    string? ModelKey,
    string? Error,
    // Video columns.
    string? EventKey = null,
    int? DurationMs = null,
    int? FramesAnalysed = null,
    string? OverlayTakenAt = null);
