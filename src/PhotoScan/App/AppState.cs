/*
 * Holds the scan state that the Blazor pages read and drive: the saved settings, the loaded
 * detectors, the pause gate, the cancellation source and the running scan task. StartScan checks
 * the folder, saves the user's choices, resets the per-scan fields and starts a worker task. That
 * task loads the detector for the chosen source on first use, runs ScanService, can move empty
 * triggers through EmptyCleanup, and then records the summary and up to twenty errors. Changed is
 * raised after each step so pages can redraw. Pause, Resume and Cancel act on the gate and token
 * of the current scan, and StopAndWaitAsync lets the window wait for the task to end.
 */
using System.IO;
using System.Threading;
using System.Windows;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Cleanup;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Scanning;
using PhotoScan.Core.Settings;
using PhotoScan.Core.Video;

namespace PhotoScan.App;

/// <summary>
/// Owns everything that outlives a single page: the scanner, the detector
/// (which takes several seconds to load, so it must stay loaded) and the
/// settings. Blazor renders a page at a time and re-creates it freely, so none
/// of this may live in a component.
///
/// Every scan thread marshals its updates here through an
/// <see cref="IProgress{T}"/> created on the window's own thread.
/// </summary>
public sealed class AppState : IDisposable
{
    private readonly SettingsStore _store;
    private readonly AppSettings _settings;
    /// <summary>
    /// Loaded on the first TrailCam scan and reused by later ones. If Load throws, the field stays
    /// null and the next scan tries again.
    /// </summary>
    private ObjectDetector? _detector;
    /// <summary>
    /// Same as _detector, but for Phone scans.
    /// </summary>
    private PhoneDetector? _phone;
    /// <summary>
    /// Replaced at every StartScan, so a pause left over from an earlier scan never blocks a new
    /// one. Paused reads whichever gate is current.
    /// </summary>
    private PauseGate _gate = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The latest scan's worker task, kept so StopAndWaitAsync can await it.
    /// </summary>
    private Task? _run;

    /// <summary>"TrailCam" or "Phone" - the source the current scan uses.</summary>
    public string ScanSource { get; private set; } = "TrailCam";

    public AppState(SettingsStore store, CatalogRepository repo)
    {
        _store = store;
        // Settings are read once here. Changes are written back only when a scan starts.
        _settings = store.Load();
        Repo = repo;
        Folder = _settings.LastFolder ?? "";
        DeleteEmpty = _settings.DeleteEmptyAfterScan;
        // Any stored value other than "Phone", null included, falls back to "TrailCam".
        DataSource = _settings.DataSource == "Phone" ? "Phone" : "TrailCam";
    }

    /// <summary>The chosen source, "TrailCam" or "Phone". Kept across launches.</summary>
    public string DataSource { get; set; }

    /// <summary>TrailCam only: clear out the empty triggers once the scan finishes.</summary>
    public bool DeleteEmpty { get; set; }

    /// <summary>True while the automatic cleanup (and its reload) runs.</summary>
    public bool Cleaning { get; private set; }

    /// <summary>What the last automatic cleanup removed, or null when none ran.</summary>
    public CleanupResult? LastCleanup { get; private set; }

    /// <summary>
    /// Moves the folder's empty triggers to the recycle bin, using exactly what
    /// the Clean up wizard would delete.
    /// </summary>
    private CleanupResult? RunAutoCleanup(long folderId, CancellationToken token)
    {
        var cleanup = new EmptyCleanup(Repo, new FolderRecycler());
        // Preview only works out which items would be removed. Nothing moves until Run is called.
        var preview = cleanup.Preview(folderId,
            ModelManifest.ModelKey,
            ModelManifest.VideoKey);

        // With nothing to remove, Run is never called and LastCleanup stays null.
        if (preview.Items.Count == 0) return null;

        // The logs folder sits beside the thumbnails folder. For example, a ThumbsFolder of
        // C:\Data\thumbs gives C:\Data\logs.
        var logFolder = Path.Combine(Path.GetDirectoryName(Repo.Db.ThumbsFolder)!, "logs");
        return cleanup.Run(preview, logFolder, null, token);
    }

    public CatalogRepository Repo { get; }

    public string Folder { get; set; }
    public bool Scanning { get; private set; }
    public bool LoadingModels { get; private set; }
    public bool Paused => _gate.IsPaused;
    public ScanProgress? Progress { get; private set; }
    public ScanSummary? LastSummary { get; private set; }
    /// <summary>
    /// Up to twenty (path, reason) pairs for the last scanned folder. Emptied when each scan
    /// starts.
    /// </summary>
    public IReadOnlyList<(string Path, string Reason)> LastErrors { get; private set; } = Array.Empty<(string, string)>();
    /// <summary>
    /// Set by StartScan's checks and by the worker's catch blocks, and cleared when a scan starts.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>A non-error note about videos, e.g. that they cannot be analysed.</summary>
    public string? VideoNotice { get; private set; }

    /// <summary>One short status line about the scan.</summary>
    public string ScanStatus
    {
        get
        {
            if (Scanning)
            {
                var p = Progress;
                // "Starting..." covers the gap before the first progress report. Processed 1234 of
                // Total 5000 shows as "Scanning 1,234 of 5,000", using the current culture's digit
                // grouping.
                return p is null ? "Starting..." : $"Scanning {p.Processed:N0} of {p.Total:N0}";
            }
            // For example, 37 findings from a stopped scan shows "37 with findings (stopped)".
            // With no summary, either before any scan or after one failed, the prompt is shown.
            return LastSummary is { } s
                ? $"{s.WithFindings:N0} with findings{(s.Cancelled ? " (stopped)" : "")}"
                : "Pick a folder to scan";
        }
    }

    /// <summary>Changed fires whenever state the page should redraw has moved.</summary>
    public event Action? Changed;
    public ResultFilter Filter { get; set; } = new();
    public IReadOnlyList<long> ViewIds { get; set; } = Array.Empty<long>();
    /// <summary>
    /// Handlers run on the calling thread: the UI thread for progress reports, and a thread-pool
    /// thread for the worker's own steps.
    /// </summary>
    private void Raise() => Changed?.Invoke();

    /// <summary>A third of the processor count, kept between one and six.</summary>
    public static int DefaultWorkers => Math.Clamp(Environment.ProcessorCount / 3, 1, 6);

    public void StartScan()
    {
        // A second start while a scan is running is ignored.
        if (Scanning) return;
        Error = null;

        // Trims spaces and then surrounding quotes, so an input like ` "D:\Cam" ` becomes D:\Cam.
        var folder = Folder.Trim().Trim('"');
        if (folder.Length == 0)
        {
            Error = "Choose a folder to scan first (use Browse).";
            Raise();
            return;
        }
        if (!Directory.Exists(folder))
        {
            Error = $"The folder {folder} can't be found. Check the drive is connected, then choose the folder again.";
            Raise();
            return;
        }

        // The cleaned path is written back so the page shows it and it is saved as LastFolder.
        Folder = folder;
        _settings.LastFolder = folder;
        _settings.DeleteEmptyAfterScan = DeleteEmpty;
        _settings.DataSource = DataSource;

        var source = DataSource; // fixed for the whole scan
        // Published for the pages. The worker uses the local copy.
        ScanSource = source;

        try { _store.Save(_settings); }
        catch (IOException) { /* the preference is not worth failing a scan over */ }

        Scanning = true;
        // True only when this source's detector has not been loaded yet, so only the first scan of
        // each source shows a loading state.
        LoadingModels = source == "Phone" ? _phone is null : _detector is null;
        Progress = null;
        LastSummary = null;
        LastCleanup = null;
        LastErrors = Array.Empty<(string, string)>();
        _gate = new PauseGate();
        // A fresh source for each scan. Cancel acts on whichever one is newest.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        Raise();

        // Progress reaches here already marshalled onto this (the UI) thread.
        var progress = new Progress<ScanProgress>(p => { Progress = p; Raise(); });

        // The scan runs off the UI thread. The task is kept so StopAndWaitAsync can await it.
        _run = Task.Run(async () =>
        {
            try
            {
                // A phone scan skips video entirely.
                IObjectDetector detector;
                IVideoFrameSource? video = null;

                if (source == "Phone")
                {
                    detector = _phone ??= PhoneDetector.Load();
                    VideoNotice = null;
                }
                else
                {
                    detector = _detector ??= ObjectDetector.Load();
                    // The note is shown as VideoNotice, whether or not a frame source came back.
                    var (v, note) = FfmpegVideoFrameSource.TryCreate();
                    video = v;
                    VideoNotice = note;
                }

                LoadingModels = false;
                Raise();

                var service = new ScanService(Repo, detector, video, source);
                // The gate and token let Pause and Cancel reach the running scan. Whether it was
                // cancelled is read from the summary.
                var summary = await service.RunAsync(folder, progress, _gate, DefaultWorkers, token);

                // Automatic mode: clear the folder's empty triggers once the
                // scan has run. A cancelled scan keeps them - deleting at the end
                // is the thing that was asked for, and a stopped scan has not
                // reached the end.
                if (DeleteEmpty && source == "TrailCam" && !summary.Cancelled)
                {
                    Cleaning = true;
                    Raise();

                    try
                    {
                        // Gets the folder's catalog id from the full path. The same call is used
                        // for the error list below.
                        LastCleanup = RunAutoCleanup(Repo.EnsureFolder(Path.GetFullPath(folder)), token);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        Error = "The scan finished, but moving the empty triggers to the PhotoScan " +
                                "recycle bin failed: " + e.Message +
                                " Nothing else was changed; open Clean up to try again.";
                    }
                    finally
                    {
                        // Cleared even when the cleanup throws, so the page stops showing the
                        // cleanup state.
                        Cleaning = false;
                    }
                }

                // Set only after the cleanup, so the status line changes to the result only once
                // everything has finished.
                LastSummary = summary;
                LastErrors = Repo.GetErrors(Repo.EnsureFolder(Path.GetFullPath(folder))).Take(20).ToList();
            }
            catch (InvalidOperationException e)
            {
                // Missing or invalid detector model files → tell the user, don't crash.
                Error = e.Message;
            }
            catch (DirectoryNotFoundException e)
            {
                // Covers a folder that vanishes after the check in StartScan, such as a drive that
                // is unplugged.
                Error = e.Message;
            }
            catch (Exception e)
            {
                // Report honestly rather than letting the scan die without a word.
                Error = "The scan stopped because something unexpected went wrong: " + e.Message +
                        " Everything finished so far is kept; press Start scan to carry on.";
            }
            finally
            {
                // Runs on every outcome, so the page always leaves the scanning and loading
                // states.
                Scanning = false;
                LoadingModels = false;
                Raise();
            }
        });
    }

    /// <summary>
    /// Between scans these act on the last scan's gate, which the next StartScan replaces.
    /// </summary>
    public void Pause() { _gate.Pause(); Raise(); }
    public void Resume() { _gate.Resume(); Raise(); }

    public void Cancel()
    {
        // Before the first scan there is no source, and only Changed is raised.
        _cts?.Cancel();
        _gate.Resume(); // unblock so the cancel is seen
        Raise();
    }

    /// <summary>
    /// Cancels a running scan and waits for it to actually stop.
    ///
    /// Cancellation alone is not enough before shutting down: the scan checks
    /// the token between files, so if the window closes mid-scan the process can
    /// be pulled down under a database that still has a transaction in it.
    /// </summary>
    public async Task StopAndWaitAsync()
    {
        // With no scan ever started, _run is null and nothing is awaited. Awaiting a task that has
        // already finished returns at once.
        Cancel();
        var run = _run;
        if (run is not null)
        {
            try { await run; }
            catch { /* the scan reports its own failures through Error */ }
        }
    }

    public void Dispose()
    {
        // Either detector may still be null if that source was never scanned.
        _cts?.Dispose();
        _detector?.Dispose();
        _phone?.Dispose();
    }
}
