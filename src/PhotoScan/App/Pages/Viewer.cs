/*
 * Renders one trigger's page by hand through a RenderTreeBuilder. The page has a toolbar, an error
 * card, an optional delete prompt, and then the selected still with its boxes, the trigger's files
 * and a strip of stills. OnParametersSetAsync loads the trigger on a pool thread, picks the still
 * to open, builds strip thumbnails and file previews, and then calls ShowSelected to load the full
 * picture into _photo; Select and RunDelete go back through the same steps. Previous, Next and the
 * arrow keys move by position in the shared State.ViewIds list. Deleting takes two steps:
 * PrepareDeleteFile stores a preview in _pending, and RunDelete carries it out and reloads.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using PhotoScan.App.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Cleanup;
using PhotoScan.Core.Detection;

namespace PhotoScan.App.Pages;

// One trigger: the picture full size with boxes when something was found. Previous and Next
// step to the neighbouring triggers in the list; the strip below picks a still of this one.
[Route("/view/{Id:long}")]
public class Viewer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Previous and Next navigate to this same route with another Id, so Blazor sets the new value
    /// on this instance and runs OnParametersSetAsync again rather than building a new page.
    /// </summary>
    [Parameter] public long Id { get; set; }

    // The still to open. Absent or out of range, the trigger opens on its best still.
    [SupplyParameterFromQuery(Name = "still")] public int? StillIndex { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ImageService Images { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// Null after a load means the trigger was not found, has no stills left, or failed to load; in
    /// each case the page shows the "no longer in the list" card.
    /// </summary>
    private EventRow? _event;
    /// <summary>
    /// Starts true so the first render, which can happen while the load is still awaiting, shows
    /// the spinner rather than touching _event.
    /// </summary>
    private bool _loading = true;

    // The thumbnail shown for each file in the list, keyed by file id, prepared when the
    // trigger is loaded. A file without one says so instead of coming up as a blank button.
    private readonly Dictionary<long, string?> _filePreviews = new();

    /// <summary>
    /// The result of PrepareDeleteFile; while it is set the delete prompt is drawn. Cancel clears
    /// it, and RunDelete clears it once it has finished.
    /// </summary>
    private CleanupPreview? _pending;
    /// <summary>
    /// True only while RunDelete is moving files; it disables the prompt's buttons and every
    /// per-file delete button, and makes a second RunDelete return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Keyed by position in _event.Stills, not by file id, and replaced as a whole on each load.
    /// </summary>
    private Dictionary<int, string> _stripThumbs = new();
    private bool _showBoxes = true;
    /// <summary>
    /// Index into _event.Stills; Current depends on it being in range, which OnParametersSetAsync
    /// ensures when it picks the still.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Image source returned by ImageService for the selected still; null makes RenderTrigger show
    /// the can't-be-opened message instead.
    /// </summary>
    private string? _photo;
    /// <summary>
    /// Bumped by each load and each ShowSelected, so a slower earlier one that finishes after a
    /// newer one writes nothing.
    /// </summary>
    private int _loads, _shows;
    /// <summary>
    /// Position of Id in State.ViewIds, or -1 when it is not there; -1 hides the counter and
    /// disables both Previous and Next.
    /// </summary>
    private int _index = -1;
    private string? _error;
    /// <summary>
    /// Handed to the page's script so it can call OnKey; it is created on first render and disposed
    /// in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<Viewer>? _self;

    /// <summary>
    /// Throws if _event is null, so it is only read after that has been checked.
    /// </summary>
    private Still Current => _event!.Stills[_selected];
    /// <summary>
    /// With ViewIds [7, 12, 30] and Id 12, _index is 1, so PrevId is 7 and NextId is 30; with Id
    /// 30, NextId is null and Next is disabled. With _index -1, both are null.
    /// </summary>
    private long? PrevId => _index > 0 ? State.ViewIds[_index - 1] : null;
    private long? NextId => _index >= 0 && _index < State.ViewIds.Count - 1 ? State.ViewIds[_index + 1] : null;

    /// <summary>
    /// Draws, in order, the bar, the alert card, the delete prompt, and then one of three things:
    /// the spinner, the missing-trigger card or the trigger itself. Each call site keeps a fixed
    /// sequence number so the renderer can match elements between passes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer-bar");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddContent(6, "Back to the list");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
        builder.AddAttribute(12, "disabled", PrevId is null);
        builder.AddContent(13, "Previous");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
        builder.AddAttribute(19, "disabled", NextId is null);
        builder.AddContent(20, "Next");
        builder.CloseElement();

        if (_index >= 0)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "muted");
            // Shown one-based: _index 1 gives "2 of 3". N0 groups the total with the current
            // culture's separator, for example 1,234.
            builder.AddContent(23, _index + 1);
            builder.AddContent(24, " of ");
            builder.AddContent(25, State.ViewIds.Count.ToString("N0"));
            builder.AddContent(26, " ");
            builder.AddMarkupContent(27, "<span title=\"Left and Right arrow keys also work\">(arrow keys work too)</span>");
            builder.CloseElement();
        }

        builder.AddMarkupContent(28, "<span class=\"spacer\"></span>\n    ");

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "class", "muted");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "type", "checkbox");
        // A two-way binding: the checkbox shows _showBoxes, the change event writes it back, and
        // the rerender that follows adds or drops the boxes.
        builder.AddAttribute(33, "checked", BindConverter.FormatValue(_showBoxes));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => { _showBoxes = value; }, _showBoxes));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(35, " Show boxes");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n    ");

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayVideo));
        // Disabled while nothing is loaded or when the trigger has no video.
        builder.AddAttribute(41, "disabled", _event?.VideoRelPath is null);
        builder.AddContent(42, "Play video");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n    ");

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInExplorer));
        builder.AddAttribute(48, "disabled", _event is null);
        builder.AddContent(49, "Show in Explorer");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(50, "\n\n");

        // Rendered on every pass with the current _error; dismissing it only clears _error.
        builder.OpenComponent<AlertCard>(51);
        builder.AddComponentParameter(52, "Message", _error);
        builder.AddComponentParameter(53, "OnDismiss", EventCallback.Factory.Create(this, () => { _error = null; }));
        builder.CloseComponent();

        // The prompt is drawn above the loading check, so it does not depend on the trigger having
        // loaded.
        if (_pending is { } pending)
        {
            RenderDeletePrompt(builder, pending);
        }

        if (_loading)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "card");
            builder.OpenComponent<Spinner>(82);
            builder.AddComponentParameter(83, "Text", "Opening the picture...");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (_event is null)
        {
            builder.AddMarkupContent(84, "<div class=\"card muted\">This trigger is no longer in the list. <a href=\"/results\">Back to the list</a></div>");
            return;
        }

        RenderTrigger(builder, _event);
    }

    private void RenderDeletePrompt(RenderTreeBuilder builder, CleanupPreview pending)
    {
        // For example, 2,621,440 photo bytes and no video bytes show "2.5 MB". A total of zero or
        // less leaves the parentheses empty.
        var bytes = pending.PhotoBytes + pending.VideoBytes;

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "card panel warn");
        builder.AddMarkupContent(56, "<h2>Delete this file?</h2>\n        ");

        builder.OpenElement(57, "p");
        // The count comes from the preview's Items, but the wording around it stays in the
        // singular.
        builder.AddContent(58, pending.Items.Count);
        builder.AddContent(59, " file moves to the PhotoScan recycle bin (");
        builder.AddContent(60, bytes <= 0 ? "" : (bytes / (1024d * 1024d)).ToString("0.0") + " MB");
        builder.AddContent(61, "). You can restore it from there.");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n        ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "filters");

        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "btn btn-danger");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDelete));
        // Also disabled when the preview found nothing to move.
        builder.AddAttribute(69, "disabled", _busy || pending.Items.Count == 0);
        builder.AddContent(70, "Move to the PhotoScan recycle bin");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n            ");

        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "btn btn-secondary btn-small");
        // Cancel only drops the prepared preview.
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pending = null; }));
        builder.AddAttribute(76, "disabled", _busy);
        builder.AddContent(77, "Cancel");
        builder.CloseElement();

        if (_busy)
        {
            builder.OpenComponent<Spinner>(78);
            builder.AddComponentParameter(79, "Text", "Moving to the PhotoScan recycle bin...");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTrigger(RenderTreeBuilder builder, EventRow ev)
    {
        var current = Current;

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "card");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "style", "margin-bottom:10px");
        // Only the selected still's detections are listed, so the badges change with the strip
        // selection.
        foreach (var d in current.Detections)
        {
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "badge " + d.Tag.ToLowerInvariant());
            builder.AddContent(91, d.Tag);
            builder.OpenElement(92, "span");
            builder.AddAttribute(93, "class", "score");
            // Scores are fractions; 0.873 shows as "87%" in an English culture.
            builder.AddContent(94, d.Score.ToString("P0"));
            builder.AddContent(95, " ");
            // The label is added in brackets only when it differs from the lower-cased tag: Tag
            // "Person" with Label "person" adds nothing, while Label "hiker" adds "(hiker)".
            builder.AddContent(96, d.Label != d.Tag.ToLowerInvariant() ? $"({d.Label})" : "");
            builder.AddContent(97, d.Note is null ? "" : " " + d.Note);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_photo is null)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "muted");
            builder.AddContent(100, "The picture can't be opened: ");
            builder.AddContent(101, current.RelPath);
            builder.AddContent(102, " is missing or can't be read. Check the drive is connected.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "stage");
            builder.OpenElement(105, "img");
            builder.AddAttribute(106, "src", _photo);
            builder.AddAttribute(107, "alt", current.RelPath);
            builder.CloseElement();
            // Boxes are drawn over the image only while the checkbox is on; the badges above are
            // shown either way.
            if (_showBoxes)
            {
                foreach (var d in current.Detections)
                {
                    builder.OpenElement(108, "div");
                    // Coordinates are fractions of the picture. A box whose Y is below 0.06 starts
                    // in the top 6% and also gets the "top" class.
                    builder.AddAttribute(109, "class", $"box {d.Tag.ToLowerInvariant()} {(d.Y < 0.06f ? "top" : "")}");
                    // Pct writes, for example, X 0.25 as "25", so the box is positioned as a
                    // percentage of the stage.
                    builder.AddAttribute(110, "style", $"left:{Pct(d.X)}%;top:{Pct(d.Y)}%;width:{Pct(d.W)}%;height:{Pct(d.H)}%");
                    builder.OpenElement(111, "span");
                    builder.AddContent(112, d.Tag);
                    builder.AddContent(113, " ");
                    builder.AddContent(114, d.Score.ToString("P0"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "meta-line");
        builder.OpenElement(117, "strong");
        builder.AddContent(118, current.IsFrame
            ? $"Source: video {System.IO.Path.GetFileName(ev.VideoRelPath)}, still at {current.FrameSeconds:0.0} s"
            : "Source: photo " + System.IO.Path.GetFileName(current.RelPath));
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n            &nbsp; ");
        // Parsed with the current culture; anything it can't parse shows "date taken unknown"
        // rather than failing the render.
        builder.AddContent(120, DateTime.TryParse(ev.StartedAt, out var taken)
            ? taken.ToString("dddd d MMMM yyyy, HH:mm:ss")
            : "date taken unknown");
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n        ");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "meta-line");
        builder.AddContent(124, ev.FolderPath);
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n        ");

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "meta-line");
        builder.OpenElement(128, "strong");
        builder.AddContent(129, "Trigger set: ");
        builder.AddContent(130, ev.TotalPictures);
        builder.AddContent(131, " pictures");
        builder.CloseElement();
        builder.AddContent(132, " = ");
        builder.AddContent(133, ev.PhotoCount);
        builder.AddContent(134, " photos");
        builder.AddContent(135, ev.VideoCount > 0
            ? $" + video {System.IO.Path.GetFileName(ev.VideoRelPath)} ({ev.FramesFromVideo} stills extracted from it)"
            : "");
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n        ");

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "detail-list");
        builder.AddAttribute(139, "style", "margin:6px 0 12px 0");
        // Lists every file of the trigger, including ones with no findings.
        foreach (var member in ev.Files)
        {
            RenderFile(builder, member);
        }
        builder.CloseElement();

        // A strip with a single still would only repeat the main picture, so it is drawn only from
        // two stills up.
        if (ev.Stills.Count > 1)
        {
            builder.AddMarkupContent(174, "<div class=\"meta-line\">Pictures with something in them (video stills are marked \"video\"):</div>\n            ");
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "strip");
            for (var i = 0; i < ev.Stills.Count; i++)
            {
                // The for-loop variable is shared by every iteration, so each click handler needs
                // its own copy or all of them would select the last index.
                var idx = i;
                var still = ev.Stills[i];
                // FrameSeconds is nullable; when it is null, the text reads "From video,  s".
                var kind = still.IsFrame ? "From video, " + still.FrameSeconds?.ToString("0.0") + " s" : "Photo";
                builder.OpenElement(177, "img");
                builder.AddAttribute(178, "class", "thumb " + (idx == _selected ? "selected" : ""));
                // Null when no thumbnail was stored for that position.
                builder.AddAttribute(179, "src", _stripThumbs.GetValueOrDefault(idx));
                builder.AddAttribute(180, "title", kind + ": " + still.RelPath);
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(idx)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFile(RenderTreeBuilder builder, EventMember member)
    {
        // Only the exact Kind "Video" counts as a video; any other value is shown as a photo.
        var isVideo = member.Kind == "Video";

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "detail-item");

        // A null preview, or a file id that was not filled in at load time, gives the placeholder
        // box.
        var preview = _filePreviews.GetValueOrDefault(member.FileId);
        if (preview is not null)
        {
            builder.OpenElement(142, "img");
            builder.AddAttribute(143, "class", "thumb");
            builder.AddAttribute(144, "src", preview);
            builder.AddAttribute(145, "title", isVideo ? "Play the video" : "Photo");
            // Clicking a photo's preview does nothing. For a video it calls PlayVideo, which opens
            // the trigger's VideoRelPath rather than this member's own RelPath.
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (isVideo)
                {
                    PlayVideo();
                }
            }));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "thumb-missing");
            builder.AddContent(149, isVideo ? "Video" : "No preview");
            builder.CloseElement();
        }

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "style", "flex:1");
        builder.OpenElement(152, "div");
        builder.OpenElement(153, "strong");
        builder.AddContent(154, isVideo ? "Video" : "Photo");
        builder.CloseElement();
        builder.AddContent(155, " ");
        builder.AddContent(156, System.IO.Path.GetFileName(member.RelPath));
        // A null FramesAnalysed shows as 0 stills.
        builder.AddContent(157, isVideo ? $" ({member.FramesAnalysed.GetValueOrDefault()} stills extracted)" : "");
        builder.CloseElement();
        if (!member.HasFindings)
        {
            builder.AddMarkupContent(158, "<div class=\"muted\">Nothing found</div>");
        }
        builder.CloseElement();

        if (isVideo)
        {
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "type", "button");
            builder.AddAttribute(161, "class", "icon-btn");
            builder.AddAttribute(162, "title", "Play this video");
            builder.AddAttribute(163, "aria-label", "Play video");
            builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayVideo));
            builder.AddMarkupContent(165, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M8 5v14l11-7z\"></path></svg>");
            builder.CloseElement();
        }

        builder.OpenElement(166, "button");
        builder.AddAttribute(167, "type", "button");
        builder.AddAttribute(168, "class", "icon-btn danger");
        builder.AddAttribute(169, "title", "Delete just this file to the PhotoScan recycle bin");
        builder.AddAttribute(170, "aria-label", "Delete this file");
        builder.AddAttribute(171, "disabled", _busy);
        // The handler captures this member, so the delete is prepared for that one file only.
        builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrepareDeleteFile(member)));
        builder.AddMarkupContent(173, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path><path d=\"M10 11v6M14 11v6\"></path><path d=\"M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2\"></path></svg>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The key listener is registered once, after the first render, because it needs the page's
    /// document.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _self = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("PhotoScan.watchKeys", _self);
        }
        catch (JSException)
        {
            // Without a document to listen on, the arrow keys do nothing.
        }
    }

    /// <summary>
    /// Blazor calls this whenever the parameters change, and RunDelete calls it directly to reload
    /// after a delete. Every failure lands in the catch, so the newest load always resets _loading.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = null;
        var load = ++_loads;

        try
        {
            // Worked out before loading, so the counter and Previous and Next come from the list
            // as it stands, even if the trigger then turns out to be gone.
            _index = ListIndex(Id);

            var thumbs = State.Repo.Db.ThumbsFolder;
            // The repository and image work runs off the UI thread; the fields it sets are read by
            // the render that follows the await. One load writes them at a time, and not at all
            // once a newer load has started.
            await Task.Run(() =>
            {
                lock (_filePreviews)
                {
                    if (load != Volatile.Read(ref _loads)) return;
                    _event = State.Repo.GetEvent(Id);
                    if (_event is { Stills.Count: > 0 })
                    {
                        var start = _event.Best;
                        // With four stills, ?still=2 opens 2, while ?still=9 or no query opens the
                        // index of Best. If Best is not in the list, IndexOf returns -1 and Math.Max
                        // turns it into 0.
                        _selected = StillIndex is { } asked && asked >= 0 && asked < _event.Stills.Count
                            ? asked
                            : Math.Max(0, _event.Stills.ToList().IndexOf(start));
                        _stripThumbs = _event.Stills.Select((s, i) => (s, i))
                            .ToDictionary(x => x.i, x => Images.Thumbnail(thumbs, x.s.ImageName));

                        // Rebuilt only when the trigger has stills; otherwise the old entries stay,
                        // but _event ends up null, so nothing reads them.
                        _filePreviews.Clear();
                        foreach (var file in _event.Files)
                        {
                            _filePreviews[file.FileId] = Images.Preview(
                                System.IO.Path.Combine(_event.FolderPath, file.RelPath),
                                file.Kind == "Video");
                        }
                    }
                }
            });
            if (load != _loads) return;

            // A trigger whose frames were all removed has nothing to show, so it is reported
            // as no longer in the list.
            if (_event is { Stills.Count: 0 })
            {
                _event = null;
            }

            // Called even when _event is null, which makes it clear _photo.
            await ShowSelected();
        }
        catch (Exception ex)
        {
            if (load != _loads) return;
            // The catch also clears _photo, so nothing from the earlier trigger is left on screen.
            _error = $"The picture could not be opened: {ex.Message} Go back to the list and try again.";
            _event = null;
            _photo = null;
        }

        _loading = false;
    }

    /// <summary>
    /// Asks EmptyCleanup for a preview of moving just this file id; the preview opens the
    /// confirmation prompt. On failure, _pending is left as it was and only the error is shown.
    /// </summary>
    private async Task PrepareDeleteFile(EventMember member)
    {
        try
        {
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            var id = member.FileId;
            _pending = await Task.Run(() => cleanup.PreviewFiles(new[] { id }));
        }
        catch (Exception ex)
        {
            _error = $"Could not work out what to delete: {ex.Message} Nothing was deleted.";
        }
    }

    // Deletes only the file that was clicked, leaving the rest of the trigger where it is.
    private async Task RunDelete()
    {
        // Guards against a second click, or a Confirm with no prompt, starting a second run.
        if (_pending is null || _busy)
        {
            return;
        }

        // Kept in a local so the run still has the preview after _pending is cleared below.
        var preview = _pending;
        _busy = true;
        try
        {
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            // The logs folder sits beside the thumbs folder: a ThumbsFolder of D:\Scan\thumbs
            // gives D:\Scan\logs.
            var logs = Path.Combine(Path.GetDirectoryName(State.Repo.Db.ThumbsFolder)!, "logs");
            // Passes CancellationToken.None, so the run can't be cancelled from this page.
            var result = await Task.Run(() => cleanup.Run(preview, logs, null, CancellationToken.None));
            if (result.Problems.Count > 0)
            {
                // Shows at most the first three problems, joined by spaces.
                _error = string.Join(" ", result.Problems.Take(3));
            }
        }
        catch (Exception ex)
        {
            _error = $"The delete stopped: {ex.Message} Nothing more was moved.";
        }

        // Cleared on success and on failure alike, so the prompt closes either way.
        _pending = null;
        _busy = false;

        // The file's row is gone now, so this reloads what is left of the trigger rather than
        // leaving the page open on a picture that is no longer there.
        await OnParametersSetAsync();
    }

    /// <summary>
    /// Changes only the picture and the strip highlight; the trigger is not loaded again.
    /// </summary>
    private async Task Select(int i)
    {
        _selected = i;
        await ShowSelected();
    }

    private async Task ShowSelected()
    {
        if (_event is null)
        {
            _photo = null;
            return;
        }

        var still = Current;
        // Video stills are read from the shared frames folder by ImageName, while photos are read
        // from the trigger's own folder by RelPath.
        var frames = State.Repo.Db.FramesFolder;
        var folder = _event.FolderPath;
        var show = ++_shows;
        var photo = await Task.Run(() => still.IsFrame
            ? Images.Frame(frames, still.ImageName)
            : Images.FullPhoto(System.IO.Path.Combine(folder, still.RelPath)));
        if (show == _shows) _photo = photo;
    }

    private void PlayVideo()
    {
        if (_event?.VideoRelPath is not { } rel)
        {
            return;
        }

        var path = System.IO.Path.Combine(_event.FolderPath, rel);
        // Checked first so a missing video gives its own message instead of a shell error.
        if (!File.Exists(path))
        {
            _error = $"The video {path} is missing (it may have been cleaned up, or the drive is not connected).";
            return;
        }

        try
        {
            // UseShellExecute opens the file in whatever program Windows has set for its type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            _error = $"The video could not be opened: {ex.Message}";
        }
    }

    private void OpenInExplorer()
    {
        if (_event is null)
        {
            return;
        }

        try
        {
            // A video still has no file of its own to highlight, so Explorer highlights the video it came from.
            var target = System.IO.Path.Combine(_event.FolderPath,
                Current.IsFrame && _event.VideoRelPath is not null ? _event.VideoRelPath : Current.RelPath);
            // The path is quoted so folders with spaces still select the right file.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{target}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _error = $"Explorer could not be opened: {ex.Message}";
        }
    }

    /// <summary>
    /// Called from the page's script with the key's name; keys other than these three are ignored.
    /// Each one only navigates, so no extra render is needed.
    /// </summary>
    [JSInvokable]
    public Task OnKey(string key)
    {
        switch (key)
        {
            case "ArrowLeft":
                Previous();
                break;
            case "ArrowRight":
                Next();
                break;
            case "Escape":
                Back();
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A linear scan that returns the first position holding id, or -1 when the id is not in the
    /// list.
    /// </summary>
    private int ListIndex(long id)
    {
        var ids = State.ViewIds;
        for (var i = 0; i < ids.Count; i++)
        {
            if (ids[i] == id)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Uses the invariant culture so the CSS always gets a decimal point: 0.12345 becomes "12.345"
    /// even under a comma-decimal locale.
    /// </summary>
    private static string Pct(float f) => (f * 100f).ToString("0.###", CultureInfo.InvariantCulture);

    private void Back() => Nav.NavigateTo("/results");
    /// <summary>
    /// At either end of the list these do nothing, matching the disabled buttons.
    /// </summary>
    private void Previous() { if (PrevId is { } p) Nav.NavigateTo($"/view/{p}"); }
    private void Next() { if (NextId is { } n) Nav.NavigateTo($"/view/{n}"); }

    /// <summary>
    /// Removes the key listener before releasing _self. If the page's script is already gone, the
    /// listed exceptions are ignored so disposal still finishes. _self is null when no first render
    /// ever took place.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("PhotoScan.unwatchKeys");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
        }

        _self?.Dispose();
    }
}
