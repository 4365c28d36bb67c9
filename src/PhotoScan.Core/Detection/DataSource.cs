/*
 * Names the two photo sources and maps each to its display label and to the tag list that search
 * and export use. The phone tag set is defined here, and Everything joins it with the trail-camera
 * tags.
 */
namespace PhotoScan.Core.Detection;

/// <summary>
/// Vocabulary shared between the scan, search, and export flows. The strings match
/// Photo.DataSource and the filter chips.
/// </summary>
public static class DataSources
{
    public const string TrailCam = "TrailCam";
    public const string Phone = "Phone";

    /// <summary>
    /// Any string other than "Phone", including an unknown value, is labelled as a trail camera.
    /// </summary>
    public static string Label(string source) => source == Phone ? "Phone / iPad / camera" : "Trail cam";

    /// <summary>
    /// The vocabulary search and export filter by, per source: <see cref="PhoneTags.All"/> for
    /// phone photos, <see cref="Tags.All"/> for everything else.
    /// </summary>
    public static string[] TagsFor(string source) =>
        source == Phone ? PhoneTags.All : Tags.All;
}

/// <summary>
/// The tags a phone, iPad or camera photo can be given. <see cref="Everything"/> is the
/// trail-camera tags followed by People and Landscape.
/// </summary>
public static class PhoneTags
{
    public const string People = "People";
    public const string Landscape = "Landscape";
    public const string Other = "Other";

    public static readonly string[] All = [People, Landscape, Other];

    /// <summary>
    /// Everything holds six entries: Truck, Person, Animal and Other from Tags.All, then People and
    /// Landscape. PhoneTags.Other is not added again, so "Other" appears only once.
    /// </summary>
    public static readonly string[] Everything = [.. Tags.All, People, Landscape];
}
