/*
 * Reads and writes the SQLite photo catalog, giving each call its own connection from the
 * CatalogDb. The scanner side registers folders, compares stored file states with what is on disk,
 * and upserts each file's row together with its detections. It also drops rows for files that are
 * gone and writes event keys. The read side returns single files or filtered result lists. It
 * rebuilds events in memory by grouping Done file rows on (FolderId, EventKey) and attaching
 * detections grouped into stills; the event list, event detail and statistics all use that same
 * step. Management calls clear a folder and its cached images, list files for cleanup, mark rows
 * deleted, and repoint renamed files.
 */
using Microsoft.Data.Sqlite;
using PhotoScan.Core.Detection;

namespace PhotoScan.Core.Catalog;

/// <summary>
/// The query layer over the catalog — everything the scanner writes and the UI reads.
/// One short-lived connection per call.
/// </summary>
public sealed class CatalogRepository(CatalogDb db)
{
    /// <summary>
    /// Hands callers the same CatalogDb the repository opens its connections from.
    /// </summary>
    public CatalogDb Db => db;

    // ---------- writing (scanner) ----------

    public long EnsureFolder(string path, string? source = null)
    {
        // Returns the row id for `path`, inserting the folder if it is new; when no source is
        // given a new folder gets 'TrailCam' and an existing one keeps its stored Source.
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        // COALESCE so re-scanning without a Source (a plain local camera folder) doesn't clobber it.
        cmd.CommandText = "INSERT INTO ScanFolders (Path, Source) VALUES ($p, COALESCE($s, 'TrailCam')) " +
                          "ON CONFLICT(Path) DO UPDATE SET Source = COALESCE($s, Source)";
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$s", source ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        // The upsert returns nothing, so the id is read back by path on the same command, reusing
        // the still-bound $p.
        cmd.CommandText = "SELECT Id FROM ScanFolders WHERE Path = $p";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Stores the scan time as a round-trip ISO 8601 string, so stored times sort in time order as
    /// plain text.
    /// </summary>
    public void MarkFolderScanned(long folderId, DateTime utc)
    {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE ScanFolders SET LastScanUtc = $t WHERE Id = $id";
        cmd.Parameters.AddWithValue("$t", utc.ToString("O"));
        cmd.Parameters.AddWithValue("$id", folderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>RelPath → current state, for skipping unchanged files, re-scanning only what
    /// changed and sweeping away rows for files that have gone.</summary>
    public Dictionary<string, FileState> GetFileStates(long folderId)
    {
        // Keys are compared ignoring case, so relative paths that differ only by case map to one
        // entry and the later row read wins.
        var map = new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, RelPath, SizeBytes, ModifiedUtc, Status, ModelKey " +
                          "FROM Files WHERE FolderId = $f";
        cmd.Parameters.AddWithValue("$f", folderId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // ModelKey can be null and is mapped to a null string; SizeBytes, ModifiedUtc and
            // Status are read as non-null.
            map[rd.GetString(1)] = new FileState(rd.GetInt64(0), rd.GetInt64(2), rd.GetString(3),
                rd.GetString(4), rd.IsDBNull(5) ? null : rd.GetString(5));
        }
        return map;
    }

    /// <summary>
    /// Upserts one file's row and replaces its findings wholesale (so re-scanning stays idempotent),
    /// all in one transaction. A null event key or overlay time keeps the one already stored.
    /// </summary>
    public void SaveResult(long folderId, FileRecord file, IReadOnlyList<DetectionResult> findings)
    {
        // Runs the upsert, the delete of old detections and the inserts of new ones in one
        // transaction, so a failure part way leaves the previous findings in place.
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        long fileId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // RETURNING Id yields the row's id both on insert and on the conflict update, so a
            // re-scan reuses the existing id and detections stay attached to it.
            cmd.CommandText = """
                INSERT INTO Files (FolderId, RelPath, SizeBytes, ModifiedUtc, Sha256, Kind, TakenAt, Status, ModelKey, ScannedUtc, Error,
                                   EventKey, DurationMs, FramesAnalysed, OverlayTakenAt)
                VALUES ($f, $rel, $size, $mod, $sha, $kind, $taken, $status, $key, $now, $err, $event, $dur, $frames, $overlay)
                ON CONFLICT(FolderId, RelPath) DO UPDATE SET
                    SizeBytes = excluded.SizeBytes, ModifiedUtc = excluded.ModifiedUtc, Sha256 = excluded.Sha256,
                    Kind = excluded.Kind, TakenAt = excluded.TakenAt, Status = excluded.Status,
                    ModelKey = excluded.ModelKey, ScannedUtc = excluded.ScannedUtc, Error = excluded.Error,
                    EventKey = COALESCE(excluded.EventKey, Files.EventKey), DurationMs = excluded.DurationMs,
                    FramesAnalysed = excluded.FramesAnalysed, OverlayTakenAt = COALESCE(excluded.OverlayTakenAt, Files.OverlayTakenAt)
                RETURNING Id
                """;
            cmd.Parameters.AddWithValue("$f", folderId);
            cmd.Parameters.AddWithValue("$rel", file.RelPath);
            cmd.Parameters.AddWithValue("$size", file.SizeBytes);
            // ModifiedUtc is stored exactly as given and compared later against GetFileStates
            // results to decide whether a file changed.
            cmd.Parameters.AddWithValue("$mod", file.ModifiedUtc);
            cmd.Parameters.AddWithValue("$sha", file.Sha256 ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$kind", file.Kind);
            cmd.Parameters.AddWithValue("$taken", file.TakenAt ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$status", file.Status);
            cmd.Parameters.AddWithValue("$key", file.ModelKey ?? (object)DBNull.Value);
            // ScannedUtc is always the current time, whatever the record carries.
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$err", file.Error ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$event", file.EventKey ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$dur", file.DurationMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$frames", file.FramesAnalysed ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$overlay", file.OverlayTakenAt ?? (object)DBNull.Value);
            fileId = Convert.ToInt64(cmd.ExecuteScalar());
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Old detections are cleared first, so saving the same file twice never duplicates
            // findings; an empty findings list leaves the file with none.
            cmd.CommandText = "DELETE FROM Detections WHERE FileId = $id";
            cmd.Parameters.AddWithValue("$id", fileId);
            cmd.ExecuteNonQuery();
        }

        // A new command per finding, all enlisted in the transaction; the command must have its
        // Transaction set or the insert would fail while the transaction is open.
        foreach (var f in findings)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO Detections (FileId, Tag, Label, Score, X, Y, W, H, Note, FrameSeconds)
                VALUES ($id, $tag, $label, $score, $x, $y, $w, $h, $note, $frame)
                """;
            cmd.Parameters.AddWithValue("$id", fileId);
            cmd.Parameters.AddWithValue("$tag", f.Tag);
            cmd.Parameters.AddWithValue("$label", f.Label);
            cmd.Parameters.AddWithValue("$score", f.Score);
            cmd.Parameters.AddWithValue("$x", f.X);
            cmd.Parameters.AddWithValue("$y", f.Y);
            cmd.Parameters.AddWithValue("$w", f.W);
            cmd.Parameters.AddWithValue("$h", f.H);
            cmd.Parameters.AddWithValue("$note", f.Note ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$frame", f.FrameSeconds ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // Nothing is visible to other connections until this commit; disposing without it rolls
        // the whole save back.
        tx.Commit();
    }

    /// <summary>
    /// Lists files with Status 'Error' in path order; a missing message is reported as 'unknown'.
    /// </summary>
    public List<(string relPath, string error)> GetErrors(long folderId)
    {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT RelPath, COALESCE(Error, 'unknown') FROM Files WHERE FolderId = $f AND Status = 'Error' ORDER BY RelPath";
        cmd.Parameters.AddWithValue("$f", folderId);
        var list = new List<(string, string)>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetString(0), rd.GetString(1)));
        return list;
    }

    /// <summary>Deletes DB rows for files no longer present in a rescan (deleted or renamed).
    /// RelPath identifies a file uniquely within its folder, so no extra key is needed.</summary>
    public void RemoveMissing(long folderId, IEnumerable<string> presentRelPaths)
    {
        // Any stored path not in this set is removed unless its row is marked Deleted. For
        // example, stored a.jpg, b.jpg (Deleted) and c.jpg against a present set of {a.jpg}
        // removes only c.jpg.
        var present = presentRelPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existing = GetFileStates(folderId)
            .Where(kv => !present.Contains(kv.Key) && kv.Value.Status != "Deleted")   // keep confirmed-deleted rows — they're the record
            .Select(kv => kv.Value.Id).ToList();
        // Returns before opening a connection when nothing is missing.
        if (existing.Count == 0) return;

        using var conn = db.Open();
        // All deletes share one transaction, so they commit together.
        using var tx = conn.BeginTransaction();
        foreach (var id in existing)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM Files WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---------- reading (UI) ----------

    /// <summary>Done files with at least one finding, optionally filtered by tag, folder and date,
    /// oldest first.</summary>
    public List<ResultRow> QueryResults(ResultFilter filter)
    {
        // The base conditions limit results to Done files with at least one detection; optional
        // filters are appended and joined with AND.
        var where = new List<string> { "f.Status = 'Done'", "EXISTS (SELECT 1 FROM Detections d WHERE d.FileId = f.Id)" };
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        // The tag test is a separate EXISTS, so a matching file still returns all its detections,
        // not only those with the tag.
        if (filter.Tag != null) { where.Add("EXISTS (SELECT 1 FROM Detections d WHERE d.FileId = f.Id AND d.Tag = $tag)"); cmd.Parameters.AddWithValue("$tag", filter.Tag); }
        if (filter.FolderId != null) { where.Add("f.FolderId = $folder"); cmd.Parameters.AddWithValue("$folder", filter.FolderId); }
        // Dates are compared as text against TakenAt, or ModifiedUtc when TakenAt is null;
        // FromDate is inclusive and ToDate exclusive, so the filter values must use the same text
        // format as the stored dates.
        if (!string.IsNullOrEmpty(filter.FromDate)) { where.Add("COALESCE(f.TakenAt, f.ModifiedUtc) >= $from"); cmd.Parameters.AddWithValue("$from", filter.FromDate); }
        if (!string.IsNullOrEmpty(filter.ToDate)) { where.Add("COALESCE(f.TakenAt, f.ModifiedUtc) < $to"); cmd.Parameters.AddWithValue("$to", filter.ToDate); }

        // Only fixed clause text is spliced into the SQL; every filter value travels as a
        // parameter.
        cmd.CommandText = $"""
            SELECT f.Id, s.Path, f.RelPath, f.Sha256, f.TakenAt, f.Kind
            FROM Files f JOIN ScanFolders s ON s.Id = f.FolderId
            WHERE {string.Join(" AND ", where)}
            ORDER BY COALESCE(f.TakenAt, f.ModifiedUtc), s.Path, f.RelPath
            """;

        // Load file rows first, read them all, then load detections — one reader at a time.
        var files = new List<(long id, string folder, string rel, string? sha, string? taken, string kind)>();
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
                files.Add((rd.GetInt64(0), rd.GetString(1), rd.GetString(2),
                    rd.IsDBNull(3) ? null : rd.GetString(3),
                    rd.IsDBNull(4) ? null : rd.GetString(4),
                    rd.GetString(5)));
        }

        // Detections are fetched on the same connection after the file reader has closed.
        var findings = LoadFindings(conn, files.Select(x => x.id));
        // FullPath joins the folder path and relative path; a file without findings gets an empty
        // list rather than null.
        return files.Select(x => new ResultRow(x.id, x.folder, x.rel, Path.Combine(x.folder, x.rel),
            x.sha, x.taken, x.kind, findings.TryGetValue(x.id, out var d) ? d : new List<DetectionResult>())).ToList();
    }

    /// <summary>
    /// Unlike QueryResults, this looks a file up by id whatever its Status or findings, and returns
    /// null for an unknown id.
    /// </summary>
    public ResultRow? GetResult(long fileId)
    {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT f.Id, s.Path, f.RelPath, f.Sha256, f.TakenAt, f.Kind
            FROM Files f JOIN ScanFolders s ON s.Id = f.FolderId WHERE f.Id = $id
            """;
        cmd.Parameters.AddWithValue("$id", fileId);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;
        var id = rd.GetInt64(0);
        var folder = rd.GetString(1);
        var rel = rd.GetString(2);
        var sha = rd.IsDBNull(3) ? null : rd.GetString(3);
        var taken = rd.IsDBNull(4) ? null : rd.GetString(4);
        var kind = rd.GetString(5);
        // The reader is closed before LoadFindings because that runs a second reader on this
        // connection.
        rd.Close();
        var findings = LoadFindings(conn, new[] { id });
        return new ResultRow(id, folder, rel, Path.Combine(folder, rel), sha, taken, kind,
            findings.TryGetValue(id, out var d) ? d : new List<DetectionResult>());
    }

    private static Dictionary<long, List<DetectionResult>> LoadFindings(SqliteConnection conn, IEnumerable<long> fileIds)
    {
        // Ids go into a set for fast lookup; duplicate ids collapse.
        var ids = fileIds.ToHashSet();
        var map = new Dictionary<long, List<DetectionResult>>();
        // No ids means no query and an empty map.
        if (ids.Count == 0) return map;
        using var cmd = conn.CreateCommand();
        // Reads the whole Detections table and keeps only rows of the requested files. Each list
        // ends up ordered by score descending, then by insertion id.
        cmd.CommandText = "SELECT FileId, Tag, Label, Score, X, Y, W, H, Note, FrameSeconds FROM Detections ORDER BY FileId, Score DESC, Id";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var fileId = rd.GetInt64(0);
            if (!ids.Contains(fileId)) continue;
            if (!map.TryGetValue(fileId, out var list)) map[fileId] = list = new List<DetectionResult>();
            // Score and box values are read as doubles and narrowed to float; Note and
            // FrameSeconds stay null when absent.
            list.Add(new DetectionResult(rd.GetString(1), rd.GetString(2), (float)rd.GetDouble(3),
                (float)rd.GetDouble(4), (float)rd.GetDouble(5), (float)rd.GetDouble(6), (float)rd.GetDouble(7),
                rd.IsDBNull(8) ? null : rd.GetString(8), rd.IsDBNull(9) ? null : rd.GetDouble(9)));
        }
        return map;
    }

    // ---------- management (the scan page) ----------

    public List<FolderInfo> GetFolders()
    {
        // For each folder, returns its Done file count and how many of those have at least one
        // detection, sorted by path.
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT s.Id, s.Path, s.LastScanUtc,
                   (SELECT COUNT(*) FROM Files f WHERE f.FolderId = s.Id AND f.Status = 'Done'),
                   (SELECT COUNT(*) FROM Files f WHERE f.FolderId = s.Id AND f.Status = 'Done'
                        AND EXISTS (SELECT 1 FROM Detections d WHERE d.FileId = f.Id)),
                   s.Source
            FROM ScanFolders s ORDER BY s.Path
            """;
        var list = new List<FolderInfo>();
        using var rd = cmd.ExecuteReader();
        // Source is read as non-null, which relies on EnsureFolder always storing a value.
        while (rd.Read()) list.Add(new FolderInfo(rd.GetInt64(0), rd.GetString(1),
            rd.IsDBNull(2) ? null : rd.GetString(2), rd.GetInt32(3), rd.GetInt32(4), rd.GetString(5)));
        return list;
    }

    /// <summary>Count of Done files per tag — one file counted once however many regions it carries.</summary>
    public Dictionary<string, int> CountByTag(long? folderId = null)
    {
        // One statement serves both cases: a null $f makes the folder test true for every row.
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT d.Tag, COUNT(DISTINCT d.FileId) FROM Detections d JOIN Files f ON f.Id = d.FileId
            WHERE f.Status = 'Done' AND ($f IS NULL OR f.FolderId = $f) GROUP BY d.Tag
            """;
        cmd.Parameters.AddWithValue("$f", folderId ?? (object)DBNull.Value);
        var map = new Dictionary<string, int>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) map[rd.GetString(0)] = rd.GetInt32(1);
        return map;
    }

    /// <summary>
    /// Removes one scan location and its findings, then deletes the thumbnails and frame images of
    /// every hash no other location still holds. Files on disk in the location are never touched.
    /// </summary>
    public void ClearFolder(long folderId)
    {
        // Hashes are gathered before the folder row is deleted, so the image cleanup below knows
        // which files belonged to the folder.
        var hashes = new List<string>();
        using (var conn = db.Open())
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Sha256 FROM Files WHERE FolderId = $f AND Sha256 IS NOT NULL";
                cmd.Parameters.AddWithValue("$f", folderId);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) hashes.Add(rd.GetString(0));
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM ScanFolders WHERE Id = $f";
                cmd.Parameters.AddWithValue("$f", folderId);
                cmd.ExecuteNonQuery();
            }
        }

        // A second connection is used after the first has been disposed.
        using var conn2 = db.Open();
        // Distinct skips repeat checks when the folder held several copies of the same file.
        foreach (var hash in hashes.Distinct())
        {
            // Another location may have scanned the same file — don't yank its thumbnail.
            using (var cmd = conn2.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM Files WHERE Sha256 = $s";
                cmd.Parameters.AddWithValue("$s", hash);
                // Any remaining Files row with this hash, in any folder, keeps its images.
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue;
            }
            // IOException is swallowed, so a locked image leaves a stray file instead of aborting
            // the rest of the cleanup.
            try { File.Delete(ThumbnailMaker.PathFor(db.ThumbsFolder, hash)); } catch (IOException) { }
            // Besides the main thumbnail, every JPEG named hash_ followed by anything is removed
            // from both the frames and thumbnails folders, when those folders exist.
            foreach (var folder in new[] { db.FramesFolder, db.ThumbsFolder })
                if (Directory.Exists(folder))
                    foreach (var jpg in Directory.EnumerateFiles(folder, hash + "_*.jpg"))
                        try { File.Delete(jpg); } catch (IOException) { }
        }
    }

    // ---------- events ----------

    /// <summary>Writes each file's event key (null when the file shouldn't be grouped) by relative
    /// path, in one transaction, touching only rows whose key changed.</summary>
    public void SetEventKeys(long folderId, IReadOnlyDictionary<string, string?> eventKeyByRelPath)
    {
        // One command is prepared and reused for every entry, with only its parameter values
        // changed per row.
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // IS NOT compares NULL-safely: stored NULL with new NULL writes nothing, while stored 'a'
        // with new NULL or stored NULL with new 'a' is written.
        cmd.CommandText = "UPDATE Files SET EventKey = $e WHERE FolderId = $f AND RelPath = $r AND (EventKey IS NOT $e)";
        var pe = cmd.Parameters.Add("$e", SqliteType.Text);
        var pf = cmd.Parameters.Add("$f", SqliteType.Integer);
        var pr = cmd.Parameters.Add("$r", SqliteType.Text);
        // The folder id is bound once, since it is the same for every row.
        pf.Value = folderId;
        foreach (var (relPath, key) in eventKeyByRelPath)
        {
            pe.Value = key ?? (object)DBNull.Value;
            pr.Value = relPath;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Done and Deleted file rows of `folderId` (or of every folder when null), ordered by
    /// folder and relative path. A file without an event key uses its relative path as one.</summary>
    private List<FileRow> LoadFileRows(SqliteConnection conn, long? folderId)
    {
        // Error rows are left out, so callers that need error counts query them separately.
        using var cmd = conn.CreateCommand();
        // COALESCE gives an ungrouped file its own relative path as event key, so it forms a
        // single-file event of its own.
        cmd.CommandText = """
            SELECT f.Id, f.FolderId, s.Path, f.RelPath, f.Kind, f.Sha256, f.TakenAt, COALESCE(f.EventKey, f.RelPath), f.Status, f.SizeBytes, f.FramesAnalysed
            FROM Files f JOIN ScanFolders s ON s.Id = f.FolderId
            WHERE f.Status IN ('Done', 'Deleted') AND ($folder IS NULL OR f.FolderId = $folder)
            ORDER BY f.FolderId, f.RelPath
            """;
        cmd.Parameters.AddWithValue("$folder", folderId ?? (object)DBNull.Value);
        var rows = new List<FileRow>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            rows.Add(new FileRow(rd.GetInt64(0), rd.GetInt64(1), rd.GetString(2), rd.GetString(3),
                rd.GetString(4), rd.IsDBNull(5) ? null : rd.GetString(5),
                rd.IsDBNull(6) ? null : rd.GetString(6), rd.GetString(7), rd.GetString(8), rd.GetInt64(9),
                rd.IsDBNull(10) ? null : rd.GetInt32(10)));
        return rows;
    }

    /// <summary>Every detection in the catalog keyed by file id, ordered by frame, then score.</summary>
    private Dictionary<long, List<DetectionResult>> LoadAllFindings(SqliteConnection conn)
    {
        // Unlike LoadFindings, this takes every detection with no id filter, so callers get
        // findings for files outside the rows they loaded too.
        var findings = new Dictionary<long, List<DetectionResult>>();
        using var cmd = conn.CreateCommand();
        // SQLite sorts NULL first in ascending order, so a file's photo findings without a frame
        // time come before video frames, and each frame's findings are best score first.
        cmd.CommandText = "SELECT FileId, Tag, Label, Score, X, Y, W, H, Note, FrameSeconds FROM Detections ORDER BY FileId, FrameSeconds, Score DESC, Id";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var fileId = rd.GetInt64(0);
            if (!findings.TryGetValue(fileId, out var list)) findings[fileId] = list = new List<DetectionResult>();
            list.Add(new DetectionResult(rd.GetString(1), rd.GetString(2), (float)rd.GetDouble(3),
                (float)rd.GetDouble(4), (float)rd.GetDouble(5), (float)rd.GetDouble(6), (float)rd.GetDouble(7),
                rd.IsDBNull(8) ? null : rd.GetString(8), rd.IsDBNull(9) ? null : rd.GetDouble(9)));
        }
        return findings;
    }

    /// <summary>Groups the Done rows of `rows` into events, one per (FolderId, EventKey), with one
    /// still per file and frame that has findings. <see cref="EventRow.EventId"/> is the event's
    /// lowest file id, which <see cref="GetEvent"/> uses to find it again.</summary>
    private static List<EventRow> BuildEvents(List<FileRow> rows, Dictionary<long, List<DetectionResult>> findings, bool onlyWithFindings)
    {
        var events = new List<EventRow>();
        // Deleted rows are dropped here, so events and stills only ever contain Done files.
        foreach (var g in rows.Where(r => r.Status == "Done")
                              .GroupBy(r => (r.FolderId, r.EventKey)))
        {
            // Members are sorted by relative path with ordinal comparison, so the first video and
            // the member order do not depend on culture.
            var ordered = g.OrderBy(f => f.RelPath, StringComparer.Ordinal).ToList();

            var stills = new List<Still>();
            foreach (var f in ordered)
            {
                // Files without detections add no stills but still appear in Members.
                if (!findings.TryGetValue(f.Id, out var ds)) continue;
                // Each distinct FrameSeconds of a file becomes one still, in the order the
                // findings were loaded. For example, a photo with two detections and a video with
                // detections at 1.0 s and 3.5 s give three stills.
                foreach (var frame in ds.GroupBy(d => d.FrameSeconds))
                    stills.Add(new Still(f.Id, f.Kind, f.RelPath, f.Sha, frame.Key, f.TakenAt, frame.ToList()));
            }
            // With onlyWithFindings, an event whose members all lack detections is left out
            // entirely.
            if (onlyWithFindings && stills.Count == 0) continue;

            // Only the first video by relative path is linked as the event's video, even if the
            // group holds several.
            var video = ordered.FirstOrDefault(f => f.Kind == "Video");
            // StartedAt is the smallest TakenAt text among members that have one, and is null when
            // none do.
            events.Add(new EventRow(
                EventId: ordered.Min(f => f.Id),
                FolderId: ordered[0].FolderId,
                FolderPath: ordered[0].FolderPath,
                EventKey: g.Key.EventKey,
                StartedAt: ordered.Where(f => f.TakenAt != null).Min(f => f.TakenAt),
                PhotoCount: ordered.Count(f => f.Kind == "Photo"),
                VideoCount: ordered.Count(f => f.Kind == "Video"),
                VideoFileId: video?.Id,
                VideoRelPath: video?.RelPath,
                Stills: stills,
                Members: ordered.Select(f => new EventMember(f.Id, f.Kind, f.RelPath, f.SizeBytes,
                    f.FramesAnalysed, findings.ContainsKey(f.Id))).ToList()));
        }
        return events;
    }

    /// <summary>Groups the catalog's findings into events and filters them at event level, not per
    /// member file, so a video whose own detections miss an event's tag still shows up when a photo
    /// in that event has it.</summary>
    public List<EventRow> QueryEvents(ResultFilter filter)
    {
        using var conn = db.Open();
        // All findings are loaded once and shared by the event build and the filters below.
        var findings = LoadAllFindings(conn);
        IEnumerable<EventRow> events = BuildEvents(LoadFileRows(conn, filter.FolderId), findings, onlyWithFindings: true);

        // Tag and source must both hold on the same still. A Source of 'Video' keeps events with a
        // still whose IsFrame is true; any other non-null Source keeps events with a still whose
        // IsFrame is false.
        if (filter.Tag != null || filter.Source != null)
            events = events.Where(e => e.Stills.Any(s =>
                (filter.Tag == null || s.Detections.Any(d => d.Tag == filter.Tag)) &&
                (filter.Source == null || (filter.Source == "Video") == s.IsFrame)));
        if (!string.IsNullOrEmpty(filter.FromDate))
            events = events.Where(e => string.CompareOrdinal(e.StartedAt ?? "", filter.FromDate) >= 0);
        if (!string.IsNullOrEmpty(filter.ToDate))
            events = events.Where(e => string.CompareOrdinal(e.StartedAt ?? "", filter.ToDate) < 0);

        // Sorts by start time in ordinal order, with null start times first, then folder path and
        // event key ignoring case.
        return events.OrderBy(e => e.StartedAt, StringComparer.Ordinal).ThenBy(e => e.FolderPath, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.EventKey, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Resolves an event by its <see cref="EventRow.EventId"/> (its lowest file id), rebuilding
    /// the events of that file's folder. No tag filter: the detail view reports everything found.
    /// Null when the id is gone (re-scan/delete took it).</summary>
    public EventRow? GetEvent(long eventId)
    {
        // Finds the folder of the given file id, then rebuilds only that folder's events and picks
        // the one whose lowest file id matches.
        using var conn = db.Open();
        long? folderId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT FolderId FROM Files WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", eventId);
            var scalar = cmd.ExecuteScalar();
            // ExecuteScalar yields null when no row matches, so an unknown id returns null without
            // building anything.
            folderId = scalar is null or DBNull ? null : Convert.ToInt64(scalar);
        }
        if (folderId is null) return null;
        // onlyWithFindings is false so the detail view also resolves events with no stills. If the
        // id is no longer an event's lowest Done file id, no event matches and the result is null.
        return BuildEvents(LoadFileRows(conn, folderId), LoadAllFindings(conn), onlyWithFindings: false).FirstOrDefault(e => e.EventId == eventId);
    }

    /// <summary>Totals of files, sequences, errors and tags for one folder, or for all when null.</summary>
    public ScanStatistics GetStatistics(long? folderId = null)
    {
        // File rows come from LoadFileRows, which excludes errors, so errors are counted by their
        // own query below.
        using var conn = db.Open();
        var rows = LoadFileRows(conn, folderId);
        var findings = LoadAllFindings(conn);

        int errors;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM Files WHERE Status = 'Error' AND ($f IS NULL OR FolderId = $f)";
            cmd.Parameters.AddWithValue("$f", folderId ?? (object)DBNull.Value);
            errors = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Only Done rows count toward photo, video and sequence totals; Deleted rows feed only the
        // cleared counts.
        var live = rows.Where(r => r.Status == "Done").ToList();
        int Kind(string kind, Func<FileRow, bool> pred) => live.Count(r => r.Kind == kind && pred(r));
        bool Found(FileRow r) => findings.ContainsKey(r.Id);
        bool Clean(FileRow r) => !Found(r);
        // Sequences are counted per event, not per still, the same way events are built.
        var events = BuildEvents(rows, findings, onlyWithFindings: false);
        // Sequences group live rows exactly as BuildEvents does. Every group is either clean (no
        // member has findings) or flagged (at least one does), so flagged plus clean equals the
        // number of groups.
        var all = live.GroupBy(r => (r.FolderId, r.EventKey));
        int clean = all.Count(g => g.All(Clean));
        int flagged = all.Count(g => g.Any(Found));

        var byTag = new Dictionary<string, int>();
        // One count per tag: the number of events with at least one still carrying it.
        foreach (var tag in PhoneTags.Everything)
            byTag[tag] = events.Count(e => e.Stills.Any(s => s.Detections.Any(d => d.Tag == tag)));

        // Found and NotFound split each kind, so PhotosWithObjects plus PhotosWithoutObjects equals PhotosTotal, and
        // the same holds for videos.
        return new ScanStatistics(
            PhotosTotal: Kind("Photo", _ => true), PhotosWithObjects: Kind("Photo", Found), PhotosWithoutObjects: Kind("Photo", Clean),
            VideosTotal: Kind("Video", _ => true), VideosWithObjects: Kind("Video", Found), VideosWithoutObjects: Kind("Video", r => !Found(r)),
            EventsTotal: flagged + clean, EventsWithObjects: flagged, EventsEmpty: clean,
            EventsPerTag: byTag,
            RemovedPhotos: rows.Count(r => r.Kind == "Photo" && r.Status == "Deleted"),
            RemovedVideos: rows.Count(r => r.Kind == "Video" && r.Status == "Deleted"),
            Errors: errors, NotScanned: 0);
    }

    /// <summary>Every file row of a folder (or of all folders when null) for the cleanup page,
    /// with whether it has findings.</summary>
    public List<CleanupFile> GetCleanupFiles(long? folderId)
    {
        // Returns rows of every Status, including Error and Deleted, so the cleanup page sees the
        // whole folder.
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        // A null EventKey comes back as an empty string, and the EXISTS test returns 0 or 1, read
        // as a boolean flag.
        cmd.CommandText = """
            SELECT f.Id, f.FolderId, s.Path, f.RelPath, f.Kind, COALESCE(f.EventKey, ''), f.SizeBytes, f.ModifiedUtc,
                   f.Status, f.ModelKey, EXISTS (SELECT 1 FROM Detections d WHERE d.FileId = f.Id)
            FROM Files f JOIN ScanFolders s ON s.Id = f.FolderId
            WHERE ($folder IS NULL OR f.FolderId = $folder)
            ORDER BY f.FolderId, f.RelPath
            """;
        cmd.Parameters.AddWithValue("$folder", folderId ?? (object)DBNull.Value);
        var list = new List<CleanupFile>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new CleanupFile(rd.GetInt64(0), rd.GetInt64(1), rd.GetString(2), rd.GetString(3), rd.GetString(4),
                rd.GetString(5), rd.GetInt64(6), rd.GetString(7), rd.GetString(8), rd.IsDBNull(9) ? null : rd.GetString(9),
                rd.GetInt64(10) != 0));
        return list;
    }

    /// <summary>
    /// Only the status changes; the row and its detections stay. LoadFileRows still returns it to
    /// count as cleared, and RemoveMissing leaves it in place.
    /// </summary>
    public void MarkDeleted(long fileId)
    {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Files SET Status = 'Deleted' WHERE Id = $id";
        cmd.Parameters.AddWithValue("$id", fileId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Done photos of a scanned folder that have findings, each with its top-scoring tag —
    /// the fields needed to sort them into tag subfolders.</summary>
    public List<TaggedFile> GetTaggedFiles(long folderId)
    {
        // Returns Done photos of one folder with their best tag; videos and other statuses are
        // excluded.
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        // The subquery picks the highest-scoring detection's tag, breaking ties by lowest
        // detection id, and yields NULL for a photo with no detections.
        cmd.CommandText = """
            SELECT f.Id, f.FolderId, s.Path, f.RelPath,
                   (SELECT d.Tag FROM Detections d WHERE d.FileId = f.Id ORDER BY d.Score DESC, d.Id LIMIT 1),
                   f.SizeBytes, f.ModifiedUtc
            FROM Files f JOIN ScanFolders s ON s.Id = f.FolderId
            WHERE f.FolderId = $f AND f.Status = 'Done' AND f.Kind = 'Photo'
            ORDER BY f.RelPath
            """;
        cmd.Parameters.AddWithValue("$f", folderId);
        var list = new List<TaggedFile>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Rows with a null top tag have no findings and are skipped, so only tagged photos are
            // returned.
            if (rd.IsDBNull(4)) continue;   // no findings, so no tag
            list.Add(new TaggedFile(rd.GetInt64(0), rd.GetInt64(1), rd.GetString(2), rd.GetString(3), rd.GetString(4),
                rd.GetInt64(5), rd.GetString(6)));
        }
        return list;
    }

    /// <summary>Repoints a file row at a new relative path (also its event key); the row and its
    /// detections are kept.</summary>
    public void UpdateRelPath(long fileId, string newRelPath)
    {
        // The event key is set to the new path as well, so a moved file leaves any group it shared
        // and forms its own event. The upsert in SaveResult relies on (FolderId, RelPath) being
        // unique, so a path already used in the folder cannot be taken.
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Files SET RelPath = $r, EventKey = $r WHERE Id = $id";
        cmd.Parameters.AddWithValue("$r", newRelPath);
        cmd.Parameters.AddWithValue("$id", fileId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One Done or Deleted Files row joined with its folder path, as read by LoadFileRows; EventKey
    /// is never null because the query fills it from RelPath.
    /// </summary>
    private sealed record FileRow(long Id, long FolderId, string FolderPath, string RelPath, string Kind,
        string? Sha, string? TakenAt, string EventKey, string Status, long SizeBytes, int? FramesAnalysed);
}
