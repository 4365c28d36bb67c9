/*
 * Tests the catalog built by really scanning two small folders: event listing and its filters,
 * finding an event again by id, statistics per folder and over all folders, the folder list and
 * forgetting one folder, where the database makes its side folders, and how settings are saved and
 * loaded. Each test works in its own TempFolder, which is disposed at the end. The catalog is
 * filled only through Scans.Run, so every query sees what a scan wrote.
 */
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Settings;
using static PhotoScan.Core.Tests.TestFiles;

namespace PhotoScan.Core.Tests;

/// The Results page (QueryEvents, GetEvent, GetStatistics) and the Settings page (folders, settings file).
public class CatalogTests
{
    /// <summary>
    /// Builds the shared fixture and scans A, then B, with ColourDetector. EnsureFolder is called
    /// after both scans, so it returns the ids that the events already carry, as the FolderId
    /// checks expect.
    /// </summary>
    private static async Task<(CatalogRepository Repo, long A, long B)> TwoFolders(TempFolder t)
    {
        var repo = t.Catalog();
        // This EXIF time, 2024:05:01 06:30:00, is what the first event later reports as StartedAt.
        Jpeg(t.File("A/IMG_0001.JPG"), Red, exifTaken: "2024:05:01 06:30:00");
        Jpeg(t.File("A/IMG_0002.JPG"), Gray, Scans.Morning.AddHours(1));
        // The June date of B's only photo is what places it after the 2024-05-15 cut in the date
        // filters.
        Jpeg(t.File("B/IMG_0001.JPG"), Blue, new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc));
        await Scans.Run(repo, t.File("A"), new ColourDetector());
        await Scans.Run(repo, t.File("B"), new ColourDetector());
        return (repo, repo.EnsureFolder(t.File("A")), repo.EnsureFolder(t.File("B")));
    }

    [Fact]
    public async Task QueryEvents_FiltersByFolderTagAndDate_AndGetEventFindsTheEventAgain()
    {
        using var t = new TempFolder();
        var (repo, a, b) = await TwoFolders(t);

        // Only events with findings are listed, oldest first.
        var all = repo.QueryEvents(new ResultFilter());
        // Two events are listed, A's red photo and B's blue one. A's gray photo has no finding and
        // so is left out. A comes first because May precedes June.
        Assert.Equal([a, b], all.Select(e => e.FolderId));
        Assert.Equal("2024-05-01T06:30:00", all[0].StartedAt); // from EXIF, not the file time
        Assert.Equal(b, Assert.Single(repo.QueryEvents(new ResultFilter(FolderId: b))).FolderId);
        Assert.Equal(a, Assert.Single(repo.QueryEvents(new ResultFilter(Tag: Tags.Animal))).FolderId);
        // No photo here gives a Truck tag, so the tag filter returns an empty list rather than
        // failing.
        Assert.Empty(repo.QueryEvents(new ResultFilter(Tag: Tags.Truck)));
        // FromDate and ToDate take a bare date. 2024-05-15 falls between A's May event and B's
        // June event, so each bound keeps exactly one of them.
        Assert.Equal(b, Assert.Single(repo.QueryEvents(new ResultFilter(FromDate: "2024-05-15"))).FolderId);
        Assert.Equal(a, Assert.Single(repo.QueryEvents(new ResultFilter(ToDate: "2024-05-15"))).FolderId);

        // The event id from the listing leads back to A's red photo as Best, with its single
        // Animal detection. An unknown id gives null rather than an exception.
        var found = repo.GetEvent(all[0].EventId)!;
        Assert.Equal("IMG_0001.JPG", found.Best.RelPath);
        Assert.Equal(Tags.Animal, Assert.Single(found.Best.Detections).Tag);
        Assert.Null(repo.GetEvent(999));
    }

    [Fact]
    public async Task GetStatistics_CountsPhotosEventsAndTags_PerFolderAndInAll()
    {
        using var t = new TempFolder();
        var (repo, a, _) = await TwoFolders(t);

        // Folder A has two photos, one with a finding. The red and gray photos form two events,
        // one with objects and one empty. Person is answered with 0.
        var one = repo.GetStatistics(a);
        Assert.Equal((2, 1, 1, 2, 1, 1), (one.PhotosTotal, one.PhotosWithObjects, one.PhotosWithoutObjects,
            one.EventsTotal, one.EventsWithObjects, one.EventsEmpty));
        Assert.Equal((1, 0), (one.EventsPerTag[Tags.Animal], one.EventsPerTag[Tags.Person]));

        // With no folder id the figures span both folders: three photos, two of them with
        // findings, and B's blue photo gives the one Person event.
        var every = repo.GetStatistics();
        Assert.Equal((3, 2, 1), (every.PhotosTotal, every.PhotosWithObjects, every.EventsPerTag[Tags.Person]));
    }

    [Fact]
    public async Task GetFolders_ReportsEachScannedFolder_AndClearFolderForgetsOne()
    {
        using var t = new TempFolder();
        var (repo, a, b) = await TwoFolders(t);

        // The tuples give path, files scanned and files with findings: A has 2 and 1, B has 1 and
        // 1. The thumbs folder holds two files, as many as there are photos with findings.
        var folders = repo.GetFolders();
        Assert.Equal([(t.File("A"), 2, 1), (t.File("B"), 1, 1)], folders.Select(f => (f.Path, f.FilesScanned, f.FilesWithFindings)));
        Assert.All(folders, f => Assert.NotNull(f.LastScanUtc));
        Assert.Equal(2, Directory.GetFiles(repo.Db.ThumbsFolder).Length);

        // Clearing A leaves only B in the folder list, only B's event and one thumbnail. The
        // picture files on disk are not touched.
        repo.ClearFolder(a);

        Assert.Equal(b, Assert.Single(repo.GetFolders()).Id);
        Assert.Single(repo.QueryEvents(new ResultFilter()));
        Assert.Single(Directory.GetFiles(repo.Db.ThumbsFolder));
        Assert.True(File.Exists(t.File("A/IMG_0001.JPG"))); // the pictures themselves stay
    }

    /// <summary>
    /// The current directory is process-wide state, so it is switched to the temp root and restored
    /// in finally even when an assertion fails.
    /// </summary>
    [Fact]
    public void CatalogDb_GivenABareFileName_MakesItsFoldersInTheCurrentFolder()
    {
        using var t = new TempFolder();
        var before = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(t.Root);
        try
        {
            var db = new CatalogDb("photoscan.db");
            Assert.True(Directory.Exists(Path.Combine(t.Root, "thumbs")));
            Assert.True(Directory.Exists(Path.Combine(t.Root, "frames")));
        }
        finally { Directory.SetCurrentDirectory(before); }
    }

    [Fact]
    public void SettingsStore_SavesAndLoads_AndStartsFreshWithoutAGoodFile()
    {
        using var t = new TempFolder();
        var path = Path.Combine(t.Root, "Data", "settings.json");
        var store = new SettingsStore(path);
        // With no settings file yet, Load still returns settings, whose LastFolder is null.
        Assert.Null(store.Load().LastFolder);

        store.Save(new AppSettings { LastFolder = @"D:\DCIM", DeleteEmptyAfterScan = true });
        var loaded = store.Load();
        Assert.Equal((@"D:\DCIM", true), (loaded.LastFolder, loaded.DeleteEmptyAfterScan));

        // A file that is not valid JSON makes Load return fresh settings again, so
        // DeleteEmptyAfterScan reads false instead of the true just saved.
        File.WriteAllText(path, "{ broken");
        Assert.False(store.Load().DeleteEmptyAfterScan);
    }
}
