namespace PhotoScan.Core.Video;

/// <summary>
/// Pulls the sampled preview frames out of a video so the analyzer can work on
/// them as ordinary images. FfmpegVideoFrameSource implements it
/// by decoding with ffmpeg.
/// </summary>
public interface IVideoFrameSource
{
    /// <summary>
    /// Version key for this frame source (e.g. "ffmpeg-n8.1"). Each catalog
    /// records it; switching the bundled ffmpeg version forces videos
    /// in other catalogs to be re-analyzed by their own next run.
    /// </summary>
    string Key { get; }

    /// <summary>The kept frames (as full-size pictures) and the video's length in frames, or null if the file cannot be read as video.</summary>
    VideoFrames? Extract(byte[] videoBytes);
}

/// <summary>The single source of truth for the video preview sampling rules.</summary>
public static class VideoRules
{
    /// <summary>Preview-sampling version; part of each video's analyzed state.</summary>
    public const int Version = 1;

    /// <summary>At most this many frames are read and kept per video.</summary>
    public const int MaxFrames = 5;

    /// <summary>Meaningfully different frames must be at least this long apart.</summary>
    public const double MinGapSeconds = 1.0;

    /// <summary>Tiny comparison image width.</summary>
    public const int TinyWidth = 160;

    /// <summary>Tiny comparison image height.</summary>
    public const int TinyHeight = 90;

    /// <summary>A pixel changes only when some color channel differs by at least this much.</summary>
    public const int PixelDelta = 25;

    /// <summary>At least this many pixels must change to count as a different frame.</summary>
    public const int MinChangedPixels = 30;

    /// <summary>The bottom 8% is treated as likely subtitle area.</summary>
    public const double IgnoreBottomFraction = 0.08;
}
