/*
 * Plans, performs and reverses the moves that put each phone-tagged catalog file under a top
 * folder named after its tag. Preview reads the catalog and builds the list of moves. Run takes
 * that list, checks each file against its scanned size and time, moves it, updates the catalog and
 * appends a MOVED line to a timestamped log. Undo replays a log backwards, and LatestLog finds the
 * newest log by its name. FreeName keeps both directions from overwriting an existing file.
 */
using System.Globalization;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Catalog;

namespace PhotoScan.Core.Sorting;

/// <summary>
/// Moves a photo folder's phone files into per-phone subfolders and re-points the catalog.
/// The log is the undo record: every MOVED line is reversible, even long after the event.
/// </summary>
public sealed class PhoneSorter
{
    private readonly CatalogRepository _repo;

    public PhoneSorter(CatalogRepository repo) => _repo = repo;

    /// <summary>What would happen. Phone files already under their own tag folder are counted, not listed.</summary>
    public SortPreview Preview(long folderId)
    {
        var items = new List<SortItem>();
        int already = 0;
        foreach (TaggedFile f in _repo.GetTaggedFiles(folderId))
        {
            if (!PhoneTags.All.Contains(f.Tag)) continue;        // tags that are not phones never move
            // A file lying directly in the root has no separator, so its first segment is its own
            // name; the separator check below keeps such a file from counting as sorted.
            string firstFolder = f.RelPath.Split('\\', '/')[0];
            if (f.RelPath.IndexOfAny(['\\', '/']) >= 0 && firstFolder.Equals(f.Tag, StringComparison.OrdinalIgnoreCase))
            { already++; continue; }                              // already as sorted as it gets
            if (RecycleBin(f.RelPath)) continue;                  // rescanned deleted copies stay put
            // The whole relative path goes under the tag folder, keeping subfolders: tag "Pixel"
            // with "DCIM\a.jpg" becomes "Pixel\DCIM\a.jpg".
            items.Add(new SortItem(f.FileId, f.FullPath, f.RelPath, Path.Combine(f.Tag, f.RelPath), f.Tag, f.SizeBytes, f.ModifiedUtc));
        }
        return new SortPreview(items, already);
    }

    private static bool RecycleBin(string rel) => Cleanup.RecycleBin.IsInBin(rel);

    /// <summary>
    /// Shared by the log name written in Run and the search pattern in LatestLog.
    /// </summary>
    public const string LogPrefix = "sort-";

    /// <summary>Moves what the preview said it would. Survives cancel (stops between files) and per-file errors, and logs each move right away, so an interrupted run has a complete log; safe to re-run, since files already moved no longer match.</summary>
    public SortResult Run(SortPreview preview, string logFolder, IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(logFolder);
        // The yyyyMMdd-HHmmss stamp makes name order match time order, which LatestLog relies on.
        string path = Path.Combine(logFolder, $"{LogPrefix}{DateTime.Now:yyyyMMdd-HHmmss}.log");
        var problems = new List<string>();
        int moved = 0, failed = 0;
        bool cancelled = false;
        // AutoFlush puts each MOVED line on disk as soon as it is written, so a crash or cancel
        // still leaves a log of every completed move.
        using var log = new StreamWriter(path, false) { AutoFlush = true };
        log.WriteLine($"# PhotoScan sort {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {preview.Items.Count} files. Lines: MOVED|fileId|root|fromRel|toRel");

        for (int i = 0; i < preview.Items.Count; i++)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            SortItem it = preview.Items[i];
            // Reported before item i is handled, so Done counts the files already processed.
            progress?.Report((i, preview.Items.Count));
            try
            {
                // The folder is not trusted: it may have been deleted and regrown with different files.
                var fi = new FileInfo(it.FullPath);
                if (!fi.Exists) { problems.Add($"{it.FromRel}: file not found"); failed++; continue; }
                // The check is a string comparison, so it only passes when the scan stored the
                // time in the same "O" round-trip format.
                if (fi.Length != it.SizeBytes || fi.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture) != it.ModifiedUtc)
                { problems.Add($"{it.FromRel}: changed since it was scanned, left alone"); failed++; continue; }

                // Root is FullPath minus the FromRel suffix: "D:\Photos\DCIM\a.jpg" with
                // "DCIM\a.jpg" gives "D:\Photos". This needs FullPath to end with FromRel.
                string root = it.FullPath[..^it.FromRel.Length].TrimEnd(Path.DirectorySeparatorChar);
                string target = FreeName(Path.Combine(root, it.ToRel));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(it.FullPath, target);
                // Taken from the real target because FreeName may have renamed it, e.g.
                // "Pixel\DCIM\a (2).jpg", and the catalog and log must hold that name.
                string toRel = Path.GetRelativePath(root, target);
                _repo.UpdateRelPath(it.FileId, toRel);
                log.WriteLine($"MOVED|{it.FileId}|{root}|{it.FromRel}|{toRel}");
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                problems.Add($"{it.FromRel}: {ex.Message}");
            }
        }
        // Sent even after a cancel, so the progress display always ends at the total.
        progress?.Report((preview.Items.Count, preview.Items.Count));
        return new SortResult(moved, failed, problems, path, cancelled);
    }

    /// <summary>Newest log in the folder, sort-*.log sorts chronologically by name.</summary>
    public static string? LatestLog(string logFolder)
    {
        if (!Directory.Exists(logFolder)) return null;
        // Logs renamed to .undone no longer match the pattern, so the newest log still waiting to
        // be undone comes first.
        return Directory.EnumerateFiles(logFolder, $"{LogPrefix}*.log")
            .OrderByDescending(p => p, StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>Reverses a log, newest move first. Files missing from disk are reported; the log is renamed .undone only when everything came back.</summary>
    public SortResult Undo(string logPath)
    {
        var problems = new List<string>();
        int moved = 0, failed = 0;
        // Reverse reads the whole log into memory and restores files in the opposite order to the
        // run.
        foreach (string line in File.ReadLines(logPath).Reverse())
        {
            string[] p = line.Split('|');
            // The header line also splits into five fields, but its first is not MOVED, so it is
            // skipped with any other line that does not fit.
            if (p.Length != 5 || p[0] != "MOVED") continue;
            try
            {
                // Root plus toRel is where Run left the file; root plus fromRel is where it came
                // from.
                string from = Path.Combine(p[2], p[4]);   // back to where the sorter put it
                string target = Path.Combine(p[2], p[3]);
                if (!File.Exists(from)) { problems.Add($"{p[4]}: file not found"); failed++; continue; }
                target = FreeName(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(from, target);
                // A non-numeric id throws FormatException and is counted as a failure by the catch
                // below.
                _repo.UpdateRelPath(long.Parse(p[1], CultureInfo.InvariantCulture), Path.GetRelativePath(p[2], target));
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
                failed++;
                problems.Add($"{p[4]}: {ex.Message}");
            }
        }
        // Any failure keeps the .log name so the undo can be found and tried again.
        if (failed == 0) File.Move(logPath, logPath + ".undone", overwrite: true);
        return new SortResult(moved, failed, problems, logPath, false);
    }

    /// <summary>x.jpg, x (2).jpg, ... Undo can bring back a name another file has since claimed.</summary>
    private static string FreeName(string path)
    {
        // Example: if "x.jpg" and "x (2).jpg" both exist, the loop returns "x (3).jpg".
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // The loop has no bound and stops at the first free name.
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
