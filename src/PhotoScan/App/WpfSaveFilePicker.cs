/*
 * Shows the standard Save As dialog limited to .csv files. It returns the chosen path, or null if
 * the dialog is cancelled.
 */
using Microsoft.Win32;

namespace PhotoScan.App;

/// <summary>
/// A Windows Save As dialog for the CSV export.
/// </summary>
public sealed class WpfSaveFilePicker : ISaveFilePicker
{
    public string? PickCsv(string title, string defaultFileName, string? startFolder)
    {
        var dlg = new SaveFileDialog
        {
            Title = title,
            FileName = defaultFileName,
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
        };

        // The start folder is used only when it names an existing directory. Otherwise the dialog
        // picks its own default.
        if (!string.IsNullOrWhiteSpace(startFolder) && Directory.Exists(startFolder))
            dlg.InitialDirectory = startFolder;

        // ShowDialog returns a nullable bool, and only true counts as a choice.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
