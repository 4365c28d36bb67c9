/*
 * The frames a frame source kept from one video, each with its time, and the video's length.
 * Disposing it disposes the frame bitmaps.
 */
using SkiaSharp;

namespace PhotoScan.Core.Video;

/// <summary>One kept frame: its time from the start of the video, in seconds, and the picture.</summary>
public sealed record VideoFrame(double Seconds, SKBitmap Image);

/// <summary>What <see cref="IVideoFrameSource.Extract"/> returns; owns the frame bitmaps.</summary>
public sealed class VideoFrames(IReadOnlyList<VideoFrame> frames, double durationSeconds) : IDisposable
{
    public IReadOnlyList<VideoFrame> Frames => frames;

    public double DurationSeconds => durationSeconds;

    public void Dispose()
    {
        foreach (var frame in frames) frame.Image.Dispose();
    }
}
