/*
 * The frame source the app uses: reads the AVI, decodes it with the bundled ffmpeg and keeps the
 * preview frames by the rules in VideoRules.
 */
using System.Runtime.InteropServices;
using PhotoScan.Core.Detection;
using SkiaSharp;

namespace PhotoScan.Core.Video;

public sealed class FfmpegVideoFrameSource(FfmpegRunner runner) : IVideoFrameSource
{
    private const string NoVideo = "Videos will not be analysed.";

    public string Key => ModelManifest.VideoKeySuffix;

    /// <summary>A source when the tool folder is found and matches its pin; otherwise none and a note saying why.</summary>
    public static (IVideoFrameSource? Source, string? Note) TryCreate()
    {
        var folder = FfmpegRunner.FindFolder();
        if (folder is null)
            return (null, $"The video tool (ffmpeg) was not found. {NoVideo}");
        var problem = ModelManifest.VerifyFfmpeg(folder);
        return problem is null ? (new FfmpegVideoFrameSource(new FfmpegRunner(folder)), null) : (null, $"{problem} {NoVideo}");
    }

    public VideoFrames? Extract(byte[] videoBytes)
    {
        AviVideo video;
        try { video = AviVideo.Read(videoBytes); }
        catch (InvalidDataException) { return null; }
        if (video.Width <= 0 || video.Height <= 0) return null;

        // One decoded frame per MinGapSeconds: frames closer together could never both be kept.
        var step = Math.Max(1, (int)Math.Round(video.Fps * VideoRules.MinGapSeconds));
        var kept = new List<VideoFrame>();
        byte[]? lastTiny = null;
        var lastSeconds = double.NegativeInfinity;
        var decoded = runner.Frames(video.AnnexB, video.Fps, step, video.Width, video.Height);
        for (var i = 0; i < decoded.Count && kept.Count < VideoRules.MaxFrames; i++)
        {
            var seconds = i * step / video.Fps;
            if (seconds - lastSeconds < VideoRules.MinGapSeconds) continue;
            var image = ToBitmap(decoded[i], video.Width, video.Height);
            var tiny = Tiny(image);
            if (lastTiny is not null && !Differs(lastTiny, tiny)) { image.Dispose(); continue; }
            kept.Add(new VideoFrame(seconds, image));
            lastTiny = tiny;
            lastSeconds = seconds;
        }
        return new VideoFrames(kept, video.FrameCount / video.Fps);
    }

    private static SKBitmap ToBitmap(byte[] rgba, int width, int height)
    {
        var image = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        Marshal.Copy(rgba, 0, image.GetPixels(), rgba.Length);
        return image;
    }

    private static byte[] Tiny(SKBitmap image)
    {
        using var tiny = image.Resize(new SKImageInfo(VideoRules.TinyWidth, VideoRules.TinyHeight,
            SKColorType.Rgba8888, SKAlphaType.Opaque), new SKSamplingOptions(SKFilterMode.Linear));
        return tiny.Bytes;
    }

    // Counts pixels above the ignored bottom band whose R, G or B moved by at least PixelDelta.
    private static bool Differs(byte[] a, byte[] b)
    {
        var rows = (int)(VideoRules.TinyHeight * (1 - VideoRules.IgnoreBottomFraction));
        var changed = 0;
        for (var p = 0; p < rows * VideoRules.TinyWidth; p++)
        {
            var o = p * 4;
            if (Math.Abs(a[o] - b[o]) >= VideoRules.PixelDelta || Math.Abs(a[o + 1] - b[o + 1]) >= VideoRules.PixelDelta
                || Math.Abs(a[o + 2] - b[o + 2]) >= VideoRules.PixelDelta)
                if (++changed >= VideoRules.MinChangedPixels) return true;
        }
        return false;
    }
}
