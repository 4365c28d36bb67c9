/*
 * Loads the person detector and the scene classifier from a verified models folder and turns each
 * image into exactly one tag. Analyze runs person detection first. The scene classifier runs only
 * if no box reaches PhoneRules.PersonScore, and PhoneRules.Decide then picks People, Landscape or
 * Other.
 */
using SkiaSharp;

namespace PhotoScan.Core.Detection;

/// <summary>
/// The <c>phone</c> content model: one detector (<see cref="PersonDetector"/>) that finds
/// people, and one classifier (<see cref="SceneClassifier"/>) that separates
/// scenery from everything else. The detector's box is the tag box. The classifier decides
/// only the one-word "what kind of picture is this" label.
/// </summary>
public sealed class PhoneDetector : IObjectDetector
{
    public string ModelKey => ModelManifest.PhoneModelKey;

    private readonly PersonDetector _people;
    private readonly SceneClassifier _scene;

    private PhoneDetector(PersonDetector people, SceneClassifier scene)
    {
        _people = people;
        _scene = scene;
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> if a model is missing or fails verification.</summary>
    public static PhoneDetector Load(string? modelsFolder = null)
    {
        // A folder passed in wins; otherwise one is searched for, and if none is found loading
        // stops before any session is built.
        modelsFolder ??= ModelManifest.FindModelsFolder()
                         ?? throw new InvalidOperationException(
                             "The model files were not found. Run tools\\prepare-models.ps1 first.");

        var problem = ModelManifest.VerifyPhone(modelsFolder);
        if (problem is not null) throw new InvalidOperationException(problem);

        // If the classifier fails to load, the detector already created is disposed before the
        // exception is rethrown, so its session is not left open.
        var people = new PersonDetector(Path.Combine(modelsFolder, ModelManifest.PersonFile));
        try
        {
            return new PhoneDetector(people,
                new SceneClassifier(Path.Combine(modelsFolder, ModelManifest.SceneFile)));
        }
        catch
        {
            people.Dispose();
            throw;
        }
    }

    public IReadOnlyList<DetectionResult> Analyze(SKBitmap image)
    {
        var people = _people.Detect(image, PhoneRules.PersonScore);
        // Detect sorts its boxes best first, so this is the top box; the nullable cast makes an
        // empty list give null rather than a default box.
        var person = people.Cast<RawBox?>().FirstOrDefault();

        // The classifier runs only when nobody confident is in frame. A selfie does not
        // get both "People" and "Landscape" stuck on it.
        var landscape = person is { Score: >= PhoneRules.PersonScore }
            ? 0f
            : _scene.LandscapeProbability(image);

        return [PhoneRules.Decide(person, landscape)];
    }

    public void Dispose()
    {
        _people.Dispose();
        _scene.Dispose();
    }
}
