/*
 * Data passed between the sorter's preview, run and undo steps: the planned moves, the count left
 * in place, and the outcome of a run.
 */
namespace PhotoScan.Core.Sorting;

/// <summary>One file the sorter wants to move: where it is now and where it should go.</summary>
public sealed record SortItem(long FileId, string FullPath, string FromRel, string ToRel, string Tag, long SizeBytes, string ModifiedUtc);

/// <summary>What a folder's phone files would become. AlreadySorted were already the right shape and are left alone.</summary>
public sealed record SortPreview(IReadOnlyList<SortItem> Items, int AlreadySorted)
{
    public int Count(string tag) => Items.Count(i => i.Tag == tag);
    /// <summary>
    /// Total size of all planned moves; zero when the preview is empty.
    /// </summary>
    public long Bytes => Items.Sum(i => i.SizeBytes);
}

public sealed record SortResult(int Moved, int Failed, IReadOnlyList<string> Problems, string LogPath, bool Cancelled);
