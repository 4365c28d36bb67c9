/*
 * Settings values saved as JSON by SettingsStore, with their defaults.
 */
namespace PhotoScan.Core.Settings;

public sealed class AppSettings
{
    public string? LastFolder { get; set; }
    public bool DeleteEmptyAfterScan { get; set; }
    public string DataSource { get; set; } = "TrailCam";
}
