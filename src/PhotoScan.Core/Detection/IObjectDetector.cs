namespace PhotoScan.Core.Detection;

using SkiaSharp;

/// <summary>
/// Finds candidate objects (and person presence) in a decoded image, with
/// normalized bounding boxes and per-candidate confidence. ObjectDetector
/// and PhoneDetector implement it with ONNX models.
/// </summary>
public interface IObjectDetector
{
    /// <summary>
    /// Version key for this detector (e.g. "yolov8s-v1"). Each catalog records
    /// it; switching detectors forces files in other catalogs to be
    /// re-analyzed by their own next run, guarded by that catalog's heartbeat.
    /// </summary>
    string ModelKey { get; }

    /// <summary>Candidate objects and person presence for the image. Read-only.</summary>
    IReadOnlyList<DetectionResult> Analyze(SKBitmap image);
}
