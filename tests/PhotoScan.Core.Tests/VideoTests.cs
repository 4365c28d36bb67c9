/*
 * Checks the video path in layers. AviVideo pulls the size, rate and H.264 stream out of an AVI.
 * FfmpegRunner decodes that stream into RGBA frames. FfmpegVideoFrameSource keeps the first frame
 * and the frames that change. PreviewMaker renders a first frame, and a scan with a video source
 * stores frame counts, durations and events. Clips come from TestFiles.Avi, and the tool folder
 * from FfmpegFolder.
 */
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Video;
using static PhotoScan.Core.Tests.TestFiles;

namespace PhotoScan.Core.Tests;

/// Trail-camera videos: the AVI reader, the ffmpeg runner, the frame sampling, the preview and the scan.
public class VideoTests
{
    [Fact]
    public void AviVideo_ReadsSizeRateAndAnnexBStream_AndRefusesOtherFiles()
    {
        using var t = new TempFolder();
        // Avi's default is 5 s at 10 fps, so 50 frames are expected.
        var video = AviVideo.Read(File.ReadAllBytes(Avi(t.File("CLIP.AVI"))));

        Assert.Equal((320, 240, 10.0, 50), (video.Width, video.Height, video.Fps, video.FrameCount));
        // The stream starts with the Annex B start code 0, 0, 0, 1.
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, video.AnnexB[..4]);
        Assert.Throws<InvalidDataException>(() => AviVideo.Read(File.ReadAllBytes(Jpeg(t.File("a.jpg"), Gray))));
        // A RIFF header with a WAVE form is refused, just as a JPEG is.
        Assert.Throws<InvalidDataException>(() => AviVideo.Read("RIFF\x04\0\0\0WAVE"u8.ToArray()));
    }

    [Fact]
    public void FfmpegRunner_DecodesEveryNthFrame_AsRgba()
    {
        using var t = new TempFolder();
        var video = AviVideo.Read(File.ReadAllBytes(Avi(t.File("CLIP.AVI"), redFrom: 2))); 

        // Taking every 10th of 50 frames gives 5 frames, at 0, 1, 2, 3 and 4 s.
        var frames = new FfmpegRunner(FfmpegFolder()).Frames(video.AnnexB, video.Fps, 10, 320, 240);

        Assert.Equal(5, frames.Count);
        // Each frame holds 4 bytes per pixel.
        Assert.All(frames, f => Assert.Equal(320 * 240 * 4, f.Length));
        // Frame 2 is the one at 2 s, the first with the red square; its centre is at (140, 100).
        var centre = (100 * 320 + 140) * 4;
        // At 1 s the centre is still gray (128), and at 2 s it is red: a high R byte and a low G
        // byte.
        Assert.True(frames[1][centre] < 160 && frames[2][centre] > 180 && frames[2][centre + 1] < 80);
    }

    [Fact]
    public void Extract_KeepsFirstFrameAndChangedOnes_WithTimesAndDuration()
    {
        using var t = new TempFolder();
        var source = new FfmpegVideoFrameSource(new FfmpegRunner(FfmpegFolder()));

        // A 4-second clip with no change keeps only its first frame.
        using (var still = source.Extract(File.ReadAllBytes(Avi(t.File("STILL.AVI"), seconds: 4)))!)
        {
            Assert.Equal([0.0], still.Frames.Select(f => f.Seconds));
            Assert.Equal(4.0, still.DurationSeconds);
        }
        using (var changed = source.Extract(File.ReadAllBytes(Avi(t.File("CHANGE.AVI"), redFrom: 2)))!)
        {
            // The red square appears at 2 s, so that frame is kept as a change.
            Assert.Equal([0.0, 2.0], changed.Frames.Select(f => f.Seconds));
            Assert.Equal(5.0, changed.DurationSeconds);
            Assert.Equal((320, 240), (changed.Frames[1].Image.Width, changed.Frames[1].Image.Height));
        }
        // Bytes that are not an AVI give null rather than an exception.
        Assert.Null(source.Extract("not a video"u8.ToArray()));
    }

    [Fact]
    public void TryCreate_GivesNoSourceAndANote_WhenTheToolFolderIsNotTheApprovedOne()
    {
        // The folder holds a link to the system ffmpeg, and TryCreate does not accept it as the
        // approved version.
        FfmpegFolder();
        var (source, note) = FfmpegVideoFrameSource.TryCreate();

        Assert.Null(source);
        Assert.Contains("does not match the approved version", note);
        Assert.EndsWith("Videos will not be analysed.", note);
    }

    [Fact]
    public void PreviewMakerVideo_RendersTheFirstFrameAsJpeg()
    {
        using var t = new TempFolder();
        // PreviewMaker.Video needs the tool folder in place.
        FfmpegFolder();

        var jpeg = PreviewMaker.Video(Avi(t.File("CLIP.AVI")));

        Assert.NotNull(jpeg);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
        // A JPEG named .avi yields no preview.
        Assert.Null(PreviewMaker.Video(Jpeg(t.File("a.avi"), Gray)));
    }

    [Fact]
    public async Task Scan_AnalysesVideoFrames_AndStoresFrameCountAndDuration()
    {
        using var t = new TempFolder();
        var clip = Avi(t.File("DCIM/CLIP.AVI"), redFrom: 2);
        // The clip ends two hours after Scans.Morning, and the photo takes Scans.Morning itself.
        File.SetLastWriteTimeUtc(clip, Scans.Morning.AddHours(2));
        Jpeg(t.File("DCIM/IMG_0001.JPG"), Red);
        var repo = t.Catalog();
        var source = new FfmpegVideoFrameSource(new FfmpegRunner(FfmpegFolder()));

        var summary = await Scans.Run(repo, t.Cards, new ColourDetector(), source);

        // Two files: the clip is the one video scanned, and both the red photo and the red-square
        // clip have findings.
        Assert.Equal((2, 1, 2), (summary.Total, summary.VideosScanned, summary.WithFindings));
        var folderId = repo.EnsureFolder(t.Cards);
        // A video's state carries VideoKey, not the photo model key.
        Assert.Equal(ModelManifest.VideoKey, repo.GetFileStates(folderId)[Path.Combine("DCIM", "CLIP.AVI")].ModelKey);
        using (var conn = repo.Db.Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT DurationMs, FramesAnalysed, TakenAt FROM Files WHERE Kind = 'Video'";
            using var rd = cmd.ExecuteReader();
            Assert.True(rd.Read());
            // 5 s is 5000 ms, and the two frames Extract keeps (0 s and 2 s) are the ones
            // analysed.
            Assert.Equal((5000, 2), (rd.GetInt32(0), rd.GetInt32(1)));
            // A video's day is when the recording started: its file time less its length.
            Assert.Equal(Scans.Morning.AddHours(2).AddSeconds(-5).ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss"), rd.GetString(2));
        }
        // Only the frame with a finding is kept as a picture.
        Assert.Single(Directory.GetFiles(repo.Db.FramesFolder));

        var videoEvent = Assert.Single(repo.QueryEvents(new ResultFilter(Source: "Video")));
        // The only still kept is the 2 s frame with the red square.
        Assert.Equal(2.0, Assert.Single(videoEvent.Stills).FrameSeconds);
        Assert.False(Assert.Single(repo.QueryEvents(new ResultFilter(Source: "Photo"))).Best.IsFrame);

        var stats = repo.GetStatistics(folderId);
        // One photo and one video, each with a finding, make two separate events: one at Morning
        // and one about two hours later, both tagged Animal.
        Assert.Equal((1, 1, 1, 1, 2, 2), (stats.PhotosTotal, stats.PhotosWithObjects, stats.VideosTotal,
            stats.VideosWithObjects, stats.EventsTotal, stats.EventsPerTag[Tags.Animal]));
    }
}
