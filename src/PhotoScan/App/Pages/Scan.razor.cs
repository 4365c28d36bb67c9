/*
 * Code-behind for the scan page: it turns the shared app state into display text and passes button
 * clicks on to that state. The page subscribes to the state's Changed event when initialised and
 * unsubscribes on dispose. Each change rerenders through InvokeAsync, so events raised off the
 * render thread are safe to handle. Catalogue statistics are read once per finished summary and
 * cached.
 */
using Microsoft.AspNetCore.Components;
using PhotoScan.App.Components;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Cleanup;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Scanning;

namespace PhotoScan.App.Pages;

/// <summary>Folder picker, progress, and the summary of a finished scan.</summary>
public partial class Scan
{
    private ScanSummary? _statsFor;
    private ScanStatistics? _stats;

    /// <summary>The statistics for the scanned folder, or null when they cannot be read.</summary>
    private ScanStatistics? Stats(ScanSummary s)
    {
        // Comparing references lets repeated renders of the same summary reuse the cache. A failed
        // read caches null, and it is not retried until a new summary object arrives.
        if (!ReferenceEquals(_statsFor, s))
        {
            _statsFor = s;
            try { _stats = State.Repo.GetStatistics(State.Repo.EnsureFolder(Path.GetFullPath(State.Folder))); }
            catch (Exception) { _stats = null; }
        }

        return _stats;
    }

    /// <summary>Rerender when the state changes.</summary>
    protected override void OnInitialized() => State.Changed += OnChanged;

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => State.Changed -= OnChanged;

    private static string ProgressText(ScanProgress? p)
    {
        if (p is null)
        {
            return "Starting...";
        }

        return p.CurrentKind == "Video"
            ? $"Video {p.VideosDone:N0} of {p.VideosTotal:N0} (photos done: {p.PhotosDone:N0})"
            : $"Photo {p.PhotosDone:N0} of {p.PhotosTotal:N0}" + (p.VideosTotal > 0 ? $" (then {p.VideosTotal:N0} videos)" : "");
    }

    private static string Caption(string tag) => tag switch
    {
        "People" => "Pictures with people",
        "Landscape" => "Landscape pictures",
        "Other" => "Other pictures",
        _ => $"Pictures with {tag.ToLowerInvariant()}"
    };

    private void Dismiss() => State.Error = null;

    private void Start() => State.StartScan();

    private void Browse()
    {
        string? folder = Picker.Pick("Choose the folder with the trail camera pictures", State.Folder);
        // A null result leaves the current folder unchanged.
        if (folder is not null)
        {
            State.Folder = folder;
        }
    }

    private static string Format(TimeSpan t)
    {
        // Hours are truncated, so 90 minutes shows "1 h 30 min". Math.Max makes 0.4 s show as "1
        // s".
        if (t.TotalHours >= 1)
        {
            return $"{(int)t.TotalHours} h {t.Minutes} min";
        }

        return t.TotalMinutes >= 1
            ? $"{t.Minutes} min {t.Seconds} s"
            : $"{Math.Max(1, t.Seconds)} s";
    }
}
