/*
 * Stand-in for the real WPF BlazorWebView control (package Microsoft.AspNetCore.Components.WebView.Wpf),
 * which the NuGet registry here does not serve. It holds only the members PhotoScan sets - HostPage,
 * RootComponents, Services - and renders nothing: it is a plain WPF control that lets the window be
 * built. Replace this project with the real package to see the pages.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    /// <summary>The control that would host the Blazor pages in a WebView2.</summary>
    public class BlazorWebView : Control
    {
        /// <summary>Path of the host page, relative to the application folder.</summary>
        public string? HostPage { get; set; }

        /// <summary>The components to render, each into the element its selector names.</summary>
        public ObservableCollection<RootComponent> RootComponents { get; } = [];

        /// <summary>The services the components are given.</summary>
        public IServiceProvider Services { get; set; } = null!;
    }

    /// <summary>A component type and the host page element it goes into.</summary>
    public class RootComponent
    {
        public string Selector { get; set; } = "";

        public Type ComponentType { get; set; } = null!;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Registers the Blazor WebView services (handed on to the real WebView package).</summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
