/*
 * Defines a results grid row, the results-query filter and a scanned-folder summary as records; a
 * row's record equality compares its Detections list by reference, not element by element.
 */
using PhotoScan.Core.Detection;

namespace PhotoScan.Core.Catalog;

/// <summary>One row of the results grid: a file plus its parsed detections.</summary>
public sealed record ResultRow(
    long FileId,
    string FolderPath,
    string RelPath,
    string FullPath,
    string Sha256,
    string? TakenAt,
    string Kind,
    IReadOnlyList<DetectionResult> Detections)
{
    /// <summary>
    /// Drops the folder part of RelPath, so "a/b/img.jpg" yields "img.jpg".
    /// </summary>
    public string FileName => Path.GetFileName(RelPath);
}

/// <summary>Filters applied to the results query. All null = everything.</summary>
public sealed record ResultFilter(
    string? Tag = null,
    long? FolderId = null,
    string? FromDate = null,
    string? ToDate = null,
    string? Source = null);

public sealed record FolderInfo(long Id, string Path, string? LastScanUtc, int FilesScanned,
    int FilesWithFindings, string Source = "TrailCam");
