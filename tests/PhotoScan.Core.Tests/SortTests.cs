/*
 * Checks PhoneSorter against a catalog filled by a phone scan. Preview works out where each tagged
 * photo would go. Run moves the files, updates the catalog and writes a log under t.Logs. Undo
 * reads that log back to restore the files and removes it, so the order is scan, preview, run,
 * then undo.
 */
using PhotoScan.Core.Detection;
using PhotoScan.Core.Sorting;
using static PhotoScan.Core.Tests.TestFiles;

namespace PhotoScan.Core.Tests;

/// The Sort page: phone photos move into a folder per tag, and the latest sort can be undone from its log.
public class SortTests
{
    [Fact]
    public async Task PhoneSorter_MovesPhotosUnderTheirTag_AndUndoPutsThemBack()
    {
        using var t = new TempFolder();
        Jpeg(t.File("DCIM/a.jpg"), Blue);
        Jpeg(t.File("DCIM/b.jpg"), Green);
        // c.jpg sits at the Cards root, to show that paths outside DCIM are kept too.
        Jpeg(t.File("c.jpg"), Gray);
        var repo = t.Catalog();
        // The sorter works from the catalog, so the phone scan must come first.
        await Scans.Run(repo, t.Cards, new PhoneColourDetector(), source: DataSources.Phone);
        var folderId = repo.EnsureFolder(t.Cards);
        var sorter = new PhoneSorter(repo);

        var preview = sorter.Preview(folderId);
        // Each target is the tag folder followed by the original relative path. The ordering puts
        // Other first, then People before Landscape by descending tag.
        Assert.Equal([Path.Combine("Other", "c.jpg"), Path.Combine("People", "DCIM", "a.jpg"), Path.Combine("Landscape", "DCIM", "b.jpg")],
            preview.Items.OrderBy(i => i.Tag == "Other" ? 0 : 1).ThenByDescending(i => i.Tag).Select(i => i.ToRel));

        var run = sorter.Run(preview, t.Logs, null, CancellationToken.None);

        Assert.Equal((3, 0), (run.Moved, run.Failed));
        Assert.True(File.Exists(t.File("People/DCIM/a.jpg")));
        Assert.False(File.Exists(t.File("DCIM/a.jpg")));
        // The catalog now lists the moved path.
        Assert.Contains(repo.GetTaggedFiles(folderId), f => f.RelPath == Path.Combine("Landscape", "DCIM", "b.jpg"));
        var again = sorter.Preview(folderId);
        // Once moved, nothing is left to do and all three photos count as already sorted.
        Assert.Equal((0, 3), (again.Items.Count, again.AlreadySorted));

        var undo = sorter.Undo(PhoneSorter.LatestLog(t.Logs)!);

        Assert.Equal((3, 0), (undo.Moved, undo.Failed));
        Assert.True(File.Exists(t.File("DCIM/a.jpg")) && File.Exists(t.File("c.jpg")));
        // After the undo, no log remains to undo.
        Assert.Null(PhoneSorter.LatestLog(t.Logs));
        // The photos are back in place, so all three appear in the preview again.
        Assert.Equal(3, sorter.Preview(folderId).Items.Count);
    }
}
