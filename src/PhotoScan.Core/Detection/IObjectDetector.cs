namespace PhotoScan.Core.Detection;

using SkiaSharp;

/// <summary>
/// Finds candidate objects (and person presence) in a decoded image, with
/// normalized bounding boxes and per-candidate confidence (§12). The app
/// provides the real implementation (ONNX YOLOv8s, §3); Core ships a stub.
/// </summary>
public interface IObjectDetector
{
    /// <summary>
    /// Version key for this detector (e.g. "yolov8s-v1"). Each catalog records
    /// it (§19.1); switching detectors forces files in other catalogs to be
    /// re-analyzed by their own next run, guarded by that catalog's heartbeat.
    /// </summary>
    string ModelKey { get; }

    /// <summary>Candidate objects and person presence for the image. Read-only.</summary>
    IReadOnlyList<DetectionResult> Analyze(SKBitmap image);
}
