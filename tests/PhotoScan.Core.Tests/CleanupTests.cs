/*
 * Tests the cleanup of empty triggers. A preview lists the photos of events without findings. A
 * run moves them into a RecycleBin folder under the card root, writes a log and marks them removed
 * in the catalog. The bin can then be measured and emptied. The second test covers folders the
 * preview skips and a file the run refuses. Preview always passes the current model and video
 * keys, so a folder scanned under another key counts as scanned with older settings.
 */
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Cleanup;
using PhotoScan.Core.Detection;
using static PhotoScan.Core.Tests.TestFiles;

namespace PhotoScan.Core.Tests;

/// The Cleanup page, and AppState's cleanup after a scan: empty triggers go to the PhotoScan recycle bin.
public class CleanupTests
{
    private static CleanupPreview Preview(CatalogRepository repo, long folderId) =>
        new EmptyCleanup(repo, new FolderRecycler()).Preview(folderId, ModelManifest.ModelKey, ModelManifest.VideoKey);

    [Fact]
    public async Task EmptyTriggers_MoveToTheRecycleBinWithALog_AndEmptyingTheBinRemovesThem()
    {
        using var t = new TempFolder();
        Jpeg(t.File("100MEDIA/IMG_0001.JPG"), Gray);
        // Five seconds after IMG_0001, this photo joins the same trigger, so the two form one
        // empty event. IMG_0004, two hours on, forms the second.
        Jpeg(t.File("100MEDIA/IMG_0002.JPG"), Gray, Scans.Morning.AddSeconds(5)); // same trigger
        Jpeg(t.File("100MEDIA/IMG_0003.JPG"), Red, Scans.Morning.AddHours(1));
        Jpeg(t.File("100MEDIA/IMG_0004.JPG"), Gray, Scans.Morning.AddHours(2));
        var repo = t.Catalog();
        await Scans.Run(repo, t.Cards, new ColourDetector());
        var folderId = repo.EnsureFolder(t.Cards);

        var preview = Preview(repo, folderId);

        // Three photos from two empty events are listed. The red photo's event counts as one with
        // objects and is kept.
        Assert.Equal(["IMG_0001.JPG", "IMG_0002.JPG", "IMG_0004.JPG"], preview.Items.Select(i => Path.GetFileName(i.RelPath)));
        Assert.Equal((2, 1), (preview.EmptyEvents, preview.EventsWithObjects));

        var result = new EmptyCleanup(repo, new FolderRecycler()).Run(preview, t.Logs, null, CancellationToken.None);

        Assert.Equal((3, 0), (result.Moved, result.Failed));
        Assert.False(File.Exists(t.File("100MEDIA/IMG_0001.JPG")));
        // Inside RecycleBin each file keeps its path relative to the card root.
        Assert.True(File.Exists(t.File("RecycleBin/100MEDIA/IMG_0001.JPG")));
        Assert.Equal(3, File.ReadLines(result.LogPath).Count(l => l.StartsWith("MOVED Photo")));
        // The catalog counts the three photos as removed, and a fresh preview is empty, so a
        // second run would move nothing.
        Assert.Equal(3, repo.GetStatistics(folderId).RemovedPhotos);
        Assert.Empty(Preview(repo, folderId).Items);
        // Measure reports the file count and the byte total the preview gave. A rescan then sees
        // only the one photo still in 100MEDIA.
        Assert.Equal((3, preview.PhotoBytes), RecycleBin.Measure(t.Cards));
        // What sits in the bin is no part of the next scan.
        Assert.Equal(1, (await Scans.Run(repo, t.Cards, new ColourDetector())).Total);

        // Empty returns the number of files it deleted. Afterwards Measure gives zero files and
        // zero bytes.
        Assert.Equal(3, RecycleBin.Empty(t.Cards));
        Assert.Equal((0, 0L), RecycleBin.Measure(t.Cards));
    }

    [Fact]
    public async Task Cleanup_LeavesAloneWhatItCannotTrust()
    {
        using var t = new TempFolder();
        Jpeg(t.File("a/IMG_0001.JPG"), Gray);
        File.WriteAllText(t.File("a/IMG_0002.JPG"), "not a picture");
        Jpeg(t.File("b/IMG_0001.JPG"), Gray);
        Jpeg(t.File("c/IMG_0001.JPG"), Gray);
        var repo = t.Catalog();
        await Scans.Run(repo, t.File("a"), new ColourDetector());
        await Scans.Run(repo, t.File("b"), new ColourDetector("an older model"));
        await Scans.Run(repo, t.File("c"), new ColourDetector());

        // Folder a, with an unreadable file, and folder b, scanned under another detector key,
        // each show up once in Skipped with its reason.
        Assert.Equal("a picture in it could not be read", Assert.Single(Preview(repo, repo.EnsureFolder(t.File("a"))).Skipped).Reason);
        Assert.Equal("scanned with older settings; scan again first", Assert.Single(Preview(repo, repo.EnsureFolder(t.File("b"))).Skipped).Reason);

        // A file that changed between the preview and the run stays where it is.
        var preview = Preview(repo, repo.EnsureFolder(t.File("c")));
        // Rewriting the photo with red after the preview makes the run refuse it: nothing is
        // moved, one move fails, one problem names the change, and the file stays.
        Jpeg(t.File("c/IMG_0001.JPG"), Red);
        var result = new EmptyCleanup(repo, new FolderRecycler()).Run(preview, t.Logs, null, CancellationToken.None);

        Assert.Equal((0, 1), (result.Moved, result.Failed));
        Assert.Contains("changed since it was scanned", Assert.Single(result.Problems));
        Assert.True(File.Exists(t.File("c/IMG_0001.JPG")));
    }
}
