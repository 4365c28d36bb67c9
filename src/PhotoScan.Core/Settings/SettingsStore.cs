/*
 * Loads and saves AppSettings as indented JSON at one fixed path, falling back to default settings
 * when the file is missing, unreadable or not valid JSON.
 */
using System.Text.Json;

namespace PhotoScan.Core.Settings;

/// <summary>Reads and writes the app settings as a JSON file.</summary>
public sealed class SettingsStore
{
    private readonly string _path;
    public SettingsStore(string path) => _path = path;

    /// <summary>Missing, unreadable or corrupt settings all start fresh.</summary>
    public AppSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and is replaced by defaults as well.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return new(); }
    }

    public void Save(AppSettings settings)
    {
        // Creating the parent folder first lets a save succeed when that folder does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
