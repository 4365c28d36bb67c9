/*
 * Shows the WPF single-folder picker and returns the chosen folder, or null if the dialog is
 * dismissed.
 */
using Microsoft.Win32;

namespace PhotoScan.App;

/// <summary>
/// The Browse dialog: the Windows folder picker, starting in the given folder
/// when it exists.
/// </summary>
public sealed class WpfFolderPicker : IFolderPicker
{
    public string? Pick(string title, string? startFolder)
    {
        var dlg = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };

        // A blank or missing start folder leaves the dialog at its own default location.
        if (!string.IsNullOrWhiteSpace(startFolder) && Directory.Exists(startFolder))
            dlg.InitialDirectory = startFolder;

        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }
}
