// Stands in for Microsoft.AspNetCore.Components.WebView.Maui.RootComponent and
// RootComponentsCollection: the components a BlazorWebView renders, as XAML declares them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    /// <summary>CSS selector of the element the component is rendered into, e.g. "#app".</summary>
    public string? Selector { get; set; }

    /// <summary>The component type; it must implement IComponent.</summary>
    public Type? ComponentType { get; set; }

    /// <summary>Optional parameters passed to the component.</summary>
    public IDictionary<string, object?>? Parameters { get; set; }

    /// <summary>Adds this component to the manager; call it on the manager's dispatcher.</summary>
    public Task AddToWebViewManagerAsync(WebViewManager webViewManager)
    {
        if (string.IsNullOrWhiteSpace(Selector))
            throw new InvalidOperationException("RootComponent needs a Selector.");
        if (ComponentType is null)
            throw new InvalidOperationException("RootComponent needs a ComponentType.");

        var parameters = Parameters is null ? ParameterView.Empty : ParameterView.FromDictionary(Parameters);
        return webViewManager.AddRootComponentAsync(ComponentType, Selector, parameters);
    }
}

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
    /// <summary>Configuration for components that JavaScript may add; empty unless the app registers some.</summary>
    public JSComponentConfigurationStore JSComponents { get; } = new();
}
