/*
 * Names a vehicle by cropping its box with half the box size of context on each side and
 * letterboxing the crop to 640x640 in BGR, as PersonDetector does. It then runs the COCO session
 * once. For each of the five vehicle classes it keeps the highest objectness times class
 * probability over all output rows, and TagRules.JudgeVehicle turns those five scores into a
 * verdict.
 */
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PhotoScan.Core.Detection;

/// <summary>
/// Runs a COCO detector again on a padded crop around a vehicle box, so that a bicycle,
/// car, motorcycle, bus or truck is named instead of the generic vehicle label.
/// </summary>
public sealed class VehicleClassifier : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;

    public VehicleClassifier(string modelPath)
    {
        _session = new InferenceSession(modelPath, SessionSettings.Create());
        _inputName = _session.InputNames[0];
    }

    public VehicleVerdict Classify(SKBitmap image, RawBox vehicleBox) =>
        TagRules.JudgeVehicle(Scores(image, vehicleBox));

    /// <summary>The five vehicle scores the verdict is made from.</summary>
    public VehicleScores Scores(SKBitmap image, RawBox vehicleBox)
    {
        // Crop returns a new bitmap that belongs to this method, and the using frees it after the
        // pass.
        using var crop = Crop(image, vehicleBox);
        return ScoresForCrop(crop);
    }

    /// <summary>
    /// One forward pass on an already cropped vehicle image, letterboxed to 640x640.
    /// Each vehicle class keeps its best objectness-weighted score over all anchors.
    /// </summary>
    internal VehicleScores ScoresForCrop(SKBitmap crop)
    {
        // Uses the same 640 input and BGR byte order with raw 0-255 values as PersonDetector.
        var lb = Letterbox.For(crop.Width, crop.Height, ModelManifest.VehicleInputSize);
        using var padded = lb.Render(crop);

        var input = new DenseTensor<float>([1, 3, ModelManifest.VehicleInputSize, ModelManifest.VehicleInputSize]);
        var pixels = input.Buffer.Span;
        var plane = ModelManifest.VehicleInputSize * ModelManifest.VehicleInputSize;
        var rgba = padded.GetPixelSpan();
        for (var i = 0; i < plane; i++)
        {
            var offset = i * 4;
            pixels[i] = rgba[offset + 2];
            pixels[plane + i] = rgba[offset + 1];
            pixels[2 * plane + i] = rgba[offset];
        }

        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, input)]);
        var output = results.First().AsTensor<float>();
        var data = output.ToArray();
        var attrs = output.Dimensions[2]; // 5 + 80

        // Pool each class at its own best: the same vehicle surfaces at different anchors
        // and scales. COCO classes: 1 bicycle, 2 car, 3 motorcycle, 5 bus, 7 truck.
        var bestTruck = 0f;
        var bestCar = 0f;
        var bestMotorcycle = 0f;
        var bestBus = 0f;
        var bestBicycle = 0f;
        // Every output row is scanned, whatever its grid, because only the best score for each
        // class matters, not where it was found.
        for (var anchor = 0; anchor < output.Dimensions[1]; anchor++)
        {
            var row = anchor * attrs;
            var objectness = data[row + 4];
            // Rows below 0.05 objectness add nothing. A class never seen above that stays at 0,
            // which JudgeVehicle reads as below TruckScore.
            if (objectness < 0.05f) continue;
            // Class probabilities start at offset 5, so class 2 (car) reads row + 7 and class 7
            // (truck) reads row + 12.
            bestBicycle = Math.Max(bestBicycle, objectness * data[row + 5 + 1]);
            bestCar = Math.Max(bestCar, objectness * data[row + 5 + 2]);
            bestMotorcycle = Math.Max(bestMotorcycle, objectness * data[row + 5 + 3]);
            bestBus = Math.Max(bestBus, objectness * data[row + 5 + 5]);
            bestTruck = Math.Max(bestTruck, objectness * data[row + 5 + 7]);
        }

        return new VehicleScores(bestBicycle, bestCar, bestMotorcycle, bestBus, bestTruck);
    }

    /// <summary>
    /// The vehicle plus context around it, so that a tight box does not leave the
    /// detector too little of the vehicle to judge.
    /// </summary>
    private static SKBitmap Crop(SKBitmap image, RawBox b)
    {
        // Example: X 0.4 and W 0.2 give dx 0.1, so the crop spans 0.3 to 0.7 after clamping to
        // 0..1; on a 1000 px wide image that is pixels 300 to 700.
        var dx = b.W * TagRules.VehicleCropPadding;
        var dy = b.H * TagRules.VehicleCropPadding;
        // Floor on the near edges and Ceiling on the far edges widen the crop to whole pixels
        // rather than cutting into the vehicle.
        var left = (int)Math.Floor(Math.Max(0, b.X - dx) * image.Width);
        var top = (int)Math.Floor(Math.Max(0, b.Y - dy) * image.Height);
        var right = (int)Math.Ceiling(Math.Min(1, b.X + b.W + dx) * image.Width);
        var bottom = (int)Math.Ceiling(Math.Min(1, b.Y + b.H + dy) * image.Height);
        // Max keeps the rectangle at least one pixel wide and one pixel tall, so the bitmap below
        // never has a zero size.
        var rect = new SKRectI(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));

        var dest = new SKBitmap(new SKImageInfo(rect.Width, rect.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(dest);
        // Source and destination rectangles are the same size, so the crop is copied pixel for
        // pixel.
        canvas.DrawBitmap(image, rect, new SKRect(0, 0, rect.Width, rect.Height));
        return dest;
    }

    public void Dispose() => _session.Dispose();
}
