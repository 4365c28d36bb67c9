namespace PhotoScan.Core.Cleanup;

/// <summary>
/// One file offered for cleanup. Carries everything the move plan and the undo manifest
/// need, so neither has to go back to the database for a path.
/// </summary>
/// <param name="FolderId">Used when spreading a capped selection across the library.</param>
/// <param name="EventKey">Used by the delete view's event cap.</param>
public sealed record CleanupItem(long FileId, string FullPath, string RelPath,
    string Kind, long SizeBytes, string ModifiedUtc, long FolderId = 0, string EventKey = "");

/// <summary>What was left out of a selection, and why.</summary>
public sealed record CleanupSkip(string EventKey, string Reason, int Files);
