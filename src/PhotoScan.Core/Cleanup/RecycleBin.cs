/*
 * Manages the recycle folder kept under each scan folder: finding its path, telling whether a
 * relative path lies inside it, moving files in at their original relative path, measuring it,
 * emptying it and opening it in Explorer. Every method takes the scan folder and derives the same
 * location through BinPath, so they all agree on where the bin is.
 */
using System.Diagnostics;

namespace PhotoScan.Core.Cleanup;

/// <summary>
/// The PhotoScan recycle bin: a reserved folder kept *inside each scan folder*
/// (never outside its ScannedFolders/Nature/Vehicle skeleton) that clean-up
/// moves confirmed-empty trail-cam files into.
///
/// Why not the Windows Recycle Bin: it's per-drive, so anything off C: isn't
/// visible from a PhotoScan folder at all (testers expected to find the photos
/// where they imported them and couldn't), and it gets emptied or sorted
/// session by session. The PhotoScan bin stays browsable at
/// <c>&lt;scan folder&gt;\RecycleBin\&lt;original relative path&gt;</c> until the
/// user decides to really empty it (<see cref="Empty"/>).
///
/// Nothing ever drops straight to the Windows Recycle Bin from here: the cost
/// of "recovery one level deep" beats hidden files and per-drive bins.
/// </summary>
public static class RecycleBin
{
    /// <summary>Reserved folder name inside a scan folder. Excluded from every
    /// walk and counter — it's dead storage, not a trail-cam card.</summary>
    public const string FolderName = "RecycleBin";

    /// <summary>The bin's path for a given scan folder.</summary>
    public static string BinPath(string scanFolder) =>
        Path.Combine(Path.GetFullPath(scanFolder), FolderName);

    /// <summary>Whether a scan-folder-relative path is inside the bin (so the
    /// folder walker can skip it).</summary>
    public static bool IsInBin(string relPath)
    {
        // Only the first path segment is tested, ignoring case: RecycleBin\x.jpg is in the bin,
        // while Sub\RecycleBin\x.jpg and RecycleBinOld\x.jpg are not.
        int i = relPath.IndexOfAny(new[] { '\\', '/' });
        string top = i < 0 ? relPath : relPath[..i];
        return top.Equals(FolderName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Move a file into the bin at its original relative path, creating the
    /// directories. A clash (two *different* files with the same relative path
    /// — possible when two different cards come from the same camera, which
    /// live in the same bin) keeps both: the incoming one becomes "name (2).ext".
    /// Returns the path it was moved to.
    /// </summary>
    public static string MoveIn(string scanFolder, string relPath, string fullPath)
    {
        string binPath = Path.Combine(BinPath(scanFolder), relPath);
        // The target folders are created first, so a deep relative path works on the first move
        // into an empty bin.
        Directory.CreateDirectory(Path.GetDirectoryName(binPath)!);

        if (File.Exists(binPath))
        {
            string dir = Path.GetDirectoryName(binPath)!;
            string stem = Path.GetFileNameWithoutExtension(binPath);
            string ext = Path.GetExtension(binPath);
            // Numbering starts at 2 and climbs past every taken name: if x.jpg and x (2).jpg both
            // exist, the file becomes x (3).jpg.
            for (int i = 2; File.Exists(binPath); i++)
                binPath = Path.Combine(dir, $"{stem} ({i}){ext}");
        }

        // File.Move is called without overwrite, so the name chosen above must still be free when
        // the move runs.
        File.Move(fullPath, binPath);
        return binPath;
    }

    /// <summary>Number of files and total bytes in the bin folder (0 if it doesn't exist).</summary>
    public static (int Files, long Bytes) Measure(string scanFolder)
    {
        string binPath = BinPath(scanFolder);
        if (!Directory.Exists(binPath)) return (0, 0);
        // Files in every nested folder are counted; the folders themselves add nothing to either
        // total.
        var files = new DirectoryInfo(binPath).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        return (files.Count, files.Sum(f => f.Length));
    }

    /// <summary>
    /// Permanently empty the bin: delete the files and directories inside it
    /// (the bin folder itself stays). Returns the number of files removed.
    /// Safe to call when the bin doesn't exist.
    /// </summary>
    public static int Empty(string scanFolder)
    {
        string binPath = BinPath(scanFolder);
        if (!Directory.Exists(binPath)) return 0;

        // The count is taken before anything is deleted, so it reports what the bin held at the
        // start.
        int files = new DirectoryInfo(binPath).EnumerateFiles("*", SearchOption.AllDirectories).Count();
        // Delete the files at the top of the bin, then each subdirectory with
        // everything in it.
        foreach (string f in Directory.EnumerateFiles(binPath))
            File.Delete(f);
        // Each subfolder is removed with all its contents, while the bin folder itself stays in
        // place.
        foreach (string d in Directory.EnumerateDirectories(binPath))
            Directory.Delete(d, recursive: true);
        return files;
    }

    /// <summary>Open the bin folder in Windows Explorer (creating it first, so
    /// "show the recycle bin" never errors on a folder that doesn't exist yet).</summary>
    public static void Open(string scanFolder)
    {
        string binPath = BinPath(scanFolder);
        Directory.CreateDirectory(binPath);
        // The path is quoted so Explorer receives it as one argument even when it contains spaces.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + binPath + "\"") { UseShellExecute = true });
    }
}
