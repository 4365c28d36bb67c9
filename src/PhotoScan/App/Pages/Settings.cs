/*
 * Renders the settings page and keeps a little page state that decides which parts are shown. On
 * load, the saved-folder list is read once from the repository held in the injected AppState.
 * After that it is re-read only when a folder is cleared. The model check and the folder clearing
 * both run their slow work on the thread pool and then store the outcome in fields. Those fields
 * decide, on the next render, which panel, spinner or confirm buttons appear. Clearing a folder
 * takes two clicks: the first marks that row by its Id, and the second does the clearing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PhotoScan.App.Components;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;

namespace PhotoScan.App.Pages;

[Route("/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// Supplied by dependency injection before OnInitialized runs. The page reads the repository,
    /// the database paths and the Scanning flag from it, and writes ViewIds.
    /// </summary>
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// Filled from the repository in OnInitialized and again after each successful Clear. Until
    /// then it is an empty list, so the first render shows the "No folder has been scanned yet"
    /// text.
    /// </summary>
    private List<FolderInfo>? _folders = new();
    /// <summary>
    /// The text for the alert card. Clear sets it when clearing fails, and the card's dismiss
    /// callback sets it back to null.
    /// </summary>
    private string? _error;
    /// <summary>
    /// A non-null value means the last check found a problem. It is shown in the warning panel and
    /// takes priority over the success panel.
    /// </summary>
    private string? _modelProblem;
    /// <summary>
    /// Becomes true once any check has finished. This tells "never checked" apart from "checked
    /// with no problem", so the success panel only appears after a real check.
    /// </summary>
    private bool _checked;
    private bool _checking;
    /// <summary>
    /// The Id of the single row that shows the confirm and Cancel buttons, or null when no row
    /// does. Only one row can be in that state at a time.
    /// </summary>
    private long? _confirmId;

    /// <summary>
    /// The first number in each builder call is a fixed sequence number that Blazor uses to match
    /// elements between renders. When editing, keep them distinct and in order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.AddMarkupContent(0, "<div class=\"step-header\"><div class=\"step-of\">Settings</div>\n    <h1>Models, rules and saved folders</h1>\n    <p>These are fixed, so the same picture always gets the same answer. To change a rule, the program itself is updated and every picture is scanned again.</p></div>\n\n");
        // The alert takes _error as its message. Its dismiss callback clears _error, and
        // EventCallback re-renders the page afterwards.
        builder.OpenComponent<AlertCard>(1);
        builder.AddComponentParameter(2, "Message", _error);
        builder.AddComponentParameter(3, "OnDismiss", EventCallback.Factory.Create(this,
            () => _error = null
        ));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card");
        builder.AddMarkupContent(7, "<h2>Detection models</h2>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "kv");
        builder.AddMarkupContent(10, "<div class=\"k\">Finds animals, people and vehicles</div>");
        builder.OpenElement(11, "div");
        builder.AddContent(12, "MegaDetector v5a (");
        builder.AddContent(13, ModelManifest.MegaDetectorFile);
        builder.AddContent(14, ")");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");
        builder.AddMarkupContent(16, "<div class=\"k\">Tells a truck from other vehicles</div>");
        builder.OpenElement(17, "div");
        builder.AddContent(18, "YOLOX-x (");
        builder.AddContent(19, ModelManifest.VehicleFile);
        builder.AddContent(20, ")");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");
        builder.AddMarkupContent(22, "<div class=\"k\">Model key stored with every result</div>");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "path");
        // Shows the model key that, by the label's wording, is stored with every result.
        builder.AddContent(25,
            ModelManifest.ModelKey
        );
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");
        builder.AddMarkupContent(27, "<div class=\"k\">Model files</div>");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "path");
        // FindModelsFolder is called on every render. A null result shows the words "not found"
        // instead of a path.
        builder.AddContent(30,
            ModelManifest.FindModelsFolder() ?? "not found"
        );
        builder.CloseElement();
        builder.CloseElement();

        // A reported problem wins over success. The green panel needs both a finished check and a
        // null problem.
        if (_modelProblem != null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "panel warn");
            builder.AddAttribute(33, "style", "margin-top:12px");
            builder.AddContent(34,
                _modelProblem
            );
            builder.CloseElement();
        }
        else if (_checked)
        {
            builder.AddMarkupContent(35, "<div class=\"panel ok\" style=\"margin-top:12px\">Both model files are present and match the approved versions.</div>");
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "actions");
        builder.AddAttribute(38, "style", "margin-top:12px");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "btn btn-secondary btn-small");
        // Clicking runs CheckModels. Because the callback is created through
        // EventCallback.Factory, Blazor renders the page again after the returned task completes.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            CheckModels
        ));
        // Stays disabled while a check is running, so the user cannot start a second check that
        // would overlap the first.
        builder.AddAttribute(43, "disabled",
            _checking
        );
        builder.AddContent(44, "Check the model files");
        builder.CloseElement();

        if (_checking)
        {
            builder.OpenComponent<Spinner>(45);
            builder.AddComponentParameter(46, "Text", "Checking the files...");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n\n");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "card");
        builder.AddMarkupContent(50, "<h2>What counts as what</h2>\n    ");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "kv");
        builder.AddMarkupContent(53, "<div class=\"k\">Firm finding</div>");
        builder.OpenElement(54, "div");
        builder.AddContent(55, "score of ");
        // "P0" formats the fraction as a whole percentage in the current culture, so 0.5f shows as
        // about "50%". These figures come from TagRules.
        builder.AddContent(56, TagRules.ConfidentScore.ToString("P0"));
        builder.AddContent(57, " or more: Truck, Person or Animal");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");
        builder.AddMarkupContent(59, "<div class=\"k\">Truck</div>");
        builder.OpenElement(60, "div");
        builder.AddContent(61, "a vehicle that the second model calls a truck (at least ");
        builder.AddContent(62, TagRules.TruckScore.ToString("P0"));
        builder.AddContent(63, " sure). Cars, buses, motorbikes and bicycles are listed as Other.");
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n        ");
        builder.AddMarkupContent(65, "<div class=\"k\">Uncertain</div>");
        builder.OpenElement(66, "div");
        builder.AddContent(67, "score from ");
        builder.AddContent(68, TagRules.UncertainScore.ToString("P0"));
        builder.AddContent(69, " to ");
        builder.AddContent(70, TagRules.ConfidentScore.ToString("P0"));
        builder.AddContent(71, ": listed as Other, marked \"");
        builder.AddContent(72, TagRules.UncertainNote);
        builder.AddContent(73, "\"");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n        ");
        builder.AddMarkupContent(75, "<div class=\"k\">Empty</div>");
        builder.OpenElement(76, "div");
        builder.AddContent(77, "nothing at ");
        builder.AddContent(78, TagRules.UncertainScore.ToString("P0"));
        builder.AddContent(79, " or more: the picture is not listed");
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n        ");
        builder.AddMarkupContent(81, "<div class=\"k\">Rules version</div>");
        builder.OpenElement(82, "div");
        builder.AddContent(83, TagRules.Version);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n\n");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "card");
        builder.AddMarkupContent(87, "<h2>Saved folders</h2>");

        // Checks the list's count only. An empty repository result and the initial empty list both
        // lead to the "No folder has been scanned yet" text.
        if (_folders.Count == 0)
        {
            builder.AddMarkupContent(88, "<div class=\"muted\">No folder has been scanned yet.</div>");
        }
        else
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "table-wrap");
            builder.OpenElement(91, "table");
            builder.AddAttribute(92, "class", "ranges");
            builder.AddMarkupContent(93, "<thead><tr><th>Folder</th><th>Last scan</th><th class=\"num\">Scanned</th><th class=\"num\">With findings</th><th></th></tr></thead>\n                ");
            builder.OpenElement(94, "tbody");

            foreach (var f in _folders)
            {
                // The click lambdas in this row capture this local, so each button acts on its own
                // folder.
                var folder = f;

                builder.OpenElement(95, "tr");
                builder.OpenElement(96, "td");
                builder.AddAttribute(97, "class", "path");
                builder.AddContent(98,
                    f.Path
                );
                builder.CloseElement();
                builder.AddMarkupContent(99, "\n                        ");
                builder.OpenElement(100, "td");

                DateTime when;

                // RoundtripKind keeps the UTC kind of a value such as one ending in "Z", and
                // ToLocalTime then shifts it to the user's clock. A null or unparsable LastScanUtc
                // makes TryParse return false, and the cell shows "not finished".
                builder.AddContent(101,
                    DateTime.TryParse(f.LastScanUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out when)
                        ? when.ToLocalTime().ToString("d MMM yyyy HH:mm")
                        : "not finished"
                );
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n                        ");
                builder.OpenElement(103, "td");
                builder.AddAttribute(104, "class", "num");
                // "N0" adds group separators and no decimals, so 12345 becomes "12,345" in an
                // English culture.
                builder.AddContent(105,
                    f.FilesScanned.ToString("N0")
                );
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n                        ");
                builder.OpenElement(107, "td");
                builder.AddAttribute(108, "class", "num");
                builder.AddContent(109,
                    f.FilesWithFindings.ToString("N0")
                );
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                        ");
                builder.OpenElement(111, "td");

                // This row is awaiting confirmation. It shows the real clear button and a Cancel
                // button that only resets _confirmId.
                if (_confirmId == f.Id)
                {
                    builder.OpenElement(112, "button");
                    builder.AddAttribute(113, "type", "button");
                    builder.AddAttribute(114, "class", "btn btn-small");
                    builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Clear(folder)
                    ));
                    // Clearing is blocked while AppState reports that a scan is running. Cancel
                    // stays enabled.
                    builder.AddAttribute(116, "disabled",
                        State.Scanning
                    );
                    builder.AddContent(117, "Yes, forget this folder\'s results");
                    builder.CloseElement();
                    builder.AddMarkupContent(118, "\n                                ");
                    builder.OpenElement(119, "button");
                    builder.AddAttribute(120, "type", "button");
                    builder.AddAttribute(121, "class", "btn btn-secondary btn-small");
                    builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => _confirmId = null
                    ));
                    builder.AddContent(123, "Cancel");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "type", "button");
                    builder.AddAttribute(126, "class", "btn btn-secondary btn-small");
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => _confirmId = folder.Id
                    ));
                    // The first click only records this folder's Id. That swaps the row to the
                    // confirm buttons and moves the confirm state away from any other row.
                    builder.AddAttribute(128, "disabled",
                        State.Scanning
                    );
                    builder.AddContent(129, "Clear results");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n        ");
            builder.AddMarkupContent(131, "<div class=\"muted\">Clearing only forgets the list and its small pictures. The photos in the folder are never touched.</div>");
        }

        builder.CloseElement();
        builder.AddMarkupContent(132, "\n\n");
        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "card");
        builder.AddMarkupContent(135, "<h2>Where things are kept</h2>\n    ");
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "kv");
        builder.AddMarkupContent(138, "<div class=\"k\">Saved list</div>");
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "path");
        // These paths are read from the repository's database object on every render.
        builder.AddContent(141,
            State.Repo.Db.DbPath
        );
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n        ");
        builder.AddMarkupContent(143, "<div class=\"k\">Small pictures</div>");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "path");
        builder.AddContent(146,
            State.Repo.Db.ThumbsFolder
        );
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n        ");
        builder.AddMarkupContent(148, "<div class=\"k\">Version</div>");
        builder.OpenElement(149, "div");
        builder.AddContent(150,
            BuildInfo.VersionText
        );
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once when the component starts, and synchronously. This is why the list is ready for
    /// the first render.
    /// </summary>
    protected override void OnInitialized() => _folders = State.Repo.GetFolders();

    /// <summary>
    /// Sets the running flags and calls StateHasChanged before awaiting, so the spinner and the
    /// disabled button appear at once. The last flag changes are shown by the render that
    /// EventCallback triggers when this task ends.
    /// </summary>
    private async Task CheckModels()
    {
        _checking = true;
        _modelProblem = null;
        StateHasChanged();
        // The folder lookup and Verify run off the UI thread. A missing folder gives a fixed
        // message, and otherwise Verify's return value becomes the problem text, with null meaning
        // no problem.
        var problem = await Task.Run(() =>
        {
            var folder = ModelManifest.FindModelsFolder();
            return folder == null
                ? "The model files were not found. Run tools\\prepare-models.ps1 first."
                : ModelManifest.Verify(folder);
        });
        // Back on the renderer's context after the await. These three assignments set what the
        // next render shows.
        _modelProblem = problem;
        _checked = true;
        _checking = false;
    }

    /// <summary>
    /// Clears one folder's saved results and refreshes the list. The confirm state is reset whether
    /// the clear worked or failed.
    /// </summary>
    private async Task Clear(FolderInfo folder)
    {
        try
        {
            // The repository clear runs on the thread pool. An exception thrown there comes back
            // through the await and is caught below.
            await Task.Run(() => State.Repo.ClearFolder(folder.Id));
            // The list is re-read only after a successful clear, so the cleared folder's row
            // reflects the repository's new state.
            _folders = State.Repo.GetFolders();
            // Replaces the shared ViewIds in AppState with an empty array after a successful
            // clear.
            State.ViewIds = Array.Empty<long>();
        }
        catch (Exception ex)
        {
            // Shows the exception text together with a hint to retry after a running scan has
            // finished. The folder list is left as it was.
            _error = "The results could not be cleared: " + ex.Message + " If a scan is running, wait for it to finish and try again.";
        }
        // Runs on both success and failure, so the row always returns to its single "Clear
        // results" button.
        _confirmId = null;
    }
}
