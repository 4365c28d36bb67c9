/*
 * Turns the top person box and a landscape probability into one DetectionResult for the phone
 * model. It checks the person first, then the landscape threshold, and falls back to Other.
 * Coordinates are fractions of the image, so 0, 0, 1, 1 covers the whole frame.
 */
namespace PhotoScan.Core.Detection;

/// <summary>
/// The decision logic of the <c>phone</c> model, and nothing else. The person detector
/// is the only thing that can say "person"; the scene classifier and a threshold decide
/// "scenery" as a whole.
/// </summary>
public static class PhoneRules
{
    /// <summary>
    /// Numbered apart from TagRules.Version, so each model's rules carry their own number.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Lowest person detection score that makes a photo "People".
    /// </summary>
    public const float PersonScore = 0.45f;

    /// <summary>
    /// Summed softmax probability over <see cref="LandscapeCategories"/> from which a
    /// photo counts as "Landscape".
    /// </summary>
    public const float LandscapeScore = 0.5f;

    /// <summary>
    /// Places365 categories of the kinds of place a phone means by a "landscape
    /// photo": water, sand, grass, snow, mountains, cliffs, forest, flowers, fields,
    /// plains, pastures, formations, orchards, vineyards, lawns.
    /// </summary>
    public static readonly IReadOnlySet<int> LandscapeCategories = new HashSet<int>
    {
        30,
        36,
        48,
        73,
        78,
        81,
        94,
        97,
        104,
        110,
        111,
        116,
        117,
        140,
        141,
        150,
        151,
        152,
        163,
        173,
        180,
        186,
        187,
        190,
        194,
        204,
        205,
        224,
        232,
        233,
        234,
        243,
        258,
        271,
        279,
        287,
        288,
        289,
        306,
        309,
        323,
        324,
        341,
        344,
        350,
        355,
        356,
        357,
        359
    };

    /// <summary>
    /// Both thresholds are inclusive: a person score of 0.45 gives People, and a landscape
    /// probability of exactly 0.5 gives Landscape. A null person goes straight to the landscape
    /// test.
    /// </summary>
    public static DetectionResult Decide(RawBox? person, float landscapeProbability)
    {
        if (person is { Score: >= PersonScore })
            return new DetectionResult("People", "person", person.Value.Score,
                person.Value.X, person.Value.Y, person.Value.W, person.Value.H);

        // Whole frame boxes: this is one decision about the whole photo, not several
        // detections drawn wherever the model happened to fire. A rectangle the
        // size of the image states what "Landscape" means.
        if (landscapeProbability >= LandscapeScore)
            return new DetectionResult("Landscape", "scenery", landscapeProbability, 0, 0, 1, 1);

        // The score here is the chance that the photo is not scenery: a landscape probability of
        // 0.3 gives Other at 0.7.
        return new DetectionResult("Other", "other", 1 - landscapeProbability, 0, 0, 1, 1);
    }
}
