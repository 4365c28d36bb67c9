/*
 * Each test writes its own photos into a fresh TempFolder and runs ScanService over the Cards
 * folder, through Scans.Run or directly. It then reads back what the CatalogRepository stored:
 * summary counts, per-file states and errors, events, folders and thumbnails. Nothing is shared
 * between tests, so each starts from an empty catalog.
 */
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Scanning;
using static PhotoScan.Core.Tests.TestFiles;

namespace PhotoScan.Core.Tests;

/// The Scan page's jobs: AppState.StartScan hands the folder to ScanService.RunAsync.
public class ScanTests
{
    [Fact]
    public async Task TrailCamScan_AnalysesNestedPhotos_SkipsUnchangedOnes_AndRecordsUnreadableOnes()
    {
        using var t = new TempFolder();
        // Red is the colour ColourDetector reports as an Animal, and the photo takes Jpeg's
        // default time, which equals Scans.Morning.
        Jpeg(t.File("100MEDIA/IMG_0001.JPG"), Red);
        // Gray gives no detection, and this photo lies two folders deep, an hour after the red
        // one.
        Jpeg(t.File("100MEDIA/deep/IMG_0002.JPG"), Gray, Scans.Morning.AddHours(1));
        // Only the extension says JPEG, so the scan counts this file but cannot decode it.
        File.WriteAllText(t.File("100MEDIA/IMG_0003.JPG"), "not a picture");
        var repo = t.Catalog();
        var detector = new ColourDetector();

        var first = await Scans.Run(repo, t.Cards, detector);

        // Three files are found and all three are tried, one red photo has a finding, and the text
        // file is the one error.
        Assert.Equal((3, 3, 1, 1), (first.Total, first.Scanned, first.WithFindings, first.Errors));
        Assert.Equal(1, first.TagCounts[Tags.Animal]);
        var folderId = repo.EnsureFolder(t.Cards);
        var states = repo.GetFileStates(folderId);
        // Keys are relative paths built with Path.Combine, so the separator matches the platform.
        Assert.Equal("Done", states[Path.Combine("100MEDIA", "deep", "IMG_0002.JPG")].Status);
        Assert.All(states.Values, s => Assert.Equal(ModelManifest.ModelKey, s.ModelKey));
        var (relPath, error) = Assert.Single(repo.GetErrors(folderId));
        Assert.Equal(Path.Combine("100MEDIA", "IMG_0003.JPG"), relPath);
        Assert.StartsWith("Could not analyse the photo", error);
        Assert.Single(Directory.GetFiles(repo.Db.ThumbsFolder)); // only the photo with a finding

        // The same detector is reused, so its Calls counter adds up across both runs.
        var second = await Scans.Run(repo, t.Cards, detector);

        // The two good photos are skipped; the unreadable one is tried again and fails again.
        Assert.Equal((2, 1, 1), (second.Skipped, second.Scanned, second.Errors));
        // The animal still counts, although its photo was skipped rather than analysed again.
        Assert.Equal(1, second.TagCounts[Tags.Animal]);
        // Two calls in total means the unreadable file never reached Analyze in either run, and no
        // photo was analysed twice.
        Assert.Equal(2, detector.Calls);
    }

    [Fact]
    public async Task PhoneScan_MakesEachPhotoItsOwnEvent_AndLeavesVideosOut()
    {
        using var t = new TempFolder();
        Jpeg(t.File("DCIM/a.jpg"), Blue);
        // Seconds apart from a.jpg, which takes Jpeg's default time of Scans.Morning.
        Jpeg(t.File("DCIM/b.jpg"), Green, Scans.Morning.AddSeconds(2));
        Jpeg(t.File("DCIM/c.jpg"), Gray, Scans.Morning.AddSeconds(4));
        // The clip is not counted in Total, and VideosFound stays 0 for a phone scan.
        File.WriteAllText(t.File("DCIM/clip.avi"), "a video");
        var repo = t.Catalog();

        var summary = await Scans.Run(repo, t.Cards, new PhoneColourDetector(), source: DataSources.Phone);

        // PhoneColourDetector always returns one verdict, so every photo has a finding.
        Assert.Equal((3, 3, 0, 0), (summary.Total, summary.WithFindings, summary.VideosFound, summary.VideosScanned));
        var events = repo.QueryEvents(new ResultFilter());
        // Taken seconds apart, these would be one trigger on a trail camera.
        Assert.Equal(3, events.Count);
        // Blue maps to People, green to Landscape and gray to Other; Order() sorts the tags, so
        // event order does not matter.
        Assert.Equal(["Landscape", "Other", "People"], events.Select(e => e.Best.Detections[0].Tag).Order());
        Assert.Equal(DataSources.Phone, Assert.Single(repo.GetFolders()).Source);
    }

    [Fact]
    public async Task PhoneScan_TakesPathsThatDifferOnlyInCase_AsOneEvent()
    {
        using var t = new TempFolder();
        Jpeg(t.File("DCIM/a.jpg"), Blue);
        // On a case-sensitive file system this is a second file: both are counted and scanned, yet
        // only one event is stored.
        Jpeg(t.File("DCIM/A.jpg"), Blue);
        var repo = t.Catalog();

        var summary = await Scans.Run(repo, t.Cards, new PhoneColourDetector(), source: DataSources.Phone);

        Assert.Equal((2, 2, 0), (summary.Total, summary.Scanned, summary.Errors));
        Assert.Single(repo.QueryEvents(new ResultFilter()));
    }

    [Fact]
    public async Task PausedScan_WaitsForResume_AndCancelledScan_KeepsWhatWasDone()
    {
        using var t = new TempFolder();
        // Five gray photos, a minute apart, so none of them gives a finding.
        for (var i = 0; i < 5; i++) Jpeg(t.File($"IMG_{i}.JPG"), Gray, Scans.Morning.AddMinutes(i));
        var repo = t.Catalog();
        using var cts = new CancellationTokenSource();
        // Cancel arrives while the second photo is being analysed, as a click on Cancel would.
        var detector = new ColourDetector { OnAnalyze = n => { if (n == 2) cts.Cancel(); } };
        var gate = new PauseGate();
        // The gate is paused before RunAsync starts, so the work must wait at the gate.
        gate.Pause();

        var run = new ScanService(repo, detector).RunAsync(t.Cards, null, gate, 1, cts.Token);
        // After 300 ms, no Analyze call and an unfinished task show that the run is held by the
        // gate.
        await Task.Delay(300);
        Assert.Equal(0, detector.Calls);
        Assert.False(run.IsCompleted);

        gate.Resume();
        var summary = await run;

        Assert.True(summary.Cancelled);
        // The cancel is raised inside the second call, and that photo still counts as scanned: 2
        // of 5.
        Assert.Equal((5, 2), (summary.Total, summary.Scanned));
        // Only the two analysed photos have file states.
        Assert.Equal(2, repo.GetFileStates(repo.EnsureFolder(t.Cards)).Count);
        // A cancelled scan neither drops unwalked files nor counts as a finished scan.
        Assert.Null(Assert.Single(repo.GetFolders()).LastScanUtc);
    }
}
