// Stands in for Microsoft.AspNetCore.Components.WebView.Maui's AddMauiBlazorWebView() (which, as
// there, lives in the DI namespace): registers the served component-webview services.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        => services.AddBlazorWebView();
}
