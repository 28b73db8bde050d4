// Stands in for the platform WebViewManager of Microsoft.AspNetCore.Components.WebView.Maui
// (WebView2WebViewManager on Windows). The "webview" is a browser page on a loopback origin:
// its requests arrive over HTTP, its IPC over one WebSocket.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class LoopbackWebViewManager : WebViewManager
{
    public const string BridgePath = "/__webview_bridge";
    private const string AttachPageMessage = "__bwv:[\"AttachPage\"";

    // What WebView2's AddScriptToExecuteOnDocumentCreated adds on Windows: window.external over
    // the bridge socket; then, as MAUI does for its autostart="false" host page, Blazor.start()
    // once the DOM is loaded.
    private const string BridgeScript = """
        <script>
        (function () {
          var pending = [], listeners = [];
          var socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '__BRIDGE__');
          socket.onopen = function () { pending.forEach(function (m) { socket.send(m); }); pending = null; };
          socket.onmessage = function (e) { listeners.forEach(function (cb) { cb(e.data); }); };
          window.external = {
            sendMessage: function (m) { if (pending) pending.push(m); else socket.send(m); },
            receiveMessage: function (cb) { listeners.push(cb); }
          };
          document.addEventListener('DOMContentLoaded', function () { Blazor.start(); });
        })();
        </script>
        """;

    private readonly Uri _appBaseUri;
    private Channel<string>? _outbox; // messages for the page that attached last

    public LoopbackWebViewManager(IServiceProvider services, Dispatcher dispatcher, Uri appBaseUri,
        IFileProvider fileProvider, JSComponentConfigurationStore jsComponents, string hostPageRelativePath)
        : base(services, dispatcher, appBaseUri, fileProvider, jsComponents, hostPageRelativePath)
    {
        _appBaseUri = appBaseUri;
    }

    // The browser decides where it goes; there is no native control to steer.
    protected override void NavigateCore(Uri absoluteUri) { }

    protected override void SendMessage(string message) => _outbox?.Writer.TryWrite(message);

    /// <summary>Answers a GET like WebView2's WebResourceRequested handler does.</summary>
    public async Task ServeAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "/";
        // Paths without an extension are page routes (/login, /Chart): they get the host page.
        var allowFallback = !Path.HasExtension(path);
        var uri = new Uri(_appBaseUri, path.TrimStart('/')).AbsoluteUri;

        if (!HttpMethods.IsGet(context.Request.Method)
            || !TryGetResponseContent(uri, allowFallback, out var status, out _, out var content, out var headers))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        await using (content)
        {
            context.Response.StatusCode = status;
            foreach (var (name, value) in headers)
                context.Response.Headers[name] = value;

            if (status == 200 && headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html", StringComparison.Ordinal))
            {
                using var reader = new StreamReader(content);
                await context.Response.WriteAsync(InjectBridge(await reader.ReadToEndAsync()));
            }
            else
            {
                await content.CopyToAsync(context.Response.Body);
            }
        }
    }

    /// <summary>Takes a page's bridge socket; the page that attached last is the one the manager talks to.</summary>
    public async Task AcceptBridgeAsync(HttpContext context)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        var sending = PumpAsync(socket, outbox.Reader);

        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                // The page takes the manager's output from its AttachPage on, ordered on the renderer's
                // dispatcher after the previous page's renders, which still go to that page.
                if (text.StartsWith(AttachPageMessage, StringComparison.Ordinal))
                    await Dispatcher.InvokeAsync(() =>
                    {
                        Interlocked.Exchange(ref _outbox, outbox)?.Writer.TryComplete();
                        MessageReceived(_appBaseUri, text);
                    });
                else if (_outbox == outbox)
                    MessageReceived(_appBaseUri, text);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The page went away.
        }

        Interlocked.CompareExchange(ref _outbox, null, outbox);
        outbox.Writer.TryComplete();
        await sending;
    }

    private static async Task PumpAsync(WebSocket socket, ChannelReader<string> reader)
    {
        try
        {
            await foreach (var text in reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private static string InjectBridge(string html)
    {
        var script = BridgeScript.Replace("__BRIDGE__", BridgePath);
        var head = Regex.Match(html, "<head[^>]*>", RegexOptions.IgnoreCase);
        return head.Success ? html.Insert(head.Index + head.Length, script) : script + html;
    }
}
