// Stands in for the Windows App SDK start-up of BelraRel (Program.Main -> WinUI App ->
// MauiWinUIApplication.OnLaunched): builds the MAUI app, creates its window, and hosts the
// window's BlazorWebView on http://127.0.0.1:<port>/ for any browser.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace BelraRel.Launcher;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var port = 5200;
        var portIndex = Array.IndexOf(args, "--port");
        if (portIndex >= 0 && (portIndex + 1 >= args.Length || !int.TryParse(args[portIndex + 1], out port)))
        {
            Console.Error.WriteLine("usage: BelraRel.Launcher [--port N]");
            return 2;
        }

        // The platform parts MAUI has no implementation for on plain net10.0.
        DispatcherProvider.SetCurrent(new StandInDispatcherProvider());
        StandInDeviceInfo.Install();

        var mauiApp = MauiProgram.CreateMauiApp();
        var services = mauiApp.Services;

        var application = services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(services)));
        var webView = window.Page?.GetVisualTreeDescendants().OfType<BlazorWebView>().FirstOrDefault()
            ?? throw new InvalidOperationException("The window's page holds no BlazorWebView.");

        await using var web = await LoopbackBlazorWebView.StartAsync(webView, services, port);
        Console.WriteLine($"BelraRel is running at http://127.0.0.1:{port}/");
        await web.WaitForShutdownAsync();
        return 0;
    }
}
