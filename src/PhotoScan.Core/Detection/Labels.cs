/*
 * Defines the shared vocabulary for trail-camera detection: the tag strings saved in the catalog,
 * MegaDetector's class ids, and the records a detection passes through. A MegaDetector box arrives
 * as a RawBox; a vehicle box may also get a VehicleVerdict from the truck model; TagRules then
 * turns the two into a DetectionResult carrying one of the Tags.
 */
namespace PhotoScan.Core.Detection;

/// <summary>
/// The labels the detector can give a photo. The strings are what is saved in the catalog
/// and what the user sees, so they are deliberately plain words rather than technical ids.
/// </summary>
public static class Tags
{
    public const string Truck = "Truck";
    public const string Person = "Person";
    public const string Animal = "Animal";
    public const string Other = "Other";

    /// <summary>
    /// DataSources.TagsFor returns this same array for non-phone sources, and PhoneTags.Everything
    /// copies its entries in this order before adding the phone-only tags.
    /// </summary>
    public static readonly string[] All = [Truck, Person, Animal, Other];
}

/// <summary>
/// The classes MegaDetector reports, by the class id it gives them.
/// </summary>
public static class MdClass
{
    /// <summary>
    /// ObjectDetector compares RawBox.ClassId against Vehicle to decide whether a box goes to the
    /// vehicle model.
    /// </summary>
    public const int Animal = 0, Person = 1, Vehicle = 2;

    /// <summary>
    /// Any id outside 0 to 2 falls to the default arm, so an id of 5 gives "object" rather than
    /// throwing.
    /// </summary>
    public static string Name(int id) => id switch
    {
        Animal => "animal",
        Person => "person",
        Vehicle => "vehicle",
        _ => "object",
    };
}

/// <summary>One detection in model terms, as MegaDetector gives it, before any decision made about it.</summary>
public readonly record struct RawBox(int ClassId, float Score, float X, float Y, float W, float H);

/// <summary>
/// The yes/no answer the truck model gives about one vehicle box, together with the label
/// and score it was based on.
/// </summary>
public sealed record VehicleVerdict(bool IsTruck, string Label, float Score);

/// <summary>
/// One conclusion the detector reached about one photo, in the terms the rest of the
/// application uses. The coordinates are the photo's own proportions (0 to 1, left-to-right,
/// top-to-bottom) so the picture can be cropped without knowing its size.
/// </summary>
public sealed record DetectionResult(
    string Tag,
    string Label,
    float Score,
    float X,
    float Y,
    float W,
    float H,
    string? Note = null,
    double? FrameSeconds = null);

/// <summary>
/// The vehicle model's scores for one box, one number for each of the vehicle classes it knows.
/// </summary>
public readonly record struct VehicleScores(float Bicycle, float Car, float Motorcycle, float Bus, float Truck);
