/*
 * Unit tests of the rules under scanning: tag and vehicle verdicts from box scores, the phone tag
 * choice, non-maximum suppression, letterbox geometry, grouping files into events by time, the
 * file walk, preview sizes and the taken-at time. Most tests work on values alone. The walk,
 * thumbnail and date tests write small files into a TempFolder.
 */
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Events;
using PhotoScan.Core.Scanning;
using SkiaSharp;
using static PhotoScan.Core.Tests.TestFiles;

namespace PhotoScan.Core.Tests;

/// The rules the jobs rest on.
public class RulesTests
{
    /// <summary>
    /// Builds a box with y fixed at 0.1 and height at 0.2, so only the class, the score and the
    /// horizontal extent change between calls.
    /// </summary>
    private static RawBox Box(int classId, float score, float x = 0.1f, float w = 0.2f) => new(classId, score, x, 0.1f, w, 0.2f);

    [Fact]
    public void TagRules_SortBoxesByScoreBandAndClass_AndNameVehiclesByTheirVerdict()
    {
        // A score of 0.19 gives no result. A person at 0.3 becomes Other with the uncertain note.
        // An animal at 0.5 and a person at 0.9 get their own tags.
        Assert.Null(TagRules.Decide(Box(MdClass.Animal, 0.19f), null));
        var weak = TagRules.Decide(Box(MdClass.Person, 0.3f), null)!;
        Assert.Equal(("Other", "person", TagRules.UncertainNote), (weak.Tag, weak.Label, weak.Note));
        Assert.Equal("Animal", TagRules.Decide(Box(MdClass.Animal, 0.5f), null)!.Tag);
        Assert.Equal("Person", TagRules.Decide(Box(MdClass.Person, 0.9f), null)!.Tag);

        // With 0.7 in the fifth vehicle score, the box is a Truck labelled truck. With 0.6 in the
        // second score, it is Other labelled car. Without a verdict it stays a plain vehicle.
        var truck = TagRules.JudgeVehicle(new VehicleScores(0, 0.1f, 0, 0.2f, 0.7f));
        Assert.Equal(("Truck", "truck"), Pair(TagRules.Decide(Box(MdClass.Vehicle, 0.8f), truck)));
        var car = TagRules.JudgeVehicle(new VehicleScores(0, 0.6f, 0, 0, 0.3f));
        Assert.Equal(("Other", "car"), Pair(TagRules.Decide(Box(MdClass.Vehicle, 0.8f), car)));
        Assert.Equal(("Other", "vehicle"), Pair(TagRules.Decide(Box(MdClass.Vehicle, 0.8f), null)));

        // Scores whose highest is 0.2 give a non-truck verdict labelled vehicle, with 0.2 as its
        // score. With 0.6 in the fourth score and 0.55 in the fifth, the label is bus.
        Assert.Equal(new VehicleVerdict(false, "vehicle", 0.2f), TagRules.JudgeVehicle(new VehicleScores(0, 0.1f, 0, 0, 0.2f)));
        Assert.Equal("bus", TagRules.JudgeVehicle(new VehicleScores(0, 0, 0, 0.6f, 0.55f)).Label);

        static (string, string) Pair(DetectionResult? d) => (d!.Tag, d.Label);
    }

    [Fact]
    public void PhoneRules_PreferPeople_ThenLandscape_ElseOther()
    {
        // A person box at 0.45 gives People. At 0.44 with 0.5 it is Landscape, and its box spans
        // the full width. With no box and 0.3 it is Other, scoring 1 − 0.3 = 0.7.
        Assert.Equal("People", PhoneRules.Decide(Box(MdClass.Person, 0.45f), 0.9f).Tag);
        var landscape = PhoneRules.Decide(Box(MdClass.Person, 0.44f), 0.5f);
        Assert.Equal(("Landscape", 0f, 1f), (landscape.Tag, landscape.X, landscape.W));
        var other = PhoneRules.Decide(null, 0.3f);
        Assert.Equal("Other", other.Tag);
        Assert.Equal(0.7f, other.Score, 0.0001f);
    }

    [Fact]
    public void Nms_DropsOverlapsOfOneClass_AndKeepsTheBestScore()
    {
        // Two 2×2 boxes, offset by 1 on each axis, share a 1×1 square. The union is 4 + 4 − 1 = 7,
        // so IoU is 1/7.
        Assert.Equal(1f / 7, Nms.Iou(new RawBox(0, 1, 0, 0, 2, 2), new RawBox(0, 1, 1, 1, 2, 2)), 0.0001f);

        // The class-0 boxes at x 0.1 and 0.11 overlap with IoU about 0.9, so only the 0.9 one
        // stays. The class-0 box at x 0.6 does not touch them, and the class-1 box is judged on
        // its own. The result is ordered by score.
        var kept = Nms.Apply([Box(0, 0.6f), Box(0, 0.9f, x: 0.11f), Box(1, 0.5f), Box(0, 0.7f, x: 0.6f)], TagRules.NmsIou);

        Assert.Equal([0.9f, 0.7f, 0.5f], kept.Select(b => b.Score));
    }

    [Fact]
    public void Letterbox_FitsAndCentresTheImage_AndMapsBoxesBack()
    {
        // Scale 0.256 takes 4000×3000 to 1024×768. The 1280-wide canvas leaves (1280 − 1024) / 2 =
        // 128 of padding on each side and none above.
        var lb = Letterbox.For(4000, 3000, ModelManifest.MegaDetectorInputWidth, ModelManifest.MegaDetectorInputHeight);
        Assert.Equal((0.256f, 128, 0, 1024, 768), (lb.Scale, lb.PadX, lb.PadY, lb.NewW, lb.NewH));

        // Centre 640 with width 256 spans 512 to 768. Minus the 128 of padding and divided by
        // 0.256, that is 1500 to 2500 of 4000 pixels, so x is 0.375 and w is 0.25. Height 800
        // overruns the 768 rows, so y clips to 0 and h to 1.
        var box = lb.ToImageBox(MdClass.Animal, 0.9f, 640, 384, 256, 800, 4000, 3000);
        Assert.Equal(0.375f, box.X, 0.0001f);
        Assert.Equal(0.25f, box.W, 0.0001f);
        Assert.Equal((0f, 1f), (box.Y, box.H)); // clipped to the image

        // The rendered canvas is the full 1280×768. A pixel at x 10 lies in the side padding, gray
        // 114, and the centre pixel carries the source's red.
        using var source = new SKBitmap(400, 300);
        source.Erase(Red);
        using var rendered = lb.Render(source);
        Assert.Equal((1280, 768), (rendered.Width, rendered.Height));
        Assert.Equal(new SKColor(114, 114, 114), rendered.GetPixel(10, 400));
        Assert.Equal(Red.Red, rendered.GetPixel(640, 400).Red);
    }

    [Fact]
    public void EventGrouper_JoinsPhotosToANearbyVideo_AndChainsClosePhotos_PerFolder()
    {
        var t0 = new DateTime(2024, 5, 1, 6, 0, 0);
        // Group maps each file to the first file of its event. IMG_0003 is 8 s after IMG_0002 and
        // stays in that event, but IMG_0004 comes 24 s later and starts a new one. IMG_0006 falls
        // 55 s after the video and joins it. Folder b stays apart even at 1 s.
        var groups = EventGrouper.Group(
        [
            new("a/IMG_0001.JPG", false, t0),
            new("a/IMG_0002.JPG", false, t0.AddSeconds(8)),
            new("a/IMG_0003.JPG", false, t0.AddSeconds(16)),  // 8 s after the last: still the same
            new("a/IMG_0004.JPG", false, t0.AddSeconds(40)),  // a new trigger
            new("a/IMG_0005.AVI", true, t0.AddSeconds(50)),   // a video opens its own
            new("a/IMG_0006.JPG", false, t0.AddSeconds(105)), // within 60 s of the video
            new("a/IMG_0007.JPG", false, t0.AddSeconds(200)),
            new("b/IMG_0001.JPG", false, t0.AddSeconds(1)),   // another folder, another event
        ]);

        Assert.Equal(["a/IMG_0001.JPG", "a/IMG_0001.JPG", "a/IMG_0001.JPG", "a/IMG_0004.JPG", "a/IMG_0005.AVI",
                      "a/IMG_0005.AVI", "a/IMG_0007.JPG", "b/IMG_0001.JPG"],
            groups.OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Value));
    }

    [Fact]
    public void FileWalker_SplitsPhotosFromVideos_AndSkipsTheRecycleBin()
    {
        using var t = new TempFolder();
        // Each file holds one byte: photos with .JPG and .jpeg extensions, an AVI, a PNG, a text
        // file and a JPEG inside RecycleBin.
        foreach (var name in new[] { "b/IMG_2.JPG", "a/IMG_1.jpeg", "a/CLIP.AVI", "a/shot.png", "a/notes.txt", "RecycleBin/a/IMG_0.JPG" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(t.File(name))!);
            File.WriteAllText(t.File(name), "x");
        }

        var camera = FileWalker.Walk(t.Cards);
        // A camera walk keeps only the two JPEGs outside RecycleBin, ordered by relative path. The
        // AVI is the only video, and the PNG and text file are left out.
        Assert.Equal([Path.Combine("a", "IMG_1.jpeg"), Path.Combine("b", "IMG_2.JPG")], camera.Photos.Select(p => p.RelPath));
        Assert.Equal(("Video", t.File("a/CLIP.AVI")), (Assert.Single(camera.Videos).Kind, camera.Videos[0].FullPath));

        // In phone mode the walk finds three photos and collects no videos.
        var phone = FileWalker.Walk(t.Cards, phone: true);
        Assert.Equal(3, phone.Photos.Count);
        Assert.Empty(phone.Videos);
    }

    [Fact]
    public void ThumbnailsAndPreviews_Are320Wide_AndAnUnreadableFileHasNoPreview()
    {
        using var t = new TempFolder();
        using var image = new SKBitmap(640, 480);
        // A 640×480 image scaled to width 320 keeps its 4:3 shape, giving 320×240. The preview of
        // a JPEG gets the same size.
        ThumbnailMaker.Make(image, t.Root, "abc");
        using (var thumb = SKBitmap.Decode(ThumbnailMaker.PathFor(t.Root, "abc")))
            Assert.Equal((320, 240), (thumb.Width, thumb.Height));

        using (var preview = SKBitmap.Decode(PreviewMaker.Photo(Jpeg(t.File("a.jpg"), Red))))
            Assert.Equal((320, 240), (preview.Width, preview.Height));
        // A file that is not a picture and a file that does not exist both give a null preview
        // rather than an exception.
        File.WriteAllText(t.File("b.jpg"), "not a picture");
        Assert.Null(PreviewMaker.Photo(t.File("b.jpg")));
        Assert.Null(PreviewMaker.Photo(t.File("missing.jpg")));
    }

    [Fact]
    public void ReadTakenAt_UsesTheExifDate_AndFallsBackToTheFileTime()
    {
        using var t = new TempFolder();
        // An EXIF time comes back in ISO form, and a photo without one gives null. The file-time
        // fallback turns UTC into local time, so the expected value is built with ToLocalTime and
        // holds in any time zone.
        Assert.Equal("2023-12-31T23:59:58",
            ScanService.ReadTakenAt(File.ReadAllBytes(Jpeg(t.File("a.jpg"), Gray, exifTaken: "2023:12:31 23:59:58"))));
        Assert.Null(ScanService.ReadTakenAt(File.ReadAllBytes(Jpeg(t.File("b.jpg"), Gray))));
        Assert.Equal(new DateTime(2024, 5, 1, 6, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
            ScanService.TakenFromFileTime("2024-05-01T06:00:00.0000000Z"));
    }
}
