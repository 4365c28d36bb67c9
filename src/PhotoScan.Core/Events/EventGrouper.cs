/*
 * Groups files by directory, compared case-insensitively, and within each directory walks them in
 * relative-path order, not time order, carrying the current cover, its time and whether it is a
 * video. Each file is mapped to the cover in force once it has been processed, so a directory's
 * files split into consecutive runs that share one cover.
 */
namespace PhotoScan.Core.Events;

/// The local face of a file for the grouping pass: where it sits under the root, whether it is
/// a video, and its local timestamp.
public sealed record EventFile(string RelPath, bool IsVideo, DateTime TimeLocal);

/// Stamps each file with its event's identity: the relative path of the event's cover file.
/// Grouping looks at nothing but the path and the clock, which keeps it cheap to recompute.
public static class EventGrouper
{
    /// A video groups photos taken within this of it.
    public static readonly TimeSpan PhotoToVideoWindow = TimeSpan.FromSeconds(60);

    /// A photo joins the photo-led event before it if it follows the previous photo within this.
    public static readonly TimeSpan LonePhotoGap = TimeSpan.FromSeconds(10);

    /// Keyed by RelPath; the value is the CoverPhotoRelPath event members share.
    public static Dictionary<string, string> Group(IEnumerable<EventFile> files)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Files with no directory part land in the "" group.
        foreach (var group in files.GroupBy(f => Path.GetDirectoryName(f.RelPath) ?? "", StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            string? cover = null;
            var coverTime = default(DateTime);
            var coverIsVideo = false;

            foreach (var f in group.OrderBy(x => x.RelPath, StringComparer.OrdinalIgnoreCase))
            {
                if (f.IsVideo)
                {
                    // A video always opens an event of its own and is its cover.
                    cover = f.RelPath;
                    coverTime = f.TimeLocal;
                    coverIsVideo = true;
                }
                else
                {
                    // The video window is measured from the video's own time in both directions
                    // and never moves, so photos up to 60 s before or after the video join it.
                    var nearAnyVideo = cover != null && coverIsVideo &&
                                       (f.TimeLocal - coverTime).Duration() <= PhotoToVideoWindow;
                    var nearLoneCover = cover != null && !coverIsVideo &&
                                        (f.TimeLocal - coverTime).Duration() <= LonePhotoGap;

                    if (nearLoneCover)
                    {
                        // A photo-led event slides its clock to each joining photo: photos at 0, 8
                        // and 16 s stay together, although 16 s is past the 10 s gap from the
                        // first.
                        coverTime = f.TimeLocal;
                    }
                    else if (!nearAnyVideo)
                    {
                        cover = f.RelPath;
                        coverTime = f.TimeLocal;
                        coverIsVideo = false;
                    }
                }
                result[f.RelPath] = cover;
            }
        }
        return result;
    }
}
