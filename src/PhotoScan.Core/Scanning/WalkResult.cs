namespace PhotoScan.Core.Scanning;

/// <summary>A pre-walked list of photo and video scan items, handed to a resumed scan.</summary>
public sealed record WalkResult(List<ScanItem> Photos, List<ScanItem> Videos);
