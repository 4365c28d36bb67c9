/*
 * Detect renders the image into a 1280x768 letterbox, copies it into a 1x3x768x1280 float tensor,
 * runs the session and scans the first output row by row. A row survives only if its objectness,
 * and objectness times its best class score, both reach 0.2. Its box is mapped back to normalised
 * image coordinates through the same Letterbox, and the surviving boxes go to Nms.Apply with 0.45.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// Runs MegaDetector on ONNX Runtime: letterbox to 1280x768, scale pixels to 0..1, forward and
/// read rows of cx,cy,w,h,objectness followed by one score per class. Each row keeps its best
/// class (objectness × class score); overlapping boxes are then suppressed.
public sealed class MegaDetector : IDisposable
{
    private const float MinConfidence = 0.2f;
    private readonly InferenceSession _session;
    private readonly string _inputName;

    public MegaDetector(string modelPath)
    {
        _session = new InferenceSession(modelPath, SessionSettings.Create());
        // Only the first model input is fed.
        _inputName = _session.InputNames[0];
    }

    public List<RawBox> Detect(SKBitmap image)
    {
        var lb = Letterbox.For(image.Width, image.Height, ModelManifest.MegaDetectorInputWidth, ModelManifest.MegaDetectorInputHeight);
        using var padded = lb.Render(image);
        var input = new DenseTensor<float>(new[] { 1, 3, ModelManifest.MegaDetectorInputHeight, ModelManifest.MegaDetectorInputWidth }, false);
        FillTensor(padded, input.Buffer.Span, ModelManifest.MegaDetectorInputHeight * ModelManifest.MegaDetectorInputWidth);
        using var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) });
        var output = results.First().AsTensor<float>();
        var dims = output.Dimensions;  // [1, N, 5 + classes]
        var total = dims[1];
        var rowLen = dims[2];
        // The output is copied to a flat array, so row i starts at i × rowLen.
        var flat = output.ToArray();
        var raw = new List<RawBox>();
        for (var i = 0; i < total; i++)
        {
            var row = i * rowLen;           // [cx, cy, w, h, objectness, class scores...]
            var conf = flat[row + 4];
            if (conf < MinConfidence) continue;

            var bestClass = -1;
            var bestScore = 0f;
            for (var c = 0; c < rowLen - 5; c++)
            {
                var score = conf * flat[row + 5 + c];
                // Strict comparison keeps the lower class on a tie; for example, objectness 0.5
                // with class scores 0.9 and 0.3 yields class 0 at 0.45.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestClass = c;
                }
            }
            // bestClass stays −1 when every product is zero.
            if (bestClass < 0 || bestScore < MinConfidence) continue;

            raw.Add(lb.ToImageBox(
                bestClass, bestScore,
                flat[row], flat[row + 1], flat[row + 2], flat[row + 3],
                image.Width, image.Height));
        }
        return Nms.Apply(raw, TagRules.NmsIou);
    }

    // Writes an RGBA bitmap into planar R, G, B floats in 0..1.
    internal static void FillTensor(SKBitmap rgba, Span<float> dest, int plane)
    {
        var span = rgba.GetPixelSpan();
        // plane must equal the bitmap's pixel count; stepping by 4 reads R, G and B and skips
        // alpha.
        for (var j = 0; j < plane; j++)
        {
            var p = j * 4;
            dest[j]          = span[p] / 255f;
            dest[plane + j]  = span[p + 1] / 255f;
            dest[2 * plane + j] = span[p + 2] / 255f;
        }
    }

    public void Dispose() => _session.Dispose();
}

// Full graph optimisation, one thread, sequential execution.
internal static class SessionSettings
{
    /// <summary>
    /// Each call builds new options with one intra-op thread and one inter-op thread.
    /// </summary>
    public static SessionOptions Create() => new()
    {
        IntraOpNumThreads = 1,
        InterOpNumThreads = 1,
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
    };
}
