/*
 * Finds people by running the YOLOX-S session on a 640x640 letterboxed copy of the image and
 * returning person boxes in image coordinates, best first. One letterbox value both renders the
 * padded input and maps each decoded box back, so the two must stay paired. Output rows are walked
 * in stride order 8, 16, 32. A row is decoded only when its person score reaches minScore, and the
 * kept boxes are then pruned with NMS at IoU 0.45.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// <summary>
/// Finds people (COCO class 0) in an image with YOLOX-S.
/// </summary>
public sealed class PersonDetector : IDisposable
{
    private const int Size = 640; // input resolution the model was trained at
    /// <summary>
    /// At 640 the grids are 80, 40 and 20 cells wide, giving 6400 + 1600 + 400 = 8400 rows; this
    /// order must match the model's output row order.
    /// </summary>
    private static readonly int[] Strides = [8, 16, 32]; // strides of the three prediction grids

    private readonly InferenceSession _session;
    private readonly string _inputName;

    public PersonDetector(string modelPath)
    {
        _session = new InferenceSession(modelPath, SessionSettings.Create());
        _inputName = _session.InputNames[0];
    }

    /// <param name="minScore">Lowest combined (objectness × class) score to report.</param>
    public List<RawBox> Detect(SKBitmap image, float minScore)
    {
        var lb = Letterbox.For(image.Width, image.Height, Size);
        using var padded = lb.Render(image);

        // YOLOX takes BGR planes with raw 0-255 values.
        var input = new DenseTensor<float>([1, 3, Size, Size]);
        var pixels = input.Buffer.Span;
        var plane = Size * Size;
        var rgba = padded.GetPixelSpan();
        for (var i = 0; i < plane; i++)
        {
            // Each pixel is four bytes read as R, G, B, A, so pixel 0's blue byte fills plane 0,
            // green fills plane 1 and red fills plane 2.
            var offset = i * 4;
            pixels[i] = rgba[offset + 2];
            pixels[plane + i] = rgba[offset + 1];
            pixels[2 * plane + i] = rgba[offset];
        }

        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, input)]);
        var output = results.First().AsTensor<float>();
        var data = output.ToArray();
        var attrs = output.Dimensions[2]; // 5 + 80

        var raw = new List<RawBox>();
        var anchor = 0;
        foreach (var stride in Strides)
        {
            var grid = Size / stride;
            for (var gy = 0; gy < grid; gy++)
            {
                for (var gx = 0; gx < grid; gx++, anchor++)
                {
                    // The anchor count keeps running across strides, so the first stride-16 cell
                    // reads row 6400.
                    var row = anchor * attrs;
                    var objectness = data[row + 4];

                    // Objectness times the COCO person probability, so "is there something"
                    // and "is it a person" become one threshold.
                    var score = objectness * data[row + 5];
                    if (score < minScore) continue;

                    // Offsets are in cell units: with stride 8, gx 10 and an offset of 0.5, cx is
                    // (0.5 + 10) * 8 = 84 in the 640 space, and a size value of 0 gives w = exp(0)
                    // * 8 = 8.
                    var cx = (data[row + 0] + gx) * stride;
                    var cy = (data[row + 1] + gy) * stride;
                    var w = MathF.Exp(data[row + 2]) * stride;
                    var h = MathF.Exp(data[row + 3]) * stride;
                    raw.Add(lb.ToImageBox(MdClass.Person, score, cx, cy, w, h, image.Width, image.Height));
                }
            }
        }

        return Nms.Apply(raw, 0.45f).OrderByDescending(b => b.Score).ToList();
    }

    public void Dispose() => _session.Dispose();
}
