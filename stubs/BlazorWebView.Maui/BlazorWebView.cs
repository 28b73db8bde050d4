// Stands in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView: the MAUI view that
// hosts Razor components. Here it only carries what XAML sets (HostPage, RootComponents);
// LoopbackBlazorWebView renders it.
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    /// <summary>Path of the host page relative to the app's content, e.g. "wwwroot/index.html".</summary>
    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = new();
}
