/*
 * Loads the scanned folders, the statistics and every matching trigger row from the shared
 * repository on a worker thread, using the filter fields bound on the page, then pages the rows 40
 * at a time and builds thumbnails only for the page on screen. Each reload writes the filter and
 * the listed ids back to AppState, and opening the page reads that filter back in. Deleting takes
 * two steps: PrepareDelete or PrepareDeleteFile fills _pending with an EmptyCleanup preview, then
 * RunDelete moves the files and reloads. _busy keeps these steps from overlapping.
 */
using Microsoft.AspNetCore.Components;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Cleanup;
using PhotoScan.Core.Detection;

namespace PhotoScan.App.Pages;

public partial class Results
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private ImageService Images { get; set; } = null!;

    [Inject]
    private AppState State { get; set; } = null!;

    private const int PageSize = 40;

    /// <summary>
    /// Holds every matching row, not just one page; PageRows takes the visible slice.
    /// </summary>
    private List<EventRow> _rows = [];
    /// <summary>
    /// Keyed by event id and filled only for the current page; a null value shows "No preview".
    /// </summary>
    private Dictionary<long, string> _thumbs = [];
    private List<FolderInfo> _folders = [];
    private ScanStatistics? _stats;
    private bool _loading = true;
    private string? _error;

    private int _page;
    private string? _tag;
    private string _source = "";
    private string _folderText = "";
    private DateTime? _fromDate;
    private DateTime? _toDate;

    /// <summary>
    /// Event ids chosen by the user, kept across page changes and cleared after each delete run.
    /// </summary>
    private readonly HashSet<long> _sel = [];
    private CleanupPreview? _pending;
    /// <summary>
    /// With more than one trigger pending, the user must type DELETE before the move button is
    /// enabled.
    /// </summary>
    private int _pendingEvents;
    private CleanupResult? _result;
    private CleanupProgress? _progress;
    private string _busyText = "";
    private string? _confirm;
    private bool _busy;
    private CancellationTokenSource? _cts;
    private bool _pendingFile;

    private readonly HashSet<long> _open = [];
    private readonly HashSet<long> _loadingOpen = [];
    private readonly Dictionary<long, string?> _filePreviews = [];
    /// <summary>
    /// Keyed by event id and still index, which is the same index the viewer takes as its still
    /// parameter.
    /// </summary>
    private Dictionary<(long Event, int Still), string?> _detailThumbs = [];

    protected override async Task OnInitializedAsync()
    {
        var filter = State.Filter;
        _tag = filter.Tag;
        _source = filter.Source ?? "";
        _folderText = filter.FolderId?.ToString() ?? "";
        _fromDate = DateTime.TryParse(filter.FromDate, out var from) ? from : null;
        // The stored end date is exclusive, one day after the chosen To date, so a day is taken
        // off to show the last day included.
        _toDate = DateTime.TryParse(filter.ToDate, out var to) ? to.AddDays(-1) : null;
        await Reload();
    }

    private IEnumerable<FolderInfo> ShownFolders
    {
        get
        {
            // The empty "All scanned folders" value does not parse, so every folder counts as
            // shown.
            if (long.TryParse(_folderText, out var fid)) return _folders.Where(f => f.Id == fid);
            return _folders;
        }
    }

    /// <summary>
    /// The chips are the distinct tags of the sources of the shown folders; with no folders they
    /// fall back to Tags.All.
    /// </summary>
    private IEnumerable<string> ChipTags =>
        ShownFolders.Any()
            ? ShownFolders.Select(f => f.Source).Distinct().SelectMany(DataSources.TagsFor).Distinct()
            : Tags.All;

    /// <summary>
    /// The trail statistics appear when nothing is scanned yet or when a shown folder has the
    /// TrailCam source.
    /// </summary>
    private bool ShowTrailStats => !ShownFolders.Any() || ShownFolders.Any(f => f.Source == "TrailCam");

    private ResultFilter BuildFilter()
    {
        var folder = long.TryParse(_folderText, out var fid) ? (long?)fid : null;
        return new ResultFilter(
            _tag,
            folder,
            _fromDate?.ToString("yyyy-MM-dd"),
            _toDate?.AddDays(1).ToString("yyyy-MM-dd"),
            _source.Length == 0 ? null : _source);
    }

    private async Task SetTag(string? tag)
    {
        _tag = tag;
        await Reload();
    }

    private async Task Reload()
    {
        // The page goes back to 0 because the new list may be shorter, and the render shows the
        // spinner before the slow query starts.
        _loading = true;
        _page = 0;
        StateHasChanged();

        try
        {
            var filter = BuildFilter();
            // The three repository calls run on the thread pool; their results land in the fields
            // and are read after the await.
            await Task.Run(() =>
            {
                _folders = State.Repo.GetFolders();
                _stats = State.Repo.GetStatistics(filter.FolderId);
                _rows = State.Repo.QueryEvents(filter);
            });
            State.Filter = filter;
            State.ViewIds = _rows.Select(r => r.EventId).ToList();
            await LoadThumbs();
        }
        catch (Exception exception)
        {
            _error = "The list could not be loaded: " + exception.Message
                + " Press Refresh to try again. If a scan is running, wait for it to finish first.";
        }

        // Cleared on failure as well, so the spinner always gives way to the list or to the empty
        // message.
        _loading = false;
    }

    private async Task LoadThumbs()
    {
        // The page is copied first, because PageRows reads _page and _rows, which may change while
        // the work runs.
        var page = PageRows.ToList();
        var folder = State.Repo.Db.ThumbsFolder;
        _thumbs = await Task.Run(() => page.ToDictionary(r => r.EventId, r => Images.Thumbnail(folder, r.Best.ImageName)));
    }

    private async Task Prev()
    {
        // No clamping happens here; the pager disables Previous on the first page and Next on the
        // last.
        _page--;
        await LoadThumbs();
    }

    private async Task Next()
    {
        _page++;
        await LoadThumbs();
    }

    private void Open(EventRow row) => Nav.NavigateTo($"/view/{row.EventId}");

    private async Task ToggleDetails(EventRow r)
    {
        // Remove returns false when the row was closed, so one call both closes an open row and
        // detects a closed one.
        if (!_open.Remove(r.EventId))
        {
            _open.Add(r.EventId);
            var folder = State.Repo.Db.ThumbsFolder;
            _loadingOpen.Add(r.EventId);
            StateHasChanged();
            // Each thumbnail keeps its still index so that a click opens /view at that still.
            var images = await Task.Run(() =>
                r.Stills.Select((s, i) => (i, Images.Thumbnail(folder, s.ImageName))).ToList());
            foreach (var (i, file) in images)
            {
                _detailThumbs[(r.EventId, i)] = file;
            }
            var files = await Task.Run(() => r.Files.Select(m =>
                (m.FileId, Images.Preview(Path.Combine(r.FolderPath, m.RelPath), m.Kind == "Video"))).ToList());
            foreach (var (fileId, thumbnail) in files)
            {
                _filePreviews[fileId] = thumbnail;
            }
            _loadingOpen.Remove(r.EventId);
        }
    }

    /// <summary>
    /// A video plays in its player; a photo opens in the viewer at its
    /// picture, or at the trigger when it has no picture of its own.
    /// </summary>
    private void OpenFile(EventRow r, EventMember m)
    {
        if (m.Kind == "Video")
        {
            PlayVideo(r);
            return;
        }
        // A photo with no still of its own gives -1, and the viewer then opens at the trigger.
        var still = r.Stills.ToList().FindIndex(s => s.FileId == m.FileId);
        Nav.NavigateTo(still >= 0 ? $"/view/{r.EventId}?still={still}" : $"/view/{r.EventId}");
    }

    private async Task PrepareDeleteFile(EventMember m)
    {
        // Stops a second preview from starting while one is still running.
        if (_busy) return;
        _busy = true;
        _busyText = "Working out what would be deleted...";
        _result = null;
        _confirm = null;
        _pending = null;
        StateHasChanged();

        try
        {
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            _pending = await Task.Run(() => cleanup.PreviewFiles([m.FileId]));
            // A single file counts as one trigger, so no typed confirmation is asked for.
            _pendingEvents = 1;
            _pendingFile = true;
        }
        catch (Exception exception)
        {
            _error = "Could not work out what to delete: " + exception.Message + " Nothing was deleted. Try again.";
        }

        _busy = false;
    }

    /// <summary>
    /// Plays the trigger's video in the program Windows has for it.
    /// </summary>
    private void PlayVideo(EventRow r)
    {
        if (r.VideoRelPath == null) return;

        var path = Path.Combine(r.FolderPath, r.VideoRelPath);
        if (!File.Exists(path))
        {
            _error = "The video " + path + " is missing (it may have been deleted, or the drive is not connected).";
            return;
        }

        try
        {
            // With shell execution, Windows starts the program registered for the video's file
            // type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception)
        {
            _error = "The video could not be opened: " + exception.Message;
        }
    }

    private void Toggle(long id, bool on)
    {
        if (on) _sel.Add(id); else _sel.Remove(id);
    }

    private void TogglePage(bool on)
    {
        foreach (var r in PageRows)
        {
            Toggle(r.EventId, on);
        }
    }

    /// <summary>
    /// The Any check is needed because All is true for an empty sequence.
    /// </summary>
    private bool PageAllSelected => PageRows.Any() && PageRows.All(r => _sel.Contains(r.EventId));

    private async Task OnAction(ChangeEventArgs e)
    {
        var action = e.Value?.ToString();
        switch (action)
        {
            case "all":
                // Selects rows on every page, not just the visible one.
                foreach (var r in _rows) _sel.Add(r.EventId);
                break;
            case "none":
                _sel.Clear();
                break;
            case "delsel":
                // Selected ids that are no longer in the list are ignored.
                await PrepareDelete(_rows.Where(r => _sel.Contains(r.EventId)).ToList());
                break;
            case "delall":
                await PrepareDelete(_rows.ToList());
                break;
        }
    }

    private async Task PrepareDelete(List<EventRow> events)
    {
        // An empty list, such as a delete with nothing selected, returns without touching any
        // state.
        if (events.Count == 0 || _busy) return;
        _busy = true;
        _busyText = "Working out what would be deleted...";
        _result = null;
        _confirm = null;
        _pending = null;
        StateHasChanged();

        try
        {
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            _pending = await Task.Run(() =>
                cleanup.PreviewEvents(events.Select(r => (r.FolderId, r.EventKey))));
            _pendingEvents = events.Count;
            _pendingFile = false;
        }
        catch (Exception exception)
        {
            _error = "Could not work out what to delete: " + exception.Message + " Nothing was deleted. Try again.";
        }

        _busy = false;
    }

    private void CancelDelete()
    {
        _pending = null;
        _confirm = null;
    }

    private async Task RunDelete()
    {
        if (_pending == null || _busy) return;
        // A local copy, because _pending is cleared after the run while the worker may still use
        // it.
        var preview = _pending;
        _busy = true;
        _result = null;
        // Starts at 0 of the item count, so the progress spinner appears before the first report.
        _progress = new CleanupProgress(0, preview.Items.Count, null);
        _cts = new CancellationTokenSource();
        StateHasChanged();

        try
        {
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            // The logs folder sits beside the thumbnails folder, under the same parent.
            var logs = Path.Combine(Path.GetDirectoryName(State.Repo.Db.ThumbsFolder)!, "logs");
            // Progress<T> posts its reports to the context in which it was created; InvokeAsync
            // then schedules a render for each report.
            var progress = new Progress<CleanupProgress>(p =>
            {
                _progress = p;
                InvokeAsync(StateHasChanged);
            });
            var token = _cts.Token;
            _result = await Task.Run(() => cleanup.Run(preview, logs, progress, token));
        }
        catch (Exception exception)
        {
            _error = "The delete stopped: " + exception.Message + " Files already moved are in the PhotoScan recycle bin. Press Refresh to see what is left.";
        }

        // Runs after success or failure; the selection is dropped because the deleted triggers may
        // be gone, and Reload refreshes the rows and counts.
        _progress = null;
        _pending = null;
        _confirm = null;
        _sel.Clear();
        _busy = false;
        await Reload();
    }

    /// <summary>
    /// Only signals the token; cleanup.Run decides where to stop, and the result then reads
    /// "Stopped.".
    /// </summary>
    private void StopDelete() => _cts?.Cancel();

    /// <summary>
    /// Uses binary units: 1,610,612,736 bytes gives "1.5 GB", and 524,288 bytes gives "0.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1L << 30
        ? $"{bytes / 1073741824.0:0.0} GB"
        : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>
    /// Page index 1 skips 40 rows and takes rows 40 to 79.
    /// </summary>
    private IEnumerable<EventRow> PageRows => _rows.Skip(_page * PageSize).Take(PageSize);

    private static string Summary(EventRow r)
    {
        var parts = new List<string> { r.PhotoCount == 1 ? "1 photo" : $"{r.PhotoCount} photos" };
        if (r.VideoCount > 0) parts.Add("video " + Path.GetFileName(r.VideoRelPath!));
        var setSize = $"Trigger set: {r.TotalPictures} pictures = " + string.Join(" + ", parts);
        if (r.VideoCount > 0)
        {
            setSize += $" + {r.FramesFromVideo} stills extracted from the video";
        }
        // Only stills that have findings are in Stills, so this splits them into video stills and
        // photos for the "With objects" part.
        var frames = r.Stills.Count(s => s.IsFrame);
        return $"{setSize}. With objects: {r.Stills.Count - frames} photo(s), {frames} video still(s).";
    }

    private static string FormatTaken(string? taken)
    {
        // A null or unparseable time shows as "unknown".
        if (!DateTime.TryParse(taken, out var t)) return "unknown";
        return t.ToString("ddd d MMM yyyy, HH:mm:ss");
    }
}
