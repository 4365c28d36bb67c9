/*
 * Shows the triggers that a clean-up preview found empty, one table row per folder and event key,
 * and moves the chosen photos and videos to a per-folder recycle bin. Preview asks EmptyCleanup
 * for the candidate items on a worker thread, then rebuilds the groups, the page and the row
 * pictures. Ticks, the row buttons and the Actions menu feed PrepareDelete or PrepareDeleteFile,
 * which stage a pending batch; RunDelete moves that batch after confirmation. The _busy flag
 * guards both long jobs and decides which spinner or card the render shows. After a move the page
 * previews again but keeps the move's result on screen, and a separate card measures, opens and
 * empties each scanned folder's bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PhotoScan.App.Components;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Cleanup;
using PhotoScan.Core.Detection;

namespace PhotoScan.App.Pages;

/// <summary>Clean up pictures with nothing in them.</summary>
[Route("/cleanup")]
public class Cleanup : ComponentBase
{
    /// <summary>
    /// Scanned folders from the repository, loaded once in OnInitializedAsync; they fill the folder
    /// filter and give one recycle bin row each.
    /// </summary>
    private List<FolderInfo> _folders = new();
    /// <summary>
    /// Selected folder filter, held as the option's value text. The empty string is the All scanned
    /// folders option, and FolderId turns the text into a number or null.
    /// </summary>
    private string _folderText = "";
    /// <summary>
    /// Current preview items grouped by folder and event key, oldest first. Paging, the Actions
    /// counts and both bulk deletes read from this list.
    /// </summary>
    private List<Group> _groups = new();
    /// <summary>
    /// Keys of the ticked groups, which may sit on any page. Preview drops keys whose group no
    /// longer exists, and RunDelete empties the set after every run.
    /// </summary>
    private readonly HashSet<string> _sel = new();
    /// <summary>
    /// Keys of the groups whose file list is expanded; ToggleOpen adds and removes them.
    /// </summary>
    private readonly HashSet<string> _open = new();
    /// <summary>
    /// Text of the spinner shown while a preview is being worked out.
    /// </summary>
    private string _busyText = "";
    /// <summary>
    /// Row picture per group key. LoadPageThumbs fills it for the current page only, and each
    /// successful Preview empties it.
    /// </summary>
    private readonly Dictionary<string, string> _rowThumbs = new();
    /// <summary>
    /// Group keys whose expanded file list is still waiting for its previews; the detail row shows
    /// a spinner while a key is here.
    /// </summary>
    private readonly HashSet<string> _loadingOpen = new();
    /// <summary>
    /// Preview picture per catalogue file id, filled when a group is expanded. Preview does not
    /// empty it, so entries stay across refreshes.
    /// </summary>
    private readonly Dictionary<long, string> _previews = new();

    /// <summary>
    /// Rows per table page. With 95 groups the pages hold 40, 40 and 15 rows.
    /// </summary>
    private const int PageSize = 40;
    /// <summary>
    /// Result of the last successful preview. The tiles and skipped reasons come from it, and
    /// _groups is built from its items. A failed preview leaves the older one in place.
    /// </summary>
    private CleanupPreview? _preview;
    /// <summary>
    /// Zero-based index of the table page; Preview resets it to 0.
    /// </summary>
    private int _page;
    /// <summary>
    /// Key of the Actions select; OnAction bumps it, so the select is drawn afresh at Choose...
    /// and the same action can be picked again.
    /// </summary>
    private int _actionKey;

    /// <summary>
    /// Batch staged for deletion and waiting for confirmation. While it is set, the warning panel
    /// with the move button is shown. Preview, CancelDelete and RunDelete clear it.
    /// </summary>
    private CleanupPreview? _pending;
    /// <summary>
    /// Number of triggers in the staged batch. Above 1, the user must type DELETE before the move
    /// button is enabled.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// Outcome of the last move, shown in the result card until a new preview or a new staging
    /// clears it.
    /// </summary>
    private CleanupResult? _result;
    /// <summary>
    /// Latest progress report of a running move. While _busy is set, null means the top spinner for
    /// a preview is shown and a value means the progress card is shown instead.
    /// </summary>
    private CleanupProgress? _progress;
    /// <summary>
    /// Text typed into the DELETE confirmation box.
    /// </summary>
    private string? _confirm;
    /// <summary>
    /// Message shown in the alert card; dismissing the card sets it back to null.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set while a preview or a move runs. Preview and RunDelete return at once while it is set,
    /// the preview area is hidden, and the buttons that start work are disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancellation source of the current or last move. Stop cancels it, and RunDelete makes a new
    /// one for each run.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Set while a recycle bin is being emptied. It hides the emptying confirmation and disables
    /// the other bin buttons.
    /// </summary>
    private bool _binBusy;
    /// <summary>
    /// Id of the folder whose emptying confirmation is open. Only one folder can ask at a time,
    /// since a second click replaces the id.
    /// </summary>
    private long? _binConfirmId;
    /// <summary>
    /// Outcome or error text of the last open or empty action on a recycle bin.
    /// </summary>
    private string? _binMessage;

    /// <summary>Thumbnail previews for files in this app.</summary>
    [Inject] private ImageService Images { get; set; } = null!;

    /// <summary>Shared app state.</summary>
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>Draws the page.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position and rise through the method, as the
        // Blazor diff expects, and loop bodies reuse the same numbers for every row. A new element
        // must take numbers in that order rather than values computed at run time.
        builder.AddMarkupContent(0, "<div class=\"step-header\"><div class=\"step-of\">Clean up</div>\n    <h1>Clean up pictures with nothing in them</h1>\n    <p>Camera triggers where nothing was found. Tick the ones to remove, or use Actions. Photos and videos go to the PhotoScan recycle bin, so you can still get them back. Nothing is moved until you confirm.</p></div>\n\n");
        // The alert card gets the current error. Its dismiss callback only clears _error, and the
        // event's own render removes the card.
        builder.OpenComponent<AlertCard>(1);
        builder.AddComponentParameter(2, "Message", _error);
        builder.AddComponentParameter(3, "OnDismiss", EventCallback.Factory.Create(this, () => { _error = null; }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "filters");
        builder.OpenElement(9, "label");
        builder.AddMarkupContent(10, "Folder\n            ");
        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "disabled", _busy);
        builder.AddAttribute(13, "value", BindConverter.FormatValue(_folderText));
        // Changing the folder stores the new value and at once runs a fresh preview for it.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, async (string? value) =>
        {
            _folderText = value ?? "";
            await Preview();
        }, _folderText));
        // Marks value as updated by this binder, so the renderer records the browser's new
        // selection when the event fires and does not reset it on the next diff.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(15, "option");
        // An empty value makes FolderId null, which asks the preview for every scanned folder.
        builder.AddAttribute(16, "value");
        builder.AddContent(17, "All scanned folders");
        builder.CloseElement();
        foreach (var folder in _folders)
        {
            builder.OpenElement(18, "option");
            // The option value is the folder id, which FolderId later parses back to a number.
            builder.AddAttribute(19, "value", folder.Id);
            builder.AddContent(20, folder.Path);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn btn-secondary btn-small");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Preview));
        builder.AddAttribute(26, "disabled", _busy);
        builder.AddContent(27, "Refresh preview");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // This top spinner belongs to a preview. A move also sets _busy, but it sets _progress
        // first, so then only the progress card further down shows.
        if (_busy && _progress is null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "card");
            builder.OpenComponent<Spinner>(30);
            builder.AddComponentParameter(31, "Text", _busyText);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The whole preview area, table included, is hidden while any job runs, so rows cannot be
        // ticked or deleted during a run.
        if (_preview is { } preview && !_busy)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "tiles");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "tile");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "num");
            // Counts use N0, the current culture's group separators with no decimals.
            builder.AddContent(40, preview.EmptyEvents.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(41, "<div class=\"cap\">empty triggers</div>");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n            ");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "tile");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "num");
            builder.AddContent(47, preview.PhotoCount.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "cap");
            builder.AddContent(50, "photos (");
            builder.AddContent(51, Size(preview.PhotoBytes));
            builder.AddContent(52, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n            ");

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "tile");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "num");
            builder.AddContent(58, preview.VideoCount.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "cap");
            builder.AddContent(61, "videos (");
            builder.AddContent(62, Size(preview.VideoBytes));
            builder.AddContent(63, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n            ");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "tile");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "num");
            builder.AddContent(69, preview.EventsWithObjects.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(70, "<div class=\"cap\">triggers kept (something found)</div>");
            builder.CloseElement();
            builder.CloseElement();

            // Skipped triggers are counted once overall, then once per reason text.
            if (preview.Skipped.Count > 0)
            {
                builder.OpenElement(71, "p");
                builder.AddAttribute(72, "class", "muted");
                builder.AddContent(73, preview.Skipped.Count.ToString("N0"));
                builder.AddContent(74, " trigger(s) are left alone because they are not safe to judge yet:");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n            ");
                builder.OpenElement(76, "ul");
                builder.AddAttribute(77, "class", "muted");
                // Reasons appear in the order they first occur among the skipped triggers, because
                // GroupBy keeps that order.
                foreach (var reason in preview.Skipped.GroupBy(s => s.Reason))
                {
                    builder.OpenElement(78, "li");
                    builder.AddContent(79, reason.Count().ToString("N0"));
                    builder.AddContent(80, " - ");
                    builder.AddContent(81, reason.Key);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // An empty group list still shows the tiles above, then only this note. The actions,
            // table and pager need at least one group.
            if (_groups.Count == 0)
            {
                builder.AddMarkupContent(82, "<div class=\"card muted\">Nothing to clean up.</div>");
            }
            else
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "card");
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "filters");
                builder.OpenElement(87, "label");
                builder.AddMarkupContent(88, "Actions\n                    ");
                builder.OpenElement(89, "select");
                builder.SetKey(_actionKey);
                // The select has no bound value, so each choice reaches OnAction through its raw
                // option value.
                builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAction));
                builder.AddAttribute(91, "disabled", _busy);
                builder.OpenElement(92, "option");
                builder.AddAttribute(93, "value");
                builder.AddContent(94, "Choose...");
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                        ");
                builder.OpenElement(96, "option");
                // Select all ticks every group on every page, not just the page shown.
                builder.AddAttribute(97, "value", "all");
                builder.AddContent(98, "Select all ");
                builder.AddContent(99, _groups.Count.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n                        ");
                builder.OpenElement(101, "option");
                builder.AddAttribute(102, "value", "none");
                builder.AddContent(103, "Clear selection");
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n                        ");
                builder.OpenElement(105, "option");
                builder.AddAttribute(106, "value", "delsel");
                // Disabled while nothing is ticked; PrepareDelete would also ignore an empty list.
                builder.AddAttribute(107, "disabled", _sel.Count == 0);
                builder.AddContent(108, "Delete selected (");
                builder.AddContent(109, _sel.Count.ToString("N0"));
                builder.AddContent(110, ")...");
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n                        ");
                builder.OpenElement(112, "option");
                builder.AddAttribute(113, "value", "delall");
                builder.AddContent(114, "Delete all ");
                builder.AddContent(115, _groups.Count.ToString("N0"));
                builder.AddContent(116, "...");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(117, "\n                ");
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "muted");
                builder.AddContent(120, _sel.Count.ToString("N0"));
                builder.AddContent(121, " selected");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The confirmation panel appears above the table for whatever PrepareDelete or
                // PrepareDeleteFile staged.
                if (_pending is { } pending)
                {
                    builder.OpenElement(122, "div");
                    builder.AddAttribute(123, "class", "card panel warn");
                    builder.OpenElement(124, "h2");
                    // The heading checks the single-file case first, then one trigger, then a
                    // count. A single file also has _pendingCount 1.
                    builder.AddContent(125, _pendingFile ? "Delete this file?"
                        : _pendingCount == 1 ? "Delete this trigger?"
                        : $"Delete {_pendingCount:N0} triggers?");
                    builder.CloseElement();
                    builder.AddMarkupContent(126, "\n                ");
                    builder.OpenElement(127, "p");
                    builder.AddContent(128, "This moves ");
                    builder.AddContent(129, pending.PhotoCount.ToString("N0"));
                    builder.AddContent(130, " photos (");
                    builder.AddContent(131, Size(pending.PhotoBytes));
                    builder.AddContent(132, ") and ");
                    builder.AddContent(133, pending.VideoCount.ToString("N0"));
                    builder.AddContent(134, " videos (");
                    builder.AddContent(135, Size(pending.VideoBytes));
                    builder.AddContent(136, ") to the PhotoScan recycle bin.");
                    builder.CloseElement();
                    builder.AddMarkupContent(137, "\n                ");
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "filters");
                    // Typed confirmation is asked only for two or more triggers; one trigger or
                    // one file needs just the button.
                    if (_pendingCount > 1)
                    {
                        builder.OpenElement(140, "label");
                        builder.AddContent(141, "Type DELETE to confirm ");
                        builder.OpenElement(142, "input");
                        builder.AddAttribute(143, "type", "text");
                        builder.AddAttribute(144, "autocomplete", "off");
                        builder.AddAttribute(145, "value", BindConverter.FormatValue(_confirm));
                        builder.AddAttribute(146, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => { _confirm = value; }, _confirm));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(147, "button");
                    builder.AddAttribute(148, "type", "button");
                    builder.AddAttribute(149, "class", "btn btn-danger");
                    builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDelete));
                    // Confirmed when at most one trigger is staged, or when the typed text,
                    // trimmed, is exactly DELETE in capitals. " DELETE " matches, but "delete"
                    // does not.
                    var confirmed = _pendingCount <= 1
                        || string.Equals(_confirm?.Trim(), "DELETE", StringComparison.Ordinal);
                    // The button counts files, not triggers: staging 3 triggers with 2 photos and
                    // a video each reads Move 9 files.
                    builder.AddAttribute(151, "disabled", !confirmed || pending.Items.Count == 0);
                    builder.AddContent(152, "Move ");
                    builder.AddContent(153, pending.Items.Count.ToString("N0"));
                    builder.AddContent(154, " files to the PhotoScan recycle bin");
                    builder.CloseElement();
                    builder.AddMarkupContent(155, "\n                    ");
                    builder.OpenElement(156, "button");
                    builder.AddAttribute(157, "type", "button");
                    builder.AddAttribute(158, "class", "btn btn-secondary btn-small");
                    builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                    builder.AddContent(160, "Cancel");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "card");
                builder.OpenElement(163, "div");
                builder.AddAttribute(164, "class", "table-wrap");
                builder.OpenElement(165, "table");
                builder.AddAttribute(166, "class", "results");
                builder.OpenElement(167, "thead");
                builder.OpenElement(168, "tr");
                builder.OpenElement(169, "th");
                builder.OpenElement(170, "input");
                builder.AddAttribute(171, "type", "checkbox");
                builder.AddAttribute(172, "title", "Select this page");
                // The header box is ticked only when every row on this page is ticked, and its
                // change ticks or clears just this page.
                builder.AddAttribute(173, "checked", PageAllSelected);
                builder.AddAttribute(174, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => TogglePage((bool)e.Value!)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(175, "<th>Picture</th>");
                builder.AddMarkupContent(176, "<th>Trigger</th>");
                builder.AddMarkupContent(177, "<th>Taken</th>");
                builder.AddMarkupContent(178, "<th>Size</th><th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n                    ");
                builder.OpenElement(180, "tbody");
                // Rows come from PageGroups, the slice of _groups for the current page.
                foreach (var grp in PageGroups)
                {
                    builder.OpenElement(181, "tr");
                    builder.OpenElement(182, "td");
                    builder.AddAttribute(183, "class", "sel-cell");
                    builder.OpenElement(184, "input");
                    builder.AddAttribute(185, "type", "checkbox");
                    builder.AddAttribute(186, "aria-label", "Select " + grp.EventKey);
                    // The box state comes from the key in _sel, so ticks survive paging and
                    // refreshes while the group still exists.
                    builder.AddAttribute(187, "checked", _sel.Contains(grp.Key));
                    builder.AddAttribute(188, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs e) => Toggle(grp.Key, (bool)e.Value!)));
                    builder.CloseElement();
                    builder.OpenElement(189, "button");
                    builder.AddAttribute(190, "type", "button");
                    builder.AddAttribute(191, "class", "expander");
                    builder.AddAttribute(192, "title", "Show every file in this trigger set");
                    builder.AddAttribute(193, "aria-label", "Show trigger set");
                    // The expander and the row picture both call ToggleOpen, which also loads the
                    // file previews when a row opens.
                    builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOpen(grp.Key)));
                    builder.AddContent(195, _open.Contains(grp.Key) ? "-" : "+");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(196, "\n                            ");

                    builder.OpenElement(197, "td");
                    // A row without a cached picture reads Loading... while a page load runs, and
                    // No preview otherwise.
                    var thumb = _rowThumbs.GetValueOrDefault(grp.Key);
                    if (thumb is not null)
                    {
                        builder.OpenElement(198, "img");
                        builder.AddAttribute(199, "class", "thumb");
                        builder.AddAttribute(200, "src", thumb);
                        builder.AddAttribute(201, "alt", grp.EventKey);
                        builder.AddAttribute(202, "title", "Click to show the files");
                        builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOpen(grp.Key)));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(204, "div");
                        builder.AddAttribute(205, "class", "thumb-missing");
                        builder.AddContent(206, _loadingThumbs ? "Loading..." : "No preview");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(207, "\n                            ");

                    builder.OpenElement(208, "td");
                    builder.OpenElement(209, "span");
                    builder.AddAttribute(210, "class", "file-name");
                    builder.AddContent(211, grp.EventKey);
                    builder.CloseElement();
                    builder.AddMarkupContent(212, "\n                                ");
                    builder.OpenElement(213, "div");
                    builder.AddAttribute(214, "class", "file-folder");
                    builder.AddContent(215, "Trigger set: ");
                    builder.AddContent(216, grp.PhotoCount);
                    builder.AddContent(217, " photos");
                    // The first video item names the clip; a VideoCount above 0 means First finds
                    // one.
                    builder.AddContent(218, grp.VideoCount > 0
                        ? " + video " + Path.GetFileName(grp.Items.First(i => i.Kind == "Video").RelPath)
                        : "");
                    builder.AddContent(219, " - nothing found");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(220, "\n                            ");

                    builder.OpenElement(221, "td");
                    // Taken is the earliest photo time in local time, or unknown when the stored
                    // text cannot be parsed.
                    builder.AddContent(222, grp.Taken);
                    builder.CloseElement();
                    builder.AddMarkupContent(223, "\n                            ");

                    builder.OpenElement(224, "td");
                    // Row size is the sum of every file in the trigger, photos and videos alike.
                    builder.AddContent(225, Size(grp.Items.Sum(i => i.SizeBytes)));
                    builder.CloseElement();
                    builder.AddMarkupContent(226, "\n                            ");

                    builder.OpenElement(227, "td");
                    builder.AddAttribute(228, "class", "row-actions");
                    // Only triggers with a video get a play button, and Play opens the group's
                    // first video.
                    if (grp.VideoCount > 0)
                    {
                        builder.OpenElement(229, "button");
                        builder.AddAttribute(230, "type", "button");
                        builder.AddAttribute(231, "class", "icon-btn");
                        builder.AddAttribute(232, "title", "Play this trigger's video");
                        builder.AddAttribute(233, "aria-label", "Play video");
                        builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Play(grp)));
                        builder.AddMarkupContent(235, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M8 5v14l11-7z\"></path></svg>");
                        builder.CloseElement();
                    }
                    builder.OpenElement(236, "button");
                    builder.AddAttribute(237, "type", "button");
                    builder.AddAttribute(238, "class", "icon-btn danger");
                    builder.AddAttribute(239, "title", "Delete this trigger (photos and video) to the PhotoScan recycle bin");
                    builder.AddAttribute(240, "aria-label", "Delete this trigger");
                    builder.AddAttribute(241, "disabled", _busy);
                    // Deleting one row stages a single-group batch, so no typed confirmation is
                    // needed.
                    builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => PrepareDelete(new List<Group> { grp })));
                    builder.AddMarkupContent(243, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path><path d=\"M10 11v6M14 11v6\"></path><path d=\"M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2\"></path></svg>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // The detail row follows its main row and lists every file of the group.
                    if (_open.Contains(grp.Key))
                    {
                        builder.OpenElement(244, "tr");
                        builder.AddAttribute(245, "class", "detail-row");
                        builder.AddMarkupContent(246, "<td></td>\n                                ");
                        builder.OpenElement(247, "td");
                        // The empty cell under the checkbox plus a span of 5 covers the six header
                        // columns.
                        builder.AddAttribute(248, "colspan", "5");
                        builder.AddMarkupContent(249, "<div style=\"margin-bottom:6px\"><strong>Files in this trigger set</strong></div>");
                        // The spinner sits above the list while previews load; the list itself is
                        // drawn at once with placeholders.
                        if (_loadingOpen.Contains(grp.Key))
                        {
                            builder.OpenComponent<Spinner>(250);
                            builder.AddComponentParameter(251, "Text", "Loading the pictures...");
                            builder.CloseComponent();
                        }
                        builder.OpenElement(252, "div");
                        builder.AddAttribute(253, "class", "detail-list");
                        foreach (var item in grp.Items)
                        {
                            var isVideo = item.Kind == "Video";
                            builder.OpenElement(254, "div");
                            builder.AddAttribute(255, "class", "detail-item");
                            // Previews are looked up by file id, and a file not yet previewed
                            // shows Video or No preview instead.
                            var picture = _previews.GetValueOrDefault(item.FileId);
                            if (picture is not null)
                            {
                                builder.OpenElement(256, "img");
                                builder.AddAttribute(257, "class", "thumb");
                                builder.AddAttribute(258, "src", picture);
                                builder.AddAttribute(259, "title", isVideo ? "Play the video" : "Picture");
                                // Clicking a picture plays the group's first video when the item
                                // is a video. On a photo it does nothing.
                                builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                                {
                                    if (isVideo)
                                    {
                                        Play(grp);
                                    }
                                }));
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(261, "div");
                                builder.AddAttribute(262, "class", "thumb-missing");
                                builder.AddContent(263, isVideo ? "Video" : "No preview");
                                builder.CloseElement();
                            }
                            builder.OpenElement(264, "div");
                            builder.AddAttribute(265, "style", "flex:1");
                            builder.OpenElement(266, "div");
                            builder.OpenElement(267, "strong");
                            builder.AddContent(268, isVideo ? "Video" : "Photo");
                            builder.CloseElement();
                            builder.AddContent(269, " ");
                            builder.AddContent(270, Path.GetFileName(item.RelPath));
                            builder.AddContent(271, " ");
                            builder.OpenElement(272, "span");
                            builder.AddAttribute(273, "class", "muted");
                            builder.AddContent(274, "(");
                            builder.AddContent(275, Size(item.SizeBytes));
                            builder.AddContent(276, ")");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(277, "\n                                                    ");
                            builder.AddMarkupContent(278, "<div class=\"muted\">Nothing found</div>");
                            builder.CloseElement();
                            // This play button also plays the group's first video, which is not
                            // always this item.
                            if (isVideo)
                            {
                                builder.OpenElement(279, "button");
                                builder.AddAttribute(280, "type", "button");
                                builder.AddAttribute(281, "class", "icon-btn");
                                builder.AddAttribute(282, "title", "Play this video");
                                builder.AddAttribute(283, "aria-label", "Play video");
                                builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Play(grp)));
                                builder.AddMarkupContent(285, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M8 5v14l11-7z\"></path></svg>");
                                builder.CloseElement();
                            }
                            builder.OpenElement(286, "button");
                            builder.AddAttribute(287, "type", "button");
                            builder.AddAttribute(288, "class", "icon-btn danger");
                            builder.AddAttribute(289, "title", "Delete just this file to the PhotoScan recycle bin");
                            builder.AddAttribute(290, "aria-label", "Delete this file");
                            builder.AddAttribute(291, "disabled", _busy);
                            // Deleting one file stages that file alone, under the single-file
                            // heading.
                            builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrepareDeleteFile(item)));
                            builder.AddMarkupContent(293, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path><path d=\"M10 11v6M14 11v6\"></path><path d=\"M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2\"></path></svg>");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(294, "\n            ");

                builder.OpenElement(295, "div");
                builder.AddAttribute(296, "class", "pager");
                builder.OpenElement(297, "button");
                builder.AddAttribute(298, "type", "button");
                builder.AddAttribute(299, "class", "btn btn-secondary btn-small");
                builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
                // Previous is disabled only on the first page, and Next is disabled on the last,
                // so these buttons keep _page inside the list.
                builder.AddAttribute(301, "disabled", _page == 0);
                builder.AddContent(302, "Previous");
                builder.CloseElement();
                builder.AddMarkupContent(303, "\n                ");
                builder.OpenElement(304, "span");
                // The range label counts from 1. With 95 groups, page index 1 reads 41-80 of 95,
                // and the last page caps its end, reading 81-95.
                builder.AddContent(305, _page * PageSize + 1);
                builder.AddContent(306, "-");
                builder.AddContent(307, Math.Min((_page + 1) * PageSize, _groups.Count));
                builder.AddContent(308, " of ");
                builder.AddContent(309, _groups.Count.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(310, "\n                ");
                builder.OpenElement(311, "button");
                builder.AddAttribute(312, "type", "button");
                builder.AddAttribute(313, "class", "btn btn-secondary btn-small");
                builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                // Next is disabled once this page reaches the end: with 95 groups, page index 2
                // gives 3 × 40 = 120, which is at least 95.
                builder.AddAttribute(315, "disabled", (_page + 1) * PageSize >= _groups.Count);
                builder.AddContent(316, "Next");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "card");
        builder.AddMarkupContent(319, "<h2>PhotoScan recycle bin</h2>\n    ");
        builder.AddMarkupContent(320, "<p class=\"muted\">Deleted pictures and videos are moved to a folder named RecycleBin inside the scanned folder (for example D:\\DCIM\\RecycleBin\\100MEDIA), with the same subfolders as the scanned folder. To undo a delete, move the files back by hand. They use disk space until the bin is emptied. Emptying deletes every file and folder in that RecycleBin folder for good; the pictures left in the scanned folder are not touched.</p>");
        if (_binBusy)
        {
            builder.OpenComponent<Spinner>(321);
            builder.AddComponentParameter(322, "Text", "Emptying the recycle bin...");
            builder.CloseComponent();
        }
        // The bin card is drawn outside the preview area, so it stays available while the preview
        // is hidden.
        foreach (var folder in _folders)
        {
            // Each bin is measured again on every render of the page, with a call made on the
            // render thread. A read error counts as 0 files.
            var (binCount, binBytes) = BinSize(folder.Path);
            builder.OpenElement(323, "div");
            builder.AddAttribute(324, "class", "filters");
            builder.OpenElement(325, "span");
            builder.OpenElement(326, "strong");
            // The shown path is the folder's RecycleBin subfolder, joined with the platform path
            // separator.
            builder.AddContent(327, Path.Combine(folder.Path, "RecycleBin"));
            builder.CloseElement();
            builder.AddContent(328, " ");
            builder.OpenElement(329, "span");
            builder.AddAttribute(330, "class", "muted");
            builder.AddContent(331, binCount.ToString("N0"));
            builder.AddContent(332, " files, ");
            builder.AddContent(333, Size(binBytes));
            builder.CloseElement();
            builder.CloseElement();
            // The confirmation replaces the buttons only for the folder whose id is pending, and
            // not while any bin is being emptied.
            if (_binConfirmId == folder.Id && !_binBusy)
            {
                builder.OpenElement(334, "span");
                builder.AddContent(335, "Delete these ");
                builder.AddContent(336, binCount.ToString("N0"));
                builder.AddContent(337, " files for good?");
                builder.CloseElement();
                builder.AddMarkupContent(338, "\n                ");
                builder.OpenElement(339, "button");
                builder.AddAttribute(340, "type", "button");
                builder.AddAttribute(341, "class", "btn btn-danger btn-small");
                // The confirm button empties this folder's bin straight away, with no further
                // check.
                builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EmptyBin(folder)));
                builder.AddContent(343, "Yes, empty the recycle bin");
                builder.CloseElement();
                builder.AddMarkupContent(344, "\n                ");
                builder.OpenElement(345, "button");
                builder.AddAttribute(346, "type", "button");
                builder.AddAttribute(347, "class", "btn btn-secondary btn-small");
                // Cancel only closes the confirmation; nothing on disk changes.
                builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _binConfirmId = null; }));
                builder.AddContent(349, "Cancel");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(350, "button");
                builder.AddAttribute(351, "type", "button");
                builder.AddAttribute(352, "class", "btn btn-secondary btn-small");
                builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBin(folder)));
                builder.AddAttribute(354, "disabled", _binBusy);
                builder.AddContent(355, "Open recycle bin");
                builder.CloseElement();
                builder.AddMarkupContent(356, "\n                ");
                builder.OpenElement(357, "button");
                builder.AddAttribute(358, "type", "button");
                builder.AddAttribute(359, "class", "btn btn-danger btn-small");
                builder.AddAttribute(360, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Asking to empty opens the confirmation for this folder and clears the last
                    // bin message.
                    _binConfirmId = folder.Id;
                    _binMessage = null;
                }));
                // Emptying cannot start during a preview or move, while any bin is emptying, or
                // when this bin measured empty.
                builder.AddAttribute(361, "disabled", _busy || _binBusy || binCount == 0);
                builder.AddContent(362, "Empty recycle bin...");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // One message line under all the folders reports the last open or empty action.
        if (_binMessage is not null)
        {
            builder.OpenElement(363, "div");
            builder.AddAttribute(364, "class", "muted");
            builder.AddContent(365, _binMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Only a move sets _progress, so this card with its Stop button belongs to RunDelete.
        if (_busy && _progress is { } progress)
        {
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "card");
            builder.OpenComponent<Spinner>(368);
            builder.AddComponentParameter(369, "Text",
                $"Moving files to the PhotoScan recycle bin: {progress.Done:N0} of {progress.Total:N0}");
            builder.CloseComponent();
            builder.AddMarkupContent(370, "\n        ");
            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "class", "muted");
            // Current holds the text of the move's latest report. It is null in the first report,
            // which RunDelete makes itself.
            builder.AddContent(373, progress.Current);
            builder.CloseElement();
            builder.AddMarkupContent(374, "\n        ");
            builder.OpenElement(375, "button");
            builder.AddAttribute(376, "type", "button");
            builder.AddAttribute(377, "class", "btn btn-secondary btn-small");
            // Stop only signals the token; the card stays until cleanup.Run returns.
            builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
            builder.AddContent(379, "Stop");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The result card still shows after a move, because RunDelete restores the result that its
        // own follow-up preview clears.
        if (_result is { } result)
        {
            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "card");
            builder.OpenElement(382, "strong");
            builder.AddContent(383, result.Cancelled ? "Stopped." : "Finished.");
            builder.CloseElement();
            builder.AddMarkupContent(384, "\n        ");
            builder.AddContent(385, result.Moved.ToString("N0"));
            builder.AddContent(386, " files moved to the PhotoScan recycle bin (");
            builder.AddContent(387, Size(result.BytesMoved));
            builder.AddContent(388, "), ");
            builder.AddContent(389, result.Failed.ToString("N0"));
            builder.AddMarkupContent(390, " left alone.\n");
            // The log line appears only when the run reported a log path.
            if (result.LogPath is not null)
            {
                builder.OpenElement(391, "div");
                builder.AddAttribute(392, "class", "muted");
                builder.AddContent(393, "Log: ");
                builder.AddContent(394, result.LogPath);
                builder.CloseElement();
            }
            // At most ten problem texts are listed, in the order the result gives them.
            foreach (var problem in result.Problems.Take(10))
            {
                builder.OpenElement(395, "div");
                builder.AddAttribute(396, "class", "muted");
                builder.AddContent(397, problem);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>Shows the page.</summary>
    protected override async Task OnInitializedAsync()
    {
        // Folders load before the first preview, so the filter and the bin rows are ready when it
        // renders. This call runs synchronously on the render thread.
        _folders = State.Repo.GetFolders();
        await Preview();
    }

    /// <summary>
    /// Empty or non-numeric filter text yields null, which Preview passes on as no folder filter.
    /// </summary>
    private long? FolderId =>
        long.TryParse(_folderText, out var id) ? id : null;

    /// <summary>The scans to show on the current page.</summary>
    private IEnumerable<Group> PageGroups => _groups.Skip(_page * PageSize).Take(PageSize);

    /// <summary>Whether every scan on this page is selected.</summary>
    private bool PageAllSelected => PageGroups.Any() && PageGroups.All(g => _sel.Contains(g.Key));

    /// <summary>
    /// Adds or removes one group key. Adding a key twice or removing an absent one has no effect,
    /// because _sel is a set.
    /// </summary>
    private void Toggle(string key, bool on)
    {
        if (on)
        {
            _sel.Add(key);
        }
        else
        {
            _sel.Remove(key);
        }
    }

    /// <summary>
    /// Applies one tick state to every row of the current page only, leaving ticks on other pages
    /// as they are.
    /// </summary>
    private void TogglePage(bool on)
    {
        foreach (var g in PageGroups)
        {
            Toggle(g.Key, on);
        }
    }

    /// <summary>Loads preview pictures for the scans on this page.</summary>
    private async Task LoadPageThumbs()
    {
        // Only rows on the current page without a cached picture are loaded, so going back to a
        // visited page costs nothing until the next preview.
        var todo = PageGroups.Where(g => !_rowThumbs.ContainsKey(g.Key)).ToList();
        if (todo.Count == 0)
        {
            return;
        }
        // One flag for the whole page turns rows without a picture to Loading... before the
        // background work starts.
        _loadingThumbs = true;
        StateHasChanged();
        // Pictures are made on a worker thread, and ToList forces all of that work to finish there
        // instead of during the loop below.
        var pairs = await Task.Run(() => todo.Select(g =>
        {
            // A row prefers its first photo and falls back to the group's first item, which is
            // then a video. Groups come from GroupBy, so Items is never empty.
            var item = g.Items.FirstOrDefault(i => i.Kind == "Photo") ?? g.Items[0];
            return (g.Key, Images.Preview(item.FullPath, item.Kind == "Video"));
        }).ToList());
        // Results go into the cache after the await, back in the component's context.
        foreach (var (key, src) in pairs)
        {
            _rowThumbs[key] = src;
        }
        // No render call follows here; the event handler or lifecycle method that awaited this one
        // renders after it completes.
        _loadingThumbs = false;
    }

    /// <summary>Goes to the previous page of scans.</summary>
    private async Task PrevPage() { _page--; await LoadPageThumbs(); }

    /// <summary>Goes to the next page of scans.</summary>
    private async Task NextPage() { _page++; await LoadPageThumbs(); }

    /// <summary>Opens or closes the list of files inside a scan.</summary>
    private async Task ToggleOpen(string key)
    {
        // Remove returns true for an open row, so one call closes it. Otherwise the row is opened
        // and its previews are loaded.
        if (!_open.Remove(key))
        {
            _open.Add(key);
            // The group may have left _groups since the key was made; then the row opens without
            // loading anything.
            var group = _groups.FirstOrDefault(g => g.Key == key);
            if (group is not null)
            {
                // Marking the key and rendering first shows the spinner before the slow work.
                _loadingOpen.Add(key);
                StateHasChanged();
                // Every opening makes previews for all files of the group again on a worker
                // thread, including those already in _previews.
                var pics = await Task.Run(() => group.Items
                    .Select(i => (i.FileId, Images.Preview(i.FullPath, i.Kind == "Video")))
                    .ToList());
                foreach (var (fileId, src) in pics)
                {
                    _previews[fileId] = src;
                }
                _loadingOpen.Remove(key);
            }
        }
    }

    /// <summary>Asks whether to delete a single file inside a scan.</summary>
    private void PrepareDeleteFile(CleanupItem item)
    {
        // Staging clears the last result and any typed text, as PrepareDelete does.
        _result = null;
        _confirm = null;
        // A one-item batch with no skipped triggers; the confirmation panel reads its photo and
        // video totals from this object.
        _pending = new CleanupPreview(new List<CleanupItem> { item }, Array.Empty<CleanupSkip>(), 1, 0);
        _pendingCount = 1;
        // Marks the batch as a single file, which selects the Delete this file? heading.
        _pendingFile = true;
    }

    /// <summary>Plays a scan's video with the computer's own player.</summary>
    private void Play(Group g)
    {
        // Only the group's first video is played; a group without one does nothing.
        var video = g.Items.FirstOrDefault(i => i.Kind == "Video");
        if (video is null)
        {
            return;
        }
        // A missing file is reported in the alert card instead of starting the player.
        if (!File.Exists(video.FullPath))
        {
            _error = $"The video {video.FullPath} is missing (it may have been deleted, or the drive is not connected).";
            return;
        }
        try
        {
            // UseShellExecute lets the operating system open the file with its default program for
            // that file type. Any failure to start lands in the alert card.
            Process.Start(new ProcessStartInfo(video.FullPath) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            _error = $"The video could not be opened: {ex.Message}";
        }
    }

    /// <summary>
    /// Set while LoadPageThumbs runs; rows without a picture then show Loading... instead of No
    /// preview.
    /// </summary>
    private bool _loadingThumbs;
    /// <summary>
    /// True when the staged batch is one file from PrepareDeleteFile, false after PrepareDelete.
    /// </summary>
    private bool _pendingFile;

    /// <summary>Works out what can be cleaned up.</summary>
    private async Task Preview()
    {
        // Calls made while a job runs return at once, so nothing is previewed until the job ends.
        if (_busy) return;
        _busy = true;
        _busyText = "Working out what can be cleaned up...";
        // Starting a preview drops the last result, any typed confirmation and the staged batch.
        // RunDelete puts its result back afterwards.
        _result = null;
        _confirm = null;
        _pending = null;
        StateHasChanged();
        try
        {
            // A new EmptyCleanup is built for each preview, from the shared repository and a new
            // FolderRecycler.
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            // The preview runs on a worker thread, filtered by FolderId and by the model and video
            // keys from ModelManifest.
            _preview = await Task.Run(() => cleanup.Preview(
                FolderId, ModelManifest.ModelKey, ModelManifest.VideoKey));
            // Items are grouped by folder id and event key, so the same event key in two folders
            // makes two rows; folder 3 with event key E gets the key 3|E. Groups sort by their
            // earliest ModifiedUtc text with an ordinal comparison, which follows time order only
            // while all values share one fixed-width format.
            _groups = _preview.Items
                .GroupBy(i => (i.FolderId, i.EventKey))
                .Select(g => new Group($"{g.Key.FolderId}|{g.Key.EventKey}", g.Key.FolderId, g.Key.EventKey,
                    g.ToList()))
                .OrderBy(g => g.Items.Min(i => i.ModifiedUtc), StringComparer.Ordinal)
                .ToList();
            // Ticks are kept only for groups still present, so a later Delete selected never
            // stages a key that no longer has files here.
            _sel.IntersectWith(_groups.Select(g => g.Key));
            // A new preview starts on the first page and reloads row pictures, since group order
            // and membership may have changed.
            _page = 0;
            _rowThumbs.Clear();
        }
        catch (Exception ex)
        {
            // On failure the older _preview and _groups stay on screen, and the message asks the
            // user to retry once any running scan has finished.
            _error = $"The preview could not be made: {ex.Message} " +
                     "If a scan is running, wait for it to finish, then press Refresh preview.";
        }
        // _busy is cleared before the pictures load, so the table is drawn with its placeholder
        // rows while pictures are still being made. This step also runs after a failed preview,
        // loading only rows that still lack a picture.
        _busy = false;
        await LoadPageThumbs();
    }

    /// <summary>Runs one of the Actions choices.</summary>
    private async Task OnAction(ChangeEventArgs e)
    {
        _actionKey++;
        // The raw option value picks the action. A missing value becomes the empty Choose...
        // value, which matches no case and does nothing.
        switch (e.Value?.ToString() ?? "")
        {
            case "all":
                foreach (var g in _groups)
                {
                    _sel.Add(g.Key);
                }
                break;
            case "none":
                _sel.Clear();
                break;
            // Delete selected stages the ticked groups in table order, across all pages.
            case "delsel":
                PrepareDelete(_groups.Where(g => _sel.Contains(g.Key)).ToList());
                break;
            case "delall":
                // Delete all stages a new list of every group, so later changes to _groups do not
                // alter the list passed in.
                PrepareDelete(_groups.ToList());
                break;
        }
        // Awaiting a completed task only lets the method keep its Task signature; it does not
        // yield.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Stages every file of the given groups as one batch and opens the confirmation panel.
    /// </summary>
    private void PrepareDelete(List<Group> groups)
    {
        // An empty list leaves any earlier staged batch untouched.
        if (groups.Count == 0)
        {
            return;
        }
        _result = null;
        _confirm = null;
        // The batch holds the files of all the groups flattened in table order, with no skipped
        // entries and the group count. The confirmation panel reads its totals from this object.
        _pending = new CleanupPreview(
            groups.SelectMany(g => g.Items).ToList(), Array.Empty<CleanupSkip>(), groups.Count, 0);
        // The group count decides the heading and whether DELETE must be typed.
        _pendingCount = groups.Count;
        _pendingFile = false;
    }

    /// <summary>
    /// Closes the confirmation without touching the ticks or any files.
    /// </summary>
    private void CancelDelete()
    {
        _pending = null;
        _confirm = null;
    }

    /// <summary>
    /// Moves the staged batch with progress reports, then previews again while keeping the run's
    /// result visible.
    /// </summary>
    private async Task RunDelete()
    {
        // Does nothing without a staged batch or while another job runs.
        if (_pending is null || _busy)
        {
            return;
        }
        // The batch is captured locally, so clearing _pending later cannot change what the worker
        // moves.
        var preview = _pending;
        _busy = true;
        _result = null;
        // Setting _progress before the render switches the page from the preview spinner to the
        // progress card, starting at 0 of the file count.
        _progress = new CleanupProgress(0, preview.Items.Count, null);
        // Each run gets its own token source, so a Stop from an earlier run cannot cancel this
        // one.
        _cts = new CancellationTokenSource();
        StateHasChanged();
        try
        {
            var cleanup = new EmptyCleanup(State.Repo, new FolderRecycler());
            // Logs go to a logs folder beside the thumbnails folder: a thumbnails folder X\thumbs
            // gives X\logs.
            var logs = Path.Combine(Path.GetDirectoryName(State.Repo.Db.ThumbsFolder)!, "logs");
            var progress = new Progress<CleanupProgress>(p =>
            {
                _progress = p;
                // Progress arrives off the render thread; callbacks are not rendered automatically.
                _ = InvokeAsync(StateHasChanged);
            });
            // The token is read here, in the component's context, and handed to the worker.
            var token = _cts.Token;
            // The move itself runs on a worker thread; its result is stored after the await.
            _result = await Task.Run(() => cleanup.Run(preview, logs, progress, token));
        }
        catch (Exception ex)
        {
            // A failed run leaves _result null, so no result card shows, only this error.
            _error = $"The clean-up stopped: {ex.Message} " +
                     "Files already moved are in the PhotoScan recycle bin; press Refresh preview to see what is left.";
        }
        // These steps run whether the move finished, stopped or failed: progress, staged batch,
        // confirmation and every tick are cleared.
        _progress = null;
        _pending = null;
        _confirm = null;
        _sel.Clear();
        // _busy must be false before Preview, whose guard would otherwise return without
        // refreshing.
        _busy = false;
        // Preview clears _result, so the run's result is kept here and restored once the refresh
        // is done.
        var keep = _result;
        await Preview();
        _result = keep;
    }

    /// <summary>
    /// Cancels the running move's token. Before any move there is no source, and nothing happens.
    /// </summary>
    private void Stop() => _cts?.Cancel();

    /// <summary>How many files are in a folder's recycle bin, and their total size.</summary>
    private static (int Count, long Bytes) BinSize(string folder)
    {
        // Access and I/O errors make the bin count as empty, which disables its Empty button.
        // Other exceptions are not caught here.
        try
        {
            return RecycleBin.Measure(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (0, 0);
        }
    }

    /// <summary>Opens a folder's recycle bin for viewing.</summary>
    private void OpenBin(FolderInfo folder)
    {
        // Any failure to open the bin shows as the bin message instead of in the alert card.
        try
        {
            RecycleBin.Open(folder.Path);
        }
        catch (Exception ex)
        {
            _binMessage = $"The recycle bin folder could not be opened: {ex.Message} Is the drive connected?";
        }
    }

    /// <summary>Permanently deletes everything in a folder's recycle bin.</summary>
    private async Task EmptyBin(FolderInfo folder)
    {
        // The confirmation closes and the busy state renders before the slow delete begins.
        _binConfirmId = null;
        _binBusy = true;
        _binMessage = null;
        StateHasChanged();
        try
        {
            // Emptying runs on a worker thread and returns the number of files deleted, which the
            // message shows.
            var count = await Task.Run(() => RecycleBin.Empty(folder.Path));
            _binMessage = $"The recycle bin is empty ({count:N0} files deleted).";
        }
        catch (Exception ex)
        {
            // A failure may leave part of the bin deleted; the message asks the user to close open
            // files and try again.
            _binMessage = $"The recycle bin could not be fully emptied: {ex.Message} " +
                          "A file may be open in another program; close it and try again.";
        }
        // Clearing the flag lets the next render measure the bin again and show its new size.
        _binBusy = false;
    }

    /// <summary>
    /// Sizes of 1 GiB (1,073,741,824 bytes) or more show in GB, smaller ones in MB, with one
    /// decimal in the current culture. For example, 1,610,612,736 bytes gives 1.5 GB, 524,288 gives
    /// 0.5 MB and 0 gives 0.0 MB.
    /// </summary>
    private static string Size(long bytes) => bytes >= 1_073_741_824
        ? $"{bytes / 1_073_741_824.0:0.0} GB" : $"{bytes / 1_048_576.0:0.0} MB";

    /// <summary>One camera trigger: the photos and video it left in one folder.</summary>
    private sealed record Group(string Key, long FolderId, string EventKey, List<CleanupItem> Items)
    {
        /// <summary>
        /// Kind is compared with the exact strings Photo and Video, here and in Taken. An item of
        /// any other kind counts toward neither total.
        /// </summary>
        public int PhotoCount => Items.Count(i => i.Kind == "Photo");

        /// <summary>
        /// Any count above 0 makes the row show a play button and name its first video.
        /// </summary>
        public int VideoCount => Items.Count(i => i.Kind == "Video");

        /// <summary>When the first photo was taken, in local time.</summary>
        public string Taken =>
            DateTime.TryParse(
                Items.Where(i => i.Kind == "Photo").Select(i => i.ModifiedUtc)
                    .DefaultIfEmpty(Items[0].ModifiedUtc).Min(),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var taken)
                ? taken.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm:ss")
                : "unknown";
    }
}
