/*
 * Scans one folder and brings its catalogue up to date, running the detector only on files whose
 * catalogue row is missing, failed or out of date. RunAsync walks the folder, assigns every file
 * an event key up front, and separates skippable files from pending ones. Pending files then go
 * through Parallel.ForEachAsync: each worker reads a file once, hashes it, runs detection and
 * saves the result through the repository. All shared counters, the current file and the timing
 * tally are guarded by one lock object, and progress snapshots are copied under it. Catalogue
 * cleanup runs only when the scan was not cancelled; the timing log and summary are written in
 * every case.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using PhotoScan.Core.Events;
using PhotoScan.Core.Video;

namespace PhotoScan.Core.Scanning;

/// One file found under the chosen folder.
public sealed record ScanItem(string FullPath, string RelPath, long SizeBytes, string ModifiedUtc,
    string Kind = "Photo");

/// <summary>
/// Walks a folder and runs the detector over every photo that hasn't been seen before.
///
/// This is where it all comes together but, deliberately, none of it lives here: walking
/// is <see cref="FileWalker"/>, the detection is the detector, and the database work is
/// the catalog's. ScanService is the job's foreman, and keeping the worker out of it is
/// the point.
/// </summary>
public sealed class ScanService
{
    private readonly CatalogRepository _repo;
    private readonly IObjectDetector _detector;
    /// <summary>
    /// When null, videos are left out of the scan entirely and the video model key collapses to the
    /// photo key.
    /// </summary>
    private readonly IVideoFrameSource? _videoFrames;
    /// <summary>
    /// Passed to EnsureFolder and DataSources.TagsFor; the value "Phone" also turns off the video
    /// pass and outing grouping.
    /// </summary>
    private readonly string _source;

    /// <summary>
    /// Frames extracted across every video this run. Workers add to it with Interlocked, it is
    /// reset at the start of each run, and it is read only after the parallel loop has ended.
    /// </summary>
    private int _frames;

    public ScanService(CatalogRepository repo, IObjectDetector detector, IVideoFrameSource? videoFrames = null, string source = "TrailCam")
    {
        _repo = repo;
        _detector = detector;
        _videoFrames = videoFrames;
        _source = source;
    }

    // A Phone scan is a plain set of snapshots: no video pass, and each photo is its own event.
    private bool IsPhone => _source == "Phone";

    public async Task<ScanSummary> RunAsync(string folder, IProgress<ScanProgress>? progress, PauseGate pause, int workers, CancellationToken ct)
    {
        if (!System.IO.Directory.Exists(folder))
            throw new DirectoryNotFoundException($"The folder {folder} can't be found. Check the drive is connected and try again.");

        // Used both as the walk root and as the folder passed to EnsureFolder, so a relative
        // argument is resolved against the current directory first.
        var root = Path.GetFullPath(folder);
        var folderId = _repo.EnsureFolder(root, _source);

        var walk = FileWalker.Walk(root, IsPhone);
        var photos = walk.Photos;
        // A phone makes no video, and the video pass hangs off the video source.
        var videos = _videoFrames == null || IsPhone ? [] : walk.Videos;

        // Earlier state per relative path, consulted only by the skip test below.
        var known = _repo.GetFileStates(folderId);

        // The two kinds of result stay apart, but "have I seen it before" doesn't: changing
        // the detector model, or installing video support afterwards, both mean redoing
        // work that was otherwise fine. Equality, rather than "this key is present" —
        // going back to the earlier model counts as a change too.
        var photoKey = _detector.ModelKey;
        // For example, photo model "m1" and video source "v2" give "m1+v2". Swapping either one
        // re-queues every video, while photos depend on the model alone.
        var videoKey = _videoFrames == null ? photoKey : photoKey + "+" + _videoFrames.Key;

        // Which excursion a file belongs to. Worked out once, up front, because it depends
        // on every file in the scan at once: a photo taken right before a video in the same
        // run belongs to that video's outing, and may never have been looked at on its own.
        // A phone scan is a plain sequence of snapshots, not an outing *through* a
        // landscape. Each photo is its own event, so the event view reads as the contact
        // sheet it is, and the trail-cam trips underneath are left alone.
        var eventOf = IsPhone
            ? walk.Photos.DistinctBy(f => f.RelPath, StringComparer.OrdinalIgnoreCase).ToDictionary(f => f.RelPath, f => f.RelPath, StringComparer.OrdinalIgnoreCase)
            : EventGrouper.Group(walk.Photos.Concat(walk.Videos)
                .Select(f => new EventFile(f.RelPath, f.Kind == "Video", FileTime(f.ModifiedUtc))));
        // Written for every walked file, skipped ones included, before any detection starts. The
        // phone map is case-insensitive, so relative paths that differ only in case share one key.
        _repo.SetEventKeys(folderId, eventOf);

        // Started after the walk and grouping, so elapsed time covers the skip check, the
        // catalogue counting and the processing.
        var sw = Stopwatch.StartNew();
        // The single lock for every counter below, tagCounts, current/currentKind and the timing
        // tally.
        var gate = new object();
        var total = photos.Count + videos.Count;
        int processed = 0, skipped = 0, withFindings = 0, errors = 0, photosDone = 0, videosDone = 0;
        // Seeded with every tag of the source at zero, so tags with no findings still appear in
        // progress and in the summary.
        var tagCounts = DataSources.TagsFor(_source).ToDictionary(t => t, _ => 0);
        string? current = null;
        var currentKind = "Photo";

        // The snapshot copies tagCounts under the lock so later increments can't leak into a
        // report already sent. The handler is then called outside the lock, so a slow UI doesn't
        // stall the workers.
        void Report()
        {
            ScanProgress snapshot;
            lock (gate)
            {
                snapshot = new ScanProgress(
                    total, processed, skipped, withFindings, errors,
                    new Dictionary<string, int>(tagCounts), current, sw.Elapsed,
                    walk.Videos.Count, pause.IsPaused,
                    photos.Count, photosDone, videos.Count, videosDone, currentKind);
            }
            progress?.Report(snapshot);
        }

        // Photos first. A photograph analyses quickly, so the count climbs and results
        // surface early; the frame-by-frame video pass follows, and the live feed is told
        // which of the two it is looking at via CurrentKind.
        var pending = new List<ScanItem>();
        // A file is skipped only if all of these hold: status Done, same model key, same size,
        // same modified time. For example, a file done under "m1" goes back to pending once the
        // model is "m2". A file in Error status is retried on every run.
        foreach (var item in photos.Concat(videos))
        {
            var key = item.Kind == "Video" ? videoKey : photoKey;
            if (known.TryGetValue(item.RelPath, out var state) && state.Status == "Done" &&
                state.ModelKey == key &&
                state.SizeBytes == item.SizeBytes && state.ModifiedUtc == item.ModifiedUtc)
            {
                // Skipped files count as processed, so the progress bar starts part-filled on a
                // re-run.
                processed++; skipped++;
                if (item.Kind == "Video") videosDone++; else photosDone++;
            }
            else
            {
                pending.Add(item);
            }
        }

        // On a re-run, skipped files may already have findings worth counting. Re-queued files
        // are left out, since they add their hits again when processed.
        if (skipped > 0)
        {
            var requeued = pending.Select(p => p.RelPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var stored = _repo.QueryResults(new ResultFilter(FolderId: folderId)).Where(r => !requeued.Contains(r.RelPath)).ToList();
            // Tags the catalogue reports that are not in the seeded set are ignored.
            foreach (var t in stored.SelectMany(r => r.Detections.Select(d => d.Tag).Distinct()))
                if (tagCounts.ContainsKey(t)) tagCounts[t]++;
            withFindings = stored.Count;
        }

        // Shown from the word go, not at the first finished photo: the first one can take
        // seconds on a cold cache, and a box that reads nothing while it works is
        // indistinguishable from one that has hung.
        Report();
        var cancelled = false;
        var timing = new TimingTally();
        _frames = 0;
        try
        {
            // A workers value of 0 or less still gives one worker.
            var opts = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, workers),
                CancellationToken = ct,
            };

            await Parallel.ForEachAsync(pending, opts, async (item, token) =>
            {
                // Pausing holds back files that haven't started yet while those already running
                // finish. Cancelling during the wait throws and ends the loop.
                await pause.WaitAsync(token);

                // With several workers this shows only the file started most recently.
                lock (gate) { current = item.RelPath; currentKind = item.Kind; }

                var eventKey = eventOf.GetValueOrDefault(item.RelPath);
                // Both times come from the one shared stopwatch, so start and end times from
                // different workers can be compared when the tally works out the first start and
                // last end.
                var start = sw.Elapsed;
                var (failed, hits) = item.Kind == "Video"
                    ? ProcessVideo(folderId, item, videoKey, eventKey)
                    : ProcessPhoto(folderId, item, photoKey, eventKey);
                var end = sw.Elapsed;

                lock (gate)
                {
                    // Recorded inside the same lock the read below takes, so a report can't
                    // catch the tally between the photo and the video counters.
                    timing.Add(item.Kind == "Video", start, end);

                    processed++;
                    if (item.Kind == "Video") videosDone++; else photosDone++;
                    if (failed) errors++;
                    if (hits.Count > 0)
                    {
                        withFindings++;
                        // Distinct makes tagCounts count files per tag, not detections: a photo
                        // with three hits of one tag adds 1.
                        foreach (var t in hits.Select(f => f.Tag).Distinct()) tagCounts[t]++;
                    }
                }

                Report();
            });
        }
        catch (OperationCanceledException) { cancelled = true; }

        // Only on a clean finish. Cancelled, the walk is half a snapshot of the folder,
        // and treating the missing half as deleted would drop those files from the
        // catalogue.
        if (!cancelled)
        {
            // Given every walked file, including videos left out when the video pass is off, so
            // those rows are not removed.
            _repo.RemoveMissing(folderId, walk.Photos.Concat(walk.Videos).Select(p => p.RelPath));
            _repo.MarkFolderScanned(folderId, DateTime.UtcNow);
        }

        // Stopped before the last report so the final elapsed time matches the one in the log and
        // the summary.
        sw.Stop();
        Report();
        ScanTiming timingResult;
        lock (gate) timingResult = timing.ToResult(_frames);

        // The log records the folder as the caller passed it, not the normalised root.
        WriteTimingLog(folder, timingResult, workers, cancelled, sw.Elapsed);

        lock (gate)
        {
            // The "new" figure is processed minus skipped, so it includes files that ended in
            // error.
            return new ScanSummary(
                total, skipped, processed - skipped, withFindings, errors,
                walk.Videos.Count, new Dictionary<string, int>(tagCounts),
                sw.Elapsed, cancelled, videos.Count, timingResult);
        }
    }

    // Per-scan timing summary, appended to a log beside the catalogue rather than written into
    // the database, because this is about performing on a particular machine and a particular
    // drive, and a catalogue is meant to travel.
    //
    // It is a rollup, not a per-file list. A large trail-cam card means tens of thousands of
    // frames, and a line per frame would be unreadable and would grow by something close to a
    // megabyte every scan. Read this way, a decode sitting on 3 s instead of 0.3 s is a
    // distribution shifting, which is exactly what a human can see and a per-file table
    // averaged into one number would hide.
    //
    // Appended rather than overwritten, so scans on different drives can be compared.
    private void WriteTimingLog(string folder, ScanTiming t, int workers, bool cancelled, TimeSpan elapsed)
    {
        // IO and permission failures are swallowed, so a log that can't be written never stops the
        // summary from being returned.
        try
        {
            // The data folder, taken as the parent of the thumbnails folder.
            var logDir = Path.Combine(Path.GetDirectoryName(_repo.Db.ThumbsFolder)!, "logs");
            System.IO.Directory.CreateDirectory(logDir);
            var path = Path.Combine(logDir, "scan-timing.log");
            // For example: "… workers=4 STOPPED total=00:12:30 | " followed by the tally's
            // description.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {folder} workers={workers}"
                     + (cancelled ? " STOPPED" : "")
                     + $" total={elapsed:hh\\:mm\\:ss} | {t.Describe()}{Environment.NewLine}";
            File.AppendAllText(path, line);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Tallied inside the lock Report() already runs under, so the finish line below can
    // read without taking a second one.
    private sealed class TimingTally
    {
        /// <summary>
        /// Per kind: file count, the sum of per-file durations, the earliest start and the latest
        /// end.
        /// </summary>
        private int _p, _v;
        private TimeSpan _pBusy, _vBusy;
        private TimeSpan? _pFirst, _pLast, _vFirst, _vLast;

        public void Add(bool video, TimeSpan start, TimeSpan end)
        {
            var d = end - start;
            if (video) { _v++; _vBusy += d; _vFirst = _vFirst is null || start < _vFirst ? start : _vFirst; _vLast = _vLast is null || end > _vLast ? end : _vLast; }
            else       { _p++; _pBusy += d; _pFirst = _pFirst is null || start < _pFirst ? start : _pFirst; _pLast = _pLast is null || end > _pLast ? end : _pLast; }
        }

        /// <summary>
        /// Wall span is latest end minus earliest start. Two photos on two workers over 0–2 s and
        /// 1–3 s give busy 4 s and span 3 s. A kind with no files gives zeros.
        /// </summary>
        public ScanTiming ToResult(int frames) => new(
            _p, _pBusy, (_pLast ?? TimeSpan.Zero) - (_pFirst ?? TimeSpan.Zero),
            _v, _vBusy, (_vLast ?? TimeSpan.Zero) - (_vFirst ?? TimeSpan.Zero),
            frames);
    }

    // A photo's work, done together: the file is read once, which matters on a card
    // reader attached over USB, and the hash, the taken-at time and the thumbnail all come
    // from the copy already in memory.
    //
    // The taken-at time is the EXIF value as the camera's wall clock wrote it. Files whose
    // tags don't load fall back to the file's modified time.
    private (bool failed, IReadOnlyList<DetectionResult> hits) ProcessPhoto(long folderId, ScanItem item, string modelKey, string eventKey)
    {
        // Any failure other than cancellation is saved as an Error row through Failed and reported
        // as failed with no hits.
        try
        {
            var bytes = File.ReadAllBytes(item.FullPath);
            // Lower-case hex SHA-256 of the whole file, which also names the thumbnail. Identical
            // files at two paths therefore share one thumbnail.
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var takenAt = ReadTakenAt(bytes) ?? TakenFromFileTime(item.ModifiedUtc);

            using var image = ImageLoader.Decode(bytes);
            var hits = _detector.Analyze(image);

            // A thumbnail is made only when there is a finding.
            if (hits.Count > 0) ThumbnailMaker.Make(image, _repo.Db.ThumbsFolder, hash);

            // Status Done together with this model key is what the skip test compares against on
            // the next run.
            _repo.SaveResult(folderId, new FileRecord(
                item.RelPath, item.SizeBytes, item.ModifiedUtc, hash, "Photo", takenAt, "Done",
                modelKey, null, eventKey, null, null, null), hits);
            return (false, hits);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Failed(folderId, item, "Photo", modelKey, eventKey, ex);
        }
    }

    // The identity hash is over the whole file, not a sample of it.
    private (bool failed, IReadOnlyList<DetectionResult> hits) ProcessVideo(long folderId, ScanItem item, string modelKey, string eventKey)
    {
        try
        {
            var bytes = File.ReadAllBytes(item.FullPath);
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            using var video = _videoFrames!.Extract(bytes);
            // Counts every extracted frame, whether or not it has findings.
            Interlocked.Add(ref _frames, video.Frames.Count);

            // Only the detection frames get stored and indexed. A base video can run to
            // hundreds of thousands of frames, and indexing all of them is what makes a
            // scan of one of these drives take most of a day.
            var hits = new List<DetectionResult>();
            foreach (var frame in video.Frames)
            {
                // For example, 12.3456 s becomes 12.346 s, and the frame key becomes
                // "<hash>_12346". Frames without detections are dropped before anything is
                // written.
                var seconds = Math.Round(frame.Seconds, 3);
                var found = _detector.Analyze(frame.Image);
                if (found.Count == 0) continue;

                var frameKey = $"{hash}_{(int)Math.Round(seconds * 1000)}";
                ThumbnailMaker.SaveFull(frame.Image, _repo.Db.FramesFolder, frameKey);
                ThumbnailMaker.Make(frame.Image, _repo.Db.ThumbsFolder, frameKey);
                // Every detection is copied with its frame time, so a video's hits can be placed
                // in time.
                hits.AddRange(found.Select(d => d with { FrameSeconds = seconds }));
            }

            // For a video this is when the recording *started*, which is the only honest
            // day to show it on the timeline.
            var startedAt = FileTime(item.ModifiedUtc) - TimeSpan.FromSeconds(video.DurationSeconds);

            // Duration is stored in milliseconds, and the frame count is every extracted frame,
            // not just frames with hits.
            _repo.SaveResult(folderId, new FileRecord(
                item.RelPath, item.SizeBytes, item.ModifiedUtc, hash, "Video",
                startedAt.ToString("yyyy-MM-ddTHH:mm:ss"), "Done", modelKey, null, eventKey,
                (int)Math.Round(video.DurationSeconds * 1000), video.Frames.Count, null), hits);

            return (false, hits);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Failed(folderId, item, "Video", modelKey, eventKey, ex);
        }
    }

    /// <summary>
    /// Read and permission errors get a "could not read" message; everything else is reported as an
    /// analysis failure. The Error row carries no hash, no taken-at time and no detections, and its
    /// status never passes the skip test, so the file is retried next run.
    /// </summary>
    private (bool failed, IReadOnlyList<DetectionResult> hits) Failed(long folderId, ScanItem item, string kind, string modelKey, string eventKey, Exception ex)
    {
        var what = kind == "Video" ? "video" : "photo";
        var message = ex is IOException or UnauthorizedAccessException
            ? $"Could not read the file: {ex.Message}"
            : $"Could not analyse the {what}: {ex.Message}";

        _repo.SaveResult(folderId, new FileRecord(
            item.RelPath, item.SizeBytes, item.ModifiedUtc, null, kind, null, "Error", modelKey, message, eventKey, null, null, null),
            []);

        return (true, []);
    }

    // The file's modified time as local wall-clock time; MinValue when it doesn't parse.
    private static DateTime FileTime(string modifiedUtc) =>
        DateTime.TryParse(modifiedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToLocalTime() : DateTime.MinValue;

    // The fallback for when EXIF didn't load: the file's modified time, converted to local
    // wall-clock time in the same format ReadTakenAt returns.
    public static string? TakenFromFileTime(string modifiedUtc) =>
        DateTime.TryParse(modifiedUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t)
        ? t.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss") : null;

    // Reads EXIF via MetadataExtractor. DateTimeOriginal (0x9003) is tried first, then
    // DateTimeDigitized. The camera's wall-clock time is returned as it stands, in
    // ISO-style "yyyy-MM-ddTHH:mm:ss" so tooling sorts it as a string.
    public static string? ReadTakenAt(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            // Only the first Exif SubIFD directory is looked at; a file without one returns null.
            var exif = ImageMetadataReader.ReadMetadata(stream).OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif != null)
            {
                // The second call reuses dt, so whichever tag parses first wins.
                if (exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var dt) ||
                    exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out dt))
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss");
            }
        }
        catch (Exception ex) when (ex is ImageProcessingException or IOException or ArgumentException) { }
        // Null makes ProcessPhoto fall back to the file's modified time. Exceptions outside the
        // caught types go to the caller's catch instead.
        return null;
    }
}
