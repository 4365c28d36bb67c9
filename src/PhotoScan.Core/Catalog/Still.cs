/*
 * The other part of Still: whether the still is a frame sampled from a video.
 */
namespace PhotoScan.Core.Catalog;

public sealed partial record Still
{
    /// A frame sampled from a video carries its offset; a photo has none.
    public bool IsFrame => FrameSeconds is not null;
}
