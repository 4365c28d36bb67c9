using Microsoft.Data.Sqlite;

namespace PhotoScan.Core.Catalog;

/// <summary>
/// Connection + schema setup for the SQLite catalog. WAL + generous busy
/// timeout so the UI thread can read while the background scanner writes.
/// </summary>
public sealed class CatalogDb
{
    /// <summary>
    /// Matches the highest user_version that Migrate writes.
    /// </summary>
    public const int SchemaVersion = 3;

    public string DbPath { get; }
    public string ThumbsFolder { get; }
    public string FramesFolder { get; }

    public CatalogDb(string dbPath)
    {
        DbPath = dbPath;
        // A bare file name has no directory part, so the current directory is used.
        string dir = Path.GetDirectoryName(dbPath) is { Length: > 0 } d ? d : ".";
        Directory.CreateDirectory(dir);
        ThumbsFolder = Path.Combine(dir, "thumbs");
        Directory.CreateDirectory(ThumbsFolder);
        FramesFolder = Path.Combine(dir, "frames");
        Directory.CreateDirectory(FramesFolder);
        Migrate();
    }

    public static string DefaultPath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "PhotoScan", "photoscan.db");
    }

    public SqliteConnection Open()
    {
        var csb = new SqliteConnectionStringBuilder { DataSource = DbPath, Pooling = true };
        var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Foreign keys must be on for the ON DELETE CASCADE clauses to remove a folder's files and
        // their detections; the busy timeout makes a locked database wait up to 15 seconds before
        // failing.
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 15000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private void Migrate()
    {
        using var conn = Open();
        // The version is read once: a new database reports 0 and gets all three steps, while one
        // at version 1 gets V2 and then V3.
        long version = Scalar(conn, "PRAGMA user_version");
        if (version < 1) Apply(conn, V1, 1);
        if (version < 2) Apply(conn, V2, 2);
        if (version < 3) Apply(conn, V3, 3);
    }

    private static long Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A null result is treated as 0.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    private static void Apply(SqliteConnection conn, string script, int version)
    {
        // The script and its new user_version commit together, so a failing step leaves the
        // version unchanged and is tried again the next time a CatalogDb is built.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = script;
        cmd.ExecuteNonQuery();
        cmd.CommandText = $"PRAGMA user_version = {version}";
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Files is unique per folder and relative path, compared without case, and deletes cascade
    /// from ScanFolders to Files to Detections.
    /// </summary>
    private const string V1 = @"CREATE TABLE IF NOT EXISTS ScanFolders (
    Id           INTEGER PRIMARY KEY,
    Path         TEXT NOT NULL UNIQUE COLLATE NOCASE,
    LastScanUtc  TEXT NULL
);
CREATE TABLE IF NOT EXISTS Files (
    Id           INTEGER PRIMARY KEY,
    FolderId     INTEGER NOT NULL REFERENCES ScanFolders(Id) ON DELETE CASCADE,
    RelPath      TEXT NOT NULL COLLATE NOCASE,
    SizeBytes    INTEGER NOT NULL,
    ModifiedUtc  TEXT NOT NULL,
    Sha256       TEXT NULL,
    Kind         TEXT NOT NULL DEFAULT 'Photo',
    TakenAt      TEXT NULL,
    Status       TEXT NOT NULL,
    ModelKey     TEXT NULL,
    ScannedUtc   TEXT NULL,
    Error        TEXT NULL,
    UNIQUE (FolderId, RelPath)
);
CREATE TABLE IF NOT EXISTS Detections (
    Id           INTEGER PRIMARY KEY,
    FileId       INTEGER NOT NULL REFERENCES Files(Id) ON DELETE CASCADE,
    Tag          TEXT NOT NULL,
    Label        TEXT NOT NULL,
    Score        REAL NOT NULL,
    X            REAL NOT NULL,
    Y            REAL NOT NULL,
    W            REAL NOT NULL,
    H            REAL NOT NULL,
    Note         TEXT NULL,
    FrameSeconds REAL NULL
);
CREATE INDEX IF NOT EXISTS IX_Detections_File ON Detections (FileId);
CREATE INDEX IF NOT EXISTS IX_Detections_Tag ON Detections (Tag);
CREATE INDEX IF NOT EXISTS IX_Files_Taken ON Files (TakenAt);";

    // v2: event grouping + video frame ranges. Existing rows keep NULL
    // EventKey until their folder is rescanned (which then groups them).
    private const string V2 = @"ALTER TABLE Files ADD COLUMN EventKey TEXT NULL;
ALTER TABLE Files ADD COLUMN DurationMs INTEGER NULL;
ALTER TABLE Files ADD COLUMN FramesAnalysed INTEGER NULL;
ALTER TABLE Files ADD COLUMN OverlayTakenAt TEXT NULL;
CREATE INDEX IF NOT EXISTS IX_Files_Event ON Files (FolderId, EventKey);";

    // v3: what kind of folder this is. Existing rows become 'TrailCam', which is
    // exactly what they were; only newly imported camera rolls differ.
    private const string V3 = @"ALTER TABLE ScanFolders ADD COLUMN Source TEXT NOT NULL DEFAULT 'TrailCam';";

}

/// <summary>Current state of a catalog row, for incremental scanning.</summary>
public sealed record FileState(long Id, long SizeBytes, string ModifiedUtc, string Status, string ModelKey);
