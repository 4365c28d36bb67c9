/*
 * The folder chooser the Scan page asks for; WpfFolderPicker is the window's own.
 */
namespace PhotoScan.App;

public interface IFolderPicker
{
    /// <summary>The chosen folder, or null when the user dismisses the dialog.</summary>
    string? Pick(string title, string? startFolder);
}
