/*
 * Decides which scanned trail-camera files go into the recycle folder, then moves them and logs
 * each run. One of three preview methods turns the repository's file rows into a CleanupPreview:
 * Preview applies the empty-group rules through VerifyGroup, while PreviewFiles and PreviewEvents
 * take the user's own picks as given. Run then takes that preview and asks the recycler about
 * every path root before anything moves. It re-checks each file's size and timestamp against the
 * catalog, moves it, and marks its row deleted. The repository and recycler passed to the
 * constructor are shared by every call.
 */
using PhotoScan.Core.Catalog;

namespace PhotoScan.Core.Cleanup;

/// <summary>
/// Part of the clean-up flow: move an empty trail-cam card's *confirmed*
/// files out of the way. Nature, vehicles and camera info on disk are never
/// touched — they're still on the card.
///
/// A file is moved only when its scan finished cleanly and recorded zero
/// findings (never delete anything that still needs a human
/// decision). Whole event groups qualify or not together: one empty picture in
/// a group of animal-filled ones means somebody's photos are in there, so the
/// group stays untouched (a modifier never acts on its own).
///
/// Takes the repository (data) and the recycler (filesystem) rather than
/// scanning for scan-folder roots itself, so it's testable without the UI.
/// </summary>
public sealed class EmptyCleanup
{
    private readonly CatalogRepository _repo;
    private readonly IRecycler _recycler;

    public EmptyCleanup(CatalogRepository repo, IRecycler recycler)
    {
        _repo = repo;
        _recycler = recycler;
    }

    /// <summary>
    /// What would be moved: a group qualifies when it has at least one present
    /// file, none of it yet recorded as deleted, none of its scans has findings,
    /// and none is missing/failed/stale in a way that makes "empty" unreliable.
    /// Restricted to one scan folder when <paramref name="folderId"/> is given.
    /// </summary>
    public CleanupPreview Preview(long? folderId, string photoModelKey, string videoModelKey)
    {
        var items = new List<CleanupItem>();
        var skipped = new List<CleanupSkip>();
        int groupsQualifying = 0;
        int groupsWithFindings = 0;

        // Rows are grouped by folder and event key together, so the same event key in two scan
        // folders forms two separate groups.
        foreach (var g in _repo.GetCleanupFiles(folderId).GroupBy(f => (f.FolderId, f.EventKey)))
        {
            var files = g.ToList();
            // Rows already marked Deleted drop out of every later check except the video check in
            // VerifyGroup, which looks at all rows of the group.
            var present = files.Where(f => f.Status != "Deleted").ToList();
            if (present.Count == 0) continue;           // every file already recycled: nothing to report

            // One file with findings keeps the whole group in place; the group counts toward
            // groupsWithFindings but never appears in the skipped list.
            if (present.Any(f => f.HasFindings))
            {
                // Contains animals/vehicles/GPS — fine, leave it untouched.
                groupsWithFindings++;
                continue;
            }

            var (_, eventKey) = g.Key;
            // VerifyGroup returns the first reason that applies, and the group is reported as
            // skipped with the number of its present files.
            var reason = VerifyGroup(eventKey, files, present, photoModelKey, videoModelKey);
            if (reason != null)
            {
                skipped.Add(new CleanupSkip(eventKey, reason, present.Count));
                continue;
            }

            groupsQualifying++;
            // Files within a group are listed in ordinal relative-path order; the groups
            // themselves follow the order of the repository rows.
            foreach (var f in present.OrderBy(f => f.RelPath, StringComparer.Ordinal))
                items.Add(new CleanupItem(f.FileId, f.FullPath, f.RelPath, f.Kind, f.SizeBytes,
                    f.ModifiedUtc, f.FolderId, eventKey));
        }

        return new CleanupPreview(items, skipped, groupsQualifying, groupsWithFindings);
    }

    /// <summary>
    /// Move an explicit set of photos to the recycle bin (the manual
    /// photo-review page). Unlike
    /// <see cref="Preview"/> there's no "empty" qualification: the user picked
    /// these individual photos. But the rule against deleting unchecked files holds in spirit —
    /// nothing moves without an explicit, contemporaneous human choice, and
    /// <see cref="Run"/> re-verifies every file is still exactly as scanned
    /// before touching it.
    /// </summary>
    public CleanupPreview PreviewFiles(IEnumerable<long> fileIds)
    {
        // Ids that match no row, or only a Deleted row, produce no item; repeated ids collapse in
        // the set.
        var wanted = new HashSet<long>(fileIds);
        var items = _repo.GetCleanupFiles(null)
            .Where(f => f.Status != "Deleted" && wanted.Contains(f.FileId))
            .Select(f => new CleanupItem(f.FileId, f.FullPath, f.RelPath, f.Kind, f.SizeBytes,
                f.ModifiedUtc, f.FolderId, f.EventKey))
            .ToList();
        // The batch count is the number of distinct folder/event pairs among the items found, so
        // three photos from two events give 2.
        int batches = items.Select(i => (i.FolderId, i.EventKey)).Distinct().Count();
        return new CleanupPreview(items, Array.Empty<CleanupSkip>(), batches, 0);
    }

    /// <summary>
    /// Move whole event batches to the recycle bin (split review). The
    /// split review works batch by batch, so unlike the old photo tile review
    /// the split unit IS the clean-up unit — no distinction between "group" and
    /// "file" left. Names, but unlike <see cref="Preview"/>, doesn't apply the
    /// "empty group" rules: the presenter already checked the batch qualifies.
    /// <see cref="Run"/> still re-verifies nothing changed since the scan.
    /// </summary>
    public CleanupPreview PreviewEvents(IEnumerable<(long FolderId, string EventKey)> events)
    {
        // Pairs match exactly under default tuple equality, so the event key must match with the
        // same letter case.
        var wanted = new HashSet<(long, string)>(events);
        var items = _repo.GetCleanupFiles(null)
            .Where(f => f.Status != "Deleted" && wanted.Contains((f.FolderId, f.EventKey)))
            .OrderBy(f => f.FolderId).ThenBy(f => f.RelPath, StringComparer.Ordinal)
            .Select(f => new CleanupItem(f.FileId, f.FullPath, f.RelPath, f.Kind, f.SizeBytes,
                f.ModifiedUtc, f.FolderId, f.EventKey))
            .ToList();
        // The group count is the number of distinct requested pairs, so a requested pair with no
        // present files still adds one.
        return new CleanupPreview(items, Array.Empty<CleanupSkip>(), wanted.Count, 0);
    }

    /// <summary>Move the previewed files into the recycle bin.</summary>
    public CleanupResult Run(CleanupPreview preview, string logFolder, IProgress<CleanupProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(logFolder);
        string logPath = Path.Combine(logFolder, $"cleanup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        var problems = new List<string>();
        int moved = 0;
        int skipped = 0;
        long bytes = 0;
        bool cancelled = false;

        // AutoFlush writes each line to disk at once, so the log holds every step up to any
        // exception that escapes Run.
        using var log = new StreamWriter(logPath, append: false) { AutoFlush = true };
        log.WriteLine($"PhotoScan clean-up {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {preview.Items.Count} files to move to the PhotoScan recycle bin");

        // Check every scanned root before touching anything: if one can't host
        // the bin, the whole run is refused rather than half-done.
        foreach (var root in preview.Items.Select(i => Path.GetPathRoot(i.FullPath) ?? "")
                                                .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The first item on each root stands in for all files on that root when the recycler
            // is asked.
            string sample = preview.Items.First(i => (Path.GetPathRoot(i.FullPath) ?? "")
                .Equals(root, StringComparison.OrdinalIgnoreCase)).FullPath;
            if (_recycler.CannotRecycle(sample) is { } why)
            {
                log.WriteLine("REFUSED: " + why);
                // A refusal returns zero counts with the reason as the only problem, and nothing
                // has been moved at that point.
                return new CleanupResult(0, 0, 0, new[] { why }, false, logPath);
            }
        }

        for (int i = 0; i < preview.Items.Count; i++)
        {
            // Cancellation is checked only between files, so a move that has started always
            // finishes; the remaining items are counted neither as moved nor as skipped.
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            var item = preview.Items[i];
            // The zero-based index is reported before the file is handled, so it reads as the
            // number of files done so far.
            progress?.Report(new CleanupProgress(i, preview.Items.Count, item.RelPath));

            try
            {
                var info = new FileInfo(item.FullPath);
                if (!info.Exists)
                {
                    // A file that is already missing is logged but counted neither as moved nor as
                    // a problem.
                    log.WriteLine("SKIPPED (already gone) " + item.FullPath);
                    continue;
                }
                // Re-verify it's exactly the file that was scanned and found
                // empty: if it changed since, it's no longer an "empty" card
                // file and gets re-examined next run instead of moved.
                bool unchanged = info.Length == item.SizeBytes
                    && info.LastWriteTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture) == item.ModifiedUtc;
                // The timestamp is compared as its round-trip "O" string, so it must equal the
                // stored ModifiedUtc text down to the sub-second ticks, and the length must match
                // byte for byte.
                if (!unchanged)
                {
                    skipped++;
                    problems.Add(item.RelPath + ": changed since it was scanned, left alone");
                    log.WriteLine("SKIPPED (changed since scan) " + item.FullPath);
                    continue;
                }

                // The row is marked deleted only after the move returns, so a move that throws
                // leaves the catalog row as it was.
                _recycler.Recycle(item.FullPath, item.RelPath);
                _repo.MarkDeleted(item.FileId);
                moved++;
                bytes += item.SizeBytes;
                log.WriteLine($"MOVED {item.Kind} {item.SizeBytes} bytes {item.FullPath}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
            {
                // Only the four listed exception types are caught here; any other exception leaves
                // Run, and an OperationCanceledException from the recycler counts as a problem,
                // not as a cancellation.
                skipped++;
                problems.Add(item.RelPath + ": " + ex.Message);
                log.WriteLine("FAILED " + item.FullPath + ": " + ex.Message);
            }
        }
        // The final report carries the full count and no path, even after a cancellation.
        progress?.Report(new CleanupProgress(preview.Items.Count, preview.Items.Count, null));

        log.WriteLine($"Done: {moved} moved ({bytes} bytes), {skipped} problems{(cancelled ? ", stopped by the user" : "")}");
        return new CleanupResult(moved, skipped, bytes, problems, cancelled, logPath);
    }

    /// <summary>Why this otherwise-empty group must stay untouched, or null if it can be cleaned up.</summary>
    private static string? VerifyGroup(string eventKey, List<CleanupFile> all, List<CleanupFile> present,
        string photoModelKey, string videoModelKey)
    {
        // No event key = scanned by an older build: grouping unknown, don't guess.
        if (eventKey.Length == 0) return "scan the folder again first (this scan is from an older version)";
        // Error is tested before the general not-Done check, so an unreadable picture gets its own
        // message instead of "not fully scanned".
        if (present.Any(f => f.Status == "Error")) return "a picture in it could not be read";
        if (present.Any(f => f.Status != "Done")) return "not fully scanned yet";
        // Video rows must carry the current video model key and every other kind the current photo
        // key; any mismatch blocks the whole group.
        if (present.Any(f => f.ModelKey != (f.Kind == "Video" ? videoModelKey : photoModelKey)))
            return "scanned with older settings; scan again first";
        // An .avi is one group for two scans (its teaser frame then its real
        // frames), so its group is only trustworthy once the video itself has
        // been analysed — otherwise "empty" might describe a mid-analysis state.
        if (eventKey.EndsWith(".avi", StringComparison.OrdinalIgnoreCase)
            && !all.Any(f => f.Kind == "Video" && f.Status != "Error"))
            return "its video has not been scanned";
        // Reaching this point means every present file is Done with current keys; for an .avi
        // group the video check uses all rows, so a Deleted video row that is not Error also
        // satisfies it.
        return null;
    }
}
