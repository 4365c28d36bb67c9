namespace PhotoScan.App;

/// <summary>
/// The build's number, shown in the window title and behind the "About" link, so
/// over-the-air fixes are easy to tell apart.
///
/// <para><b>Bump <see cref="BuildNumber"/> by one on EVERY change to this app</b>
/// (App.razor, the .razor components, styles.css, code under PhotoScan/).
/// Whoever makes the change edits it - the version reads 0.NN.</para>
/// </summary>
public static class BuildInfo
{
    /// <summary>The last deployed build. Bump it on every app change.</summary>
    public const int BuildNumber = 12;

    /// <summary>"0.12"</summary>
    public static string Number => $"0.{BuildNumber:00}";

    /// <summary>"Version 0.12"</summary>
    public static string VersionText => "Version " + Number;

    /// <summary>"PhotoScan 0.12"</summary>
    public static string Label => "PhotoScan " + Number;
}
