/*
 * Wraps MegaDetector and the vehicle classifier behind IObjectDetector for trail-camera photos.
 * Load finds and checks the model files before opening either model, and Analyze sends each
 * MegaDetector box, plus a truck verdict for confident vehicle boxes, through TagRules.Decide to
 * build the photo's results. The object holds both model instances until Dispose releases them.
 */
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// <summary>
/// Runs both models over one photo and applies TagRules. Created once for the whole import
/// and disposed with it — loading a model costs a couple of seconds, which over a few
/// thousand photos would be the whole job.
/// </summary>
public sealed class ObjectDetector : IObjectDetector, IDisposable
{
    /// <summary>
    /// This is the trail-camera key from ModelManifest, so results from this detector are stored
    /// under the same key that the model hashes and rules version produce.
    /// </summary>
    public string ModelKey => ModelManifest.ModelKey;

    private readonly MegaDetector _mega;
    private readonly VehicleClassifier _vehicles;

    /// <summary>
    /// The constructor is private, so instances come only from Load, after the hash check.
    /// </summary>
    private ObjectDetector(MegaDetector mega, VehicleClassifier vehicles)
    {
        _mega = mega;
        _vehicles = vehicles;
    }

    /// <summary>Checks both models before loading either, so a partial install is reported by name rather than as an opaque ONNX Runtime error.</summary>
    public static ObjectDetector Load(string? modelsFolder = null)
    {
        // An explicit folder is used as given; otherwise the upward search runs, and finding
        // nothing throws before any hashing.
        modelsFolder ??= ModelManifest.FindModelsFolder()
            ?? throw new InvalidOperationException(
                "The model files were not found. Run tools\\prepare-models.ps1 first.");

        var error = ModelManifest.Verify(modelsFolder);
        if (error is not null) throw new InvalidOperationException(error);

        var mega = new MegaDetector(Path.Combine(modelsFolder, ModelManifest.MegaDetectorFile));
        // If the vehicle model fails to load, the MegaDetector already opened is disposed before
        // the exception is rethrown, so a failed Load leaves nothing open.
        try
        {
            var vehicles = new VehicleClassifier(Path.Combine(modelsFolder, ModelManifest.VehicleFile));
            return new ObjectDetector(mega, vehicles);
        }
        catch
        {
            mega.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Detects the boxes in one photo and turns each into a result by way of TagRules.
    /// </summary>
    public IReadOnlyList<DetectionResult> Analyze(SKBitmap image)
    {
        var boxes = _mega.Detect(image);
        var results = new List<DetectionResult>();
        foreach (var box in boxes)
        {
            VehicleVerdict? verdict = null;
            // Only vehicle boxes MegaDetector scores at 0.5 or more are passed to the vehicle
            // model; every other box reaches TagRules without a verdict.
            if (box.ClassId == MdClass.Vehicle && box.Score >= TagRules.ConfidentScore)
                verdict = _vehicles.Classify(image, box);

            // Decide can return null, and such a box adds nothing to the photo's results.
            var result = TagRules.Decide(box, verdict);
            if (result is not null) results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// Both models are released here, so Analyze must not be called after Dispose.
    /// </summary>
    public void Dispose()
    {
        _mega.Dispose();
        _vehicles.Dispose();
    }
}
