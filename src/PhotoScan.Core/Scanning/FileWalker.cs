/*
 * Collects the photo and video files under a folder tree into two lists sorted by relative path.
 * Hidden files, system files and recycle-bin contents are left out. The phone flag switches to an
 * extension set that adds PNG and drops videos, so a phone walk always returns an empty video
 * list.
 */
using PhotoScan.Core.Cleanup;

namespace PhotoScan.Core.Scanning;

/// <summary>Lists photo, video and phone-photo files under a root, deterministically (ordinal by relative path).</summary>
public static class FileWalker
{
    private static readonly HashSet<string> PhotoExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg" };

    private static readonly HashSet<string> VideoExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".avi" };

    // Phones add PNG to the photo formats.
    private static readonly HashSet<string> PhonePhotoExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png" };

    /// <summary>
    /// Photos and videos under <paramref name="root"/>, recursively. Hidden and system files are skipped,
    /// and inaccessible dirs/files are ignored without exceptions.
    /// </summary>
    public static WalkResult Walk(string root, bool phone = false)
    {
        HashSet<string> photos = phone ? PhonePhotoExtensions : PhotoExtensions;
        // The full root is used both to enumerate and to compute relative paths, so a relative
        // root still yields paths such as "DCIM\a.jpg".
        string fullRoot = Path.GetFullPath(root);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false,
        };

        var photoItems = new List<ScanItem>();
        var videoItems = new List<ScanItem>();

        foreach (string path in Directory.EnumerateFiles(fullRoot, "*", options))
        {
            string rel = Path.GetRelativePath(fullRoot, path);
            if (RecycleBin.IsInBin(rel)) continue; // what sits in there is set aside, not part of the photos
            string ext = Path.GetExtension(path);
            // In phone mode no file counts as video, and ".avi" is not in the phone photo set, so
            // such files are skipped.
            bool isVideo = !phone && VideoExtensions.Contains(ext);
            if (!isVideo && !photos.Contains(ext)) continue;

            var info = new FileInfo(path);
            (isVideo ? videoItems : photoItems).Add(new ScanItem(
                FullPath: path,
                RelPath: rel,
                SizeBytes: info.Length,
                ModifiedUtc: info.LastWriteTimeUtc.ToString("O"),
                Kind: isVideo ? "Video" : "Photo"));
        }

        // A case-insensitive ordinal comparison fixes the order regardless of culture and of the
        // order the file system lists files.
        photoItems.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelPath, b.RelPath));
        videoItems.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelPath, b.RelPath));

        return new WalkResult(photoItems, videoItems);
    }
}
