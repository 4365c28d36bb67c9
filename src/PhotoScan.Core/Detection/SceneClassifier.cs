/*
 * Stretches the whole image to 224x224, normalizes each RGB channel with the fixed mean and
 * standard deviation, runs the session and turns the logits into softmax probabilities.
 * LandscapeProbability then sums the probabilities at the indices in
 * PhoneRules.LandscapeCategories, and each of those indices must lie inside the output array.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// <summary>
/// Places365 ResNet-18: what kind of place is in the picture, rather than which objects
/// are in it. Input is 224x224 RGB, stretched (not cropped or letterboxed) and normalized
/// with the ImageNet mean and standard deviation.
///
/// Only the summed softmax probability of the "landscape" categories is used, not
/// which of the 365 won.
/// </summary>
public sealed class SceneClassifier : IDisposable
{
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];
    private const int Size = 224;

    private readonly InferenceSession _session;
    private readonly string _inputName;

    public SceneClassifier(string modelPath)
    {
        _session = new InferenceSession(modelPath, SessionSettings.Create());
        _inputName = _session.InputNames[0];
    }

    public float[] Probabilities(SKBitmap image)
    {
        // Rgba8888 fixes the byte order read below as R, G, B, A. Drawing into the full 224 square
        // stretches the source, so its aspect ratio is not kept.
        using var resized = new SKBitmap(new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(resized))
        using (var img = SKImage.FromBitmap(image))
            canvas.DrawImage(img, new SKRect(0, 0, Size, Size), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

        var input = new DenseTensor<float>([1, 3, Size, Size]);
        var pixels = input.Buffer.Span;
        var plane = Size * Size;
        var rgba = resized.GetPixelSpan();
        for (var i = 0; i < plane; i++)
        {
            var offset = i * 4;
            // Example: a red byte of 255 becomes (1 - 0.485) / 0.229 ≈ 2.25, and a red byte of 0
            // becomes -0.485 / 0.229 ≈ -2.12.
            pixels[i] = (rgba[offset + 0] / 255f - Mean[0]) / Std[0];
            pixels[plane + i] = (rgba[offset + 1] / 255f - Mean[1]) / Std[1];
            pixels[2 * plane + i] = (rgba[offset + 2] / 255f - Mean[2]) / Std[2];
        }

        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, input)]);
        var logits = results.First().AsTensor<float>().ToArray();
        // Subtracting the largest logit before Exp keeps it from overflowing and leaves the result
        // unchanged: logits 2 and 1 give 1 and 0.368, which sum to 1.368, so the probabilities are
        // 0.731 and 0.269.
        var max = logits.Max();
        var exp = logits.Select(l => MathF.Exp(l - max)).ToArray();
        var sum = exp.Sum();
        for (var i = 0; i < exp.Length; i++) exp[i] /= sum;
        return exp;
    }

    public float LandscapeProbability(SKBitmap image)
    {
        var probabilities = Probabilities(image);
        var total = 0f;
        // The set holds each index once, so no category is counted twice and the total stays
        // within 0 to 1.
        foreach (var category in PhoneRules.LandscapeCategories) total += probabilities[category];
        return total;
    }

    public void Dispose() => _session.Dispose();
}
