/*
 * Moves each file into the recycle folder of the scan folder that owns it, and never refuses a
 * root.
 */
namespace PhotoScan.Core.Cleanup;

/// <summary>
/// Move files into a PhotoScan recycle-bin folder kept inside each scan folder
/// (<see cref="RecycleBin"/>) — the production recycler. Nothing is sent to the
/// Windows Recycle Bin, which is per-drive and hides files from the PhotoScan
/// folder you actually look at.
/// </summary>
public sealed class FolderRecycler : IRecycler
{
    public string? CannotRecycle(string path) => null;

    public void Recycle(string path, string relPath)
    {
        // The relative path comes straight from the stored full path, so remove
        // it from the end to find the scan folder that owns the file.
        string full = Path.GetFullPath(path);
        // Example: full path C:\Cards\A\DCIM\x.jpg with relPath DCIM\x.jpg leaves C:\Cards\A as
        // the scan folder.
        string scanFolder = full[..^relPath.Length].TrimEnd(Path.DirectorySeparatorChar);
        RecycleBin.MoveIn(scanFolder, relPath, path);
    }
}
