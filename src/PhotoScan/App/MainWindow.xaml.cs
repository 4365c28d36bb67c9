/*
 * Builds the main window. It checks for the WebView2 runtime, creates the catalog and AppState in
 * a PhotoScan folder under local application data, and registers them with the service provider
 * that BlazorWebView gives to components. A close during a scan is held back: it is cancelled, the
 * user is asked, the scan is stopped and awaited, and then Close runs again with a flag that lets
 * it through.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Settings;

namespace PhotoScan.App;

/// <summary>
/// The window. It owns the long-lived objects - the catalog and the scan state -
/// and hands the Blazor application what it needs through a service provider.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Left null when the runtime check fails, because the constructor returns early.
    /// </summary>
    private readonly AppState _state;

    public MainWindow()
    {
        InitializeComponent();
        Title = BuildInfo.Label;

        // WebView2's own runtime is not part of Windows and not every copy of
        // Windows has it. The user is told what is missing, and the window
        // closes once it has loaded.
        if (!WebView2Available())
        {
            MessageBox.Show(
                "PhotoScan needs the Microsoft WebView2 runtime, and it is not installed on this PC.\n\n" +
                "Download and install it from:\n" +
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                "Then start PhotoScan again.",
                BuildInfo.Label, MessageBoxButton.OK, MessageBoxImage.Warning);

            // Closing is put off until Loaded. The constructor returns without creating the
            // catalog or the state.
            Loaded += (_, _) => Close();
            return;
        }

        // In %LOCALAPPDATA% rather than somewhere beside the app.
        var dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoScan");

        // The database file photoscan.db sits in the same data folder as settings.json.
        var db = new CatalogDb(Path.Combine(dataFolder, "photoscan.db"));
        var repo = new CatalogRepository(db);

        // Everything the pages need at once. Blazor asks for whichever
        // services a component declares as parameters; anything it is handed
        // here that nothing wants is simply not used.
        var state = new AppState(new SettingsStore(Path.Combine(dataFolder, "settings.json")), repo);
        _state = state;

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddSingleton(state);
        // One instance for the whole window, so the preview cache is shared by every page.
        services.AddSingleton<ImageService>();
        services.AddSingleton<IFolderPicker, WpfFolderPicker>(); // vista Browse dialog

        WebView.Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// True when the WebView2 runtime is installed. The runtime is a Windows
    /// component in its own right - it is not part of Windows itself - and on a
    /// PC without it the control throws while the page is being built.
    /// </summary>
    private static bool WebView2Available()
    {
        // An empty version string and an exception both count as the runtime being absent.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        var state = _state; // null when the window never opened (runtime missing)
        // The close goes ahead when there is no state, when the user has already confirmed, or
        // when no scan is running.
        if (state is null || _closingConfirmed || !state.Scanning) return;

        // Set before the first await, because the close reads e.Cancel as soon as this handler
        // first yields.
        e.Cancel = true;

        if (MessageBox.Show(this,
                "A scan is running. Stop it and close PhotoScan?\n\n" +
                "The photos being analysed right now will finish first. Everything already " +
                "scanned is kept, and the next scan carries on from there.",
                BuildInfo.Label, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Stopping means letting the scan finish the file it is on. Say so, and
        // block the close until then - closing the window mid-write is what the
        // next scan would otherwise have to recover from.
        IsEnabled = false;
        // Disabling the window blocks further clicks while the scan winds down.
        Title = BuildInfo.Label + " - stopping...";

        try { await state.StopAndWaitAsync(); }
        catch { /* the scan already reported its own failure */ }

        // Set before Close so the second pass through OnClosing returns early at the check above.
        _closingConfirmed = true;
        Close();
    }

    private bool _closingConfirmed;
}
