/*
 * Previews how the pictures in a folder whose source is "Phone" would be sorted, moves them, or
 * undoes the latest sort. Each PhoneSorter call runs on a background thread. The shared _busy flag
 * keeps Preview, RunSort and Undo from overlapping. Each of them sets the flag, renders so the
 * spinner shows, and clears the flag at the end. Failures become a message in _error instead of
 * propagating.
 */
using Microsoft.AspNetCore.Components;
using PhotoScan.App.Components;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Sorting;

namespace PhotoScan.App.Pages;

/// <summary>
/// The Sort page. After a folder is scanned as a phone folder, this asks for
/// a preview of where each picture would go, and only moves the pictures
/// after the move has been confirmed.
/// </summary>
[Route("/sort")]
public partial class Sort : ComponentBase
{
    private SortPreview? _preview;
    private SortResult? _result;
    /// <summary>
    /// This is non-null only while a sort runs, and the markup uses that to show the counter and
    /// the Stop button instead of the plain spinner.
    /// </summary>
    private (int Done, int Total)? _progress;
    private string? _error;
    private bool _busy, _confirm;
    private CancellationTokenSource? _cts;

    private List<FolderInfo> _phoneFolders = [];
    private string _folderText = "";
    private string _resultTitle = "";
    private string _busyText = "";

    /// <summary>
    /// The logs folder sits beside the thumbnails folder, in the same parent directory.
    /// </summary>
    private string LogFolder => Path.Combine(
        Path.GetDirectoryName(State.Repo.Db.ThumbsFolder)!, "logs");

    private string? LatestLog() => PhoneSorter.LatestLog(LogFolder);

    protected override async Task OnInitializedAsync()
    {
        _phoneFolders = State.Repo.GetFolders().Where(f => f.Source == "Phone").ToList();
        if (_phoneFolders.Count > 0) _folderText = _phoneFolders[0].Id.ToString();
        await Preview();
    }

    private async Task Preview()
    {
        // An empty or non-numeric folder text does nothing here, which is what happens when there
        // are no phone folders.
        if (_busy || !long.TryParse(_folderText, out var folderId)) return;
        _busy = true;
        _busyText = "Working out where each picture goes...";
        _result = null;
        _confirm = false;
        StateHasChanged();
        try
        {
            _preview = await Task.Run(() => new PhoneSorter(State.Repo).Preview(folderId));
        }
        catch (Exception ex)
        {
            _preview = null;
            _error = "The preview could not be made: " + ex.Message
                + " If a scan is running, wait for it to finish, then press Refresh preview.";
        }
        _busy = false;
    }

    private async Task RunSort()
    {
        if (_preview == null || _busy) return;
        var preview = _preview;
        _busy = true;
        _confirm = false;
        _result = null;
        _progress = (0, preview.Items.Count);
        _cts = new CancellationTokenSource();
        StateHasChanged();
        try
        {
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                _progress = p;
                // InvokeAsync runs the re-render on the component's dispatcher.
                InvokeAsync(StateHasChanged);
            });
            var token = _cts.Token;
            _result = await Task.Run(() =>
                new PhoneSorter(State.Repo).Run(preview, LogFolder, progress, token));
            _resultTitle = _result.Cancelled ? "Stopped." : "Finished.";
        }
        catch (Exception ex)
        {
            _error = "The sort stopped: " + ex.Message
                + " Pictures already moved stay where they are, and Undo last sort can put them back.";
        }
        _progress = null;
        // _busy has to be false before Preview is called, or Preview returns at once without
        // refreshing.
        _busy = false;
        // Tell how the folders look now, and keep the result all the same.
        var keep = _result;
        await Preview();
        // Preview sets _result to null, so the result is put back afterwards and stays on screen.
        _result = keep;
    }

    private async Task Undo()
    {
        var log = LatestLog();
        if (log == null || _busy) return;
        _busy = true;
        _busyText = "Moving the pictures back...";
        _result = null;
        StateHasChanged();
        try
        {
            _result = await Task.Run(() => new PhoneSorter(State.Repo).Undo(log));
            _resultTitle = "Undone.";
        }
        catch (Exception ex)
        {
            _error = "The undo stopped: " + ex.Message;
        }
        _busy = false;
        var keep = _result;
        await Preview();
        _result = keep;
    }

    /// <summary>
    /// Before any sort has started, _cts is null and this does nothing.
    /// </summary>
    private void Stop() => _cts?.Cancel();

    /// <summary>
    /// Sizes below 1 GiB show in MB. For example, 524288000 bytes shows as "500.0 MB" and
    /// 1073741824 bytes shows as "1.0 GB".
    /// </summary>
    private static string Size(long bytes) => bytes < (1L << 30)
        ? $"{bytes / 1048576.0:0.0} MB"
        : $"{bytes / 1073741824.0:0.0} GB";
}
