namespace PhotoScan.Core.Cleanup;

/// <summary>Moves a file of a Main/Cameras source to the Recycle Bin for the cleanup pass.</summary>
public interface IRecycler
{
    /// <summary>Null when the path can be recycled; otherwise the displayable reason why not.</summary>
    string CannotRecycle(string path);

    /// <summary>Sends the file to the Windows Recycle Bin; recoverable until the bin is emptied.</summary>
    void Recycle(string path, string relPath);
}
