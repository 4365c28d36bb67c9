/*
 * The Save As chooser for a CSV file; WpfSaveFilePicker is the window's own.
 */
namespace PhotoScan.App;

public interface ISaveFilePicker
{
    /// <summary>The chosen path, or null when the user cancels.</summary>
    string? PickCsv(string title, string defaultFileName, string? startFolder);
}
