// Stands in for BlazorWebViewHandler of Microsoft.AspNetCore.Components.WebView.Maui, which builds
// the WebViewManager when the native webview appears. Here the "native webview" is a loopback
// HTTP + WebSocket endpoint (Kestrel, 127.0.0.1 only) that any browser can open.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using ComponentsDispatcher = Microsoft.AspNetCore.Components.Dispatcher;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class LoopbackBlazorWebView
{
    /// <summary>
    /// Renders <paramref name="view"/> with the app's <paramref name="services"/> and serves it at
    /// http://127.0.0.1:<paramref name="port"/>/. Returns once the port accepts connections.
    /// </summary>
    public static async Task<WebApplication> StartAsync(BlazorWebView view, IServiceProvider services, int port)
    {
        var appBaseUri = new Uri($"http://127.0.0.1:{port}/");

        // As on Windows: the host page's folder under the app directory is the content root
        // (missing in a build output, where the static web assets manifest supplies the files).
        var hostPage = view.HostPage ?? "wwwroot/index.html";
        var contentRoot = Path.GetDirectoryName(hostPage) ?? "";
        var hostPageRelativePath = Path.GetRelativePath(contentRoot == "" ? "." : contentRoot, hostPage);
        var contentRootPath = Path.Combine(AppContext.BaseDirectory, contentRoot);
        IFileProvider files = Directory.Exists(contentRootPath)
            ? new PhysicalFileProvider(contentRootPath)
            : new NullFileProvider();

        var manager = new LoopbackWebViewManager(services, ComponentsDispatcher.CreateDefault(), appBaseUri,
            files, view.RootComponents.JSComponents, hostPageRelativePath);
        foreach (var component in view.RootComponents)
            await manager.Dispatcher.InvokeAsync(() => component.AddToWebViewManagerAsync(manager));

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));

        var app = builder.Build();
        app.UseWebSockets();
        app.Run(context => context.WebSockets.IsWebSocketRequest && context.Request.Path == LoopbackWebViewManager.BridgePath
            ? manager.AcceptBridgeAsync(context)
            : manager.ServeAsync(context));
        app.Lifetime.ApplicationStopped.Register(() => manager.DisposeAsync().AsTask().GetAwaiter().GetResult());

        await app.StartAsync();
        return app;
    }
}
