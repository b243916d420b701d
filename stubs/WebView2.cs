// Linux build's stand-in for WebView2 (Microsoft.Web.WebView2.Core): drives headless Chromium over the Chrome DevTools Protocol.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) => AdditionalBrowserArguments = additionalBrowserArguments;
    public string? AdditionalBrowserArguments { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
    public string WebMessageAsJson { get; }
}

public class CoreWebView2Environment
{
    private readonly Chromium chromium;
    private CoreWebView2Environment(Chromium chromium) => this.chromium = chromium;

    /// <summary>browserExecutableFolder names a WebView2 runtime and is not used here: AETHERWALL_CHROMIUM picks the browser.</summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
        return new(await Chromium.For(folder, options?.AdditionalBrowserArguments));
    }

    /// <summary>One page target in its own headless window; parentWindow has no meaning here.</summary>
    public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
    {
        // WebView2 raises its events on the thread that created the controller; here they are
        // posted to this SynchronizationContext when there is one, and with none they run on the
        // DevTools receive thread.
        var context = SynchronizationContext.Current;
        var target = (await chromium.Send("Target.createTarget", new { url = "about:blank", newWindow = true })).GetProperty("targetId").GetString()!;
        var session = (await chromium.Send("Target.attachToTarget", new { targetId = target, flatten = true })).GetProperty("sessionId").GetString()!;
        var core = new CoreWebView2(chromium, target, session, context);
        await core.Start();
        return new CoreWebView2Controller(core);
    }
}

public class CoreWebView2Controller
{
    private System.Drawing.Rectangle bounds;
    private double zoom = 1;
    internal CoreWebView2Controller(CoreWebView2 core) => CoreWebView2 = core;
    public CoreWebView2 CoreWebView2 { get; }
    /// <summary>With ZoomFactor it sets the page's CSS viewport to Bounds size / ZoomFactor.</summary>
    public System.Drawing.Rectangle Bounds { get => bounds; set { bounds = value; CoreWebView2.Resize(bounds.Size, zoom); } }
    public double ZoomFactor { get => zoom; set { zoom = value; CoreWebView2.Resize(bounds.Size, zoom); } }
    /// <summary>
    /// IsVisible is only stored in this stub and changes nothing, whereas in WebView2 setting it
    /// hides or shows the view.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    public void Close() => CoreWebView2.Close();
}

public class CoreWebView2
{
    // NavigateToString pages are served from this reserved host, so mapped hosts and document scripts work in them.
    private const string StringHost = "navigate-to-string.invalid";
    /// <summary>
    /// The page's chrome.webview here offers only postMessage and message events; WebView2 also
    /// gives it hostObjects and postMessageWithAdditionalObjects.
    /// </summary>
    private const string Bridge = """
(() => {
  const webview = new EventTarget(), post = window.__webviewPost;
  webview.postMessage = message => post(JSON.stringify(message) ?? "null");
  Object.defineProperty(window, "__webviewReceive", { value: data => webview.dispatchEvent(new MessageEvent("message", { data })) });
  (window.chrome ??= {}).webview = webview;
})();
""";
    private static readonly Dictionary<string, string> types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8", [".css"] = "text/css; charset=utf-8", [".json"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8", [".xml"] = "application/xml", [".svg"] = "image/svg+xml", [".png"] = "image/png",
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp", [".ico"] = "image/x-icon",
        [".mp4"] = "video/mp4", [".webm"] = "video/webm", [".ogv"] = "video/ogg", [".wav"] = "audio/wav", [".mp3"] = "audio/mpeg",
        [".ogg"] = "audio/ogg", [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf", [".otf"] = "font/otf",
        [".wasm"] = "application/wasm",
    };
    private static readonly JsonSerializerOptions relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Chromium chromium;
    private readonly string target, session;
    private readonly SynchronizationContext? context;
    private readonly ConcurrentDictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Access)> hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock gate = new();
    private Task queue = Task.CompletedTask;
    private volatile string html = "";
    private bool errorPage;
    private int documentStatus;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    internal CoreWebView2(Chromium chromium, string target, string session, SynchronizationContext? context)
    {
        (this.chromium, this.target, this.session, this.context) = (chromium, target, session, context);
        chromium.Sessions[session] = Event;
    }

    internal async Task Start()
    {
        await Send("Page.enable");
        await Send("Runtime.enable");
        await Send("Emulation.setFocusEmulationEnabled", new { enabled = true });
        await Send("Runtime.addBinding", new { name = "__webviewPost" });
        await Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
        await EnableFetch();
    }

    public Task<string> ExecuteScriptAsync(string javaScript) => Queue(async () =>
    {
        // The result comes back as JSON text; undefined, unserializable values and thrown errors give null.
        try
        {
            var answer = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            return !answer.TryGetProperty("exceptionDetails", out _) && answer.GetProperty("result").TryGetProperty("value", out var value) ? JsonSerializer.Serialize(value, relaxed) : "null";
        }
        catch (InvalidOperationException) { return "null"; }
    });

    public void PostWebMessageAsJson(string webMessageAsJson) =>
        Queue(() => Send("Runtime.evaluate", new { expression = $"window.__webviewReceive?.(JSON.parse({JsonSerializer.Serialize(webMessageAsJson)}))" }));

    public void Navigate(string uri) => Queue(() => Send("Page.navigate", new { url = uri }));

    /// <summary>
    /// No size check is made here, unlike WebView2, which throws when htmlContent exceeds 2 MB.
    /// </summary>
    public void NavigateToString(string htmlContent)
    {
        html = htmlContent;
        Navigate($"https://{StringHost}/");
    }

    public void Reload() => Queue(() => Send("Page.reload"));

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        Queue(async () => (await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })).GetProperty("identifier").GetString()!);

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        hosts[hostName] = (Path.GetFullPath(folderPath), accessKind);
        Queue(EnableFetch);
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var shot = await Queue(() => Send("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }));
        await imageStream.WriteAsync(Convert.FromBase64String(shot.GetProperty("data").GetString()!));
    }

    // Focus emulation keeps a page visible and focused, as a shown WebView2 is; a frozen page drops it and is hidden.
    public async Task<bool> TrySuspendAsync()
    {
        // The controller's IsVisible is not checked in this stub, while WebView2 fails the call on
        // a view that is still visible.
        try
        {
            await Queue(async () => { await Send("Emulation.setFocusEmulationEnabled", new { enabled = false }); return await Send("Page.setWebLifecycleState", new { state = "frozen" }); });
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    public void Resume() =>
        Queue(async () => { await Send("Page.setWebLifecycleState", new { state = "active" }); return await Send("Emulation.setFocusEmulationEnabled", new { enabled = true }); });

    internal void Resize(System.Drawing.Size size, double zoom)
    {
        // Before layout the bounds may still be empty; the page keeps its size until they are set.
        if (size.Width > 0 && size.Height > 0 && zoom > 0)
            Queue(() => Send("Emulation.setDeviceMetricsOverride", new { width = (int)Math.Round(size.Width / zoom), height = (int)Math.Round(size.Height / zoom), deviceScaleFactor = zoom, mobile = false }));
    }

    internal void Close()
    {
        chromium.Sessions.TryRemove(session, out _);
        _ = chromium.Send("Target.closeTarget", new { targetId = target });
    }

    private Task<JsonElement> Send(string method, object? parameters = null) => chromium.Send(method, parameters, session);

    private Task<JsonElement> EnableFetch() =>
        Send("Fetch.enable", new { patterns = hosts.Keys.Append(StringHost).Select(host => new { urlPattern = $"https://{host.ToLowerInvariant()}/*" }) });

    // Commands run one after another in the order they were called, as the page would see them from WebView2.
    private Task<T> Queue<T>(Func<Task<T>> step)
    {
        lock (gate)
        {
            var next = queue.ContinueWith(_ => step(), TaskScheduler.Default).Unwrap();
            queue = next;
            return next;
        }
    }

    private void Raise(Action raise)
    {
        if (context is null) raise();
        else context.Post(_ => raise(), null);
    }

    private void Event(string method, JsonElement data)
    {
        switch (method)
        {
            case "Fetch.requestPaused":
                _ = Task.Run(() => Serve(data));
                break;
            case "Runtime.bindingCalled" when data.GetProperty("name").GetString() == "__webviewPost":
                var message = new CoreWebView2WebMessageReceivedEventArgs(data.GetProperty("payload").GetString()!);
                var received = WebMessageReceived;
                Raise(() => received?.Invoke(this, message));
                break;
            case "Page.frameNavigated" when !data.GetProperty("frame").TryGetProperty("parentId", out _):
                errorPage = data.GetProperty("frame").TryGetProperty("unreachableUrl", out _);
                break;
            case "Page.loadEventFired":
                var completed = new CoreWebView2NavigationCompletedEventArgs(!errorPage && documentStatus < 400);
                var handler = NavigationCompleted;
                documentStatus = 0;
                Raise(() => handler?.Invoke(this, completed));
                break;
        }
    }

    private async Task Serve(JsonElement paused)
    {
        var id = paused.GetProperty("requestId").GetString();
        var request = paused.GetProperty("request");
        var url = new Uri(request.GetProperty("url").GetString()!);
        try
        {
            if (url.Host == StringHost) { await Fulfill(id, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html)); return; }
            if (!hosts.TryGetValue(url.Host, out var map)) { await Send("Fetch.continueRequest", new { requestId = id }); return; }
            var root = map.Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var file = new FileInfo(Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'))));
            // Deny and DenyCors are treated alike here, so no CORS header is added and the file is
            // served to any page. WebView2's Deny also refuses plain sub-resource loads, such as a
            // script or image src, from other origins.
            var cors = map.Access == CoreWebView2HostResourceAccessKind.Allow ? new[] { ("Access-Control-Allow-Origin", "*") } : [];
            var status = file.FullName.StartsWith(root, StringComparison.Ordinal) && file.Exists ? 200 : 404;
            if (paused.GetProperty("resourceType").GetString() == "Document" && paused.GetProperty("frameId").GetString() == target) documentStatus = status;
            if (status == 404) { await Fulfill(id, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"), cors); return; }
            long start = 0, end = file.Length - 1;
            var range = request.GetProperty("headers").EnumerateObject().FirstOrDefault(h => h.NameEquals("Range") || h.NameEquals("range")).Value;
            var match = range.ValueKind == JsonValueKind.String ? Regex.Match(range.GetString()!, @"^bytes=(\d+)-(\d*)$") : Match.Empty;
            if (match.Success)
            {
                start = long.Parse(match.Groups[1].Value);
                if (start >= file.Length) { await Fulfill(id, 416, "text/plain", [], [.. cors, ("Content-Range", $"bytes */{file.Length}")]); return; }
                // A long range is answered in parts of at most 8 MB; the media player asks for the rest.
                end = Math.Min(match.Groups[2].Length > 0 ? Math.Min(end, long.Parse(match.Groups[2].Value)) : end, start + (8 << 20) - 1);
            }
            var body = new byte[end - start + 1];
            using (var stream = file.OpenRead()) { stream.Position = start; stream.ReadExactly(body); }
            var type = types.GetValueOrDefault(file.Extension, "application/octet-stream");
            await Fulfill(id, match.Success ? 206 : 200, type, body, match.Success ? [.. cors, ("Accept-Ranges", "bytes"), ("Content-Range", $"bytes {start}-{end}/{file.Length}")] : [.. cors, ("Accept-Ranges", "bytes")]);
        }
        catch (Exception) { _ = Send("Fetch.failRequest", new { requestId = id, errorReason = "Failed" }); }
    }

    private Task<JsonElement> Fulfill(string? id, int status, string type, byte[] body, params (string Name, string Value)[] headers) =>
        Send("Fetch.fulfillRequest", new
        {
            requestId = id,
            responseCode = status,
            responseHeaders = headers.Prepend(("Content-Length", body.Length.ToString())).Prepend(("Content-Type", type)).Select(h => new { name = h.Item1, value = h.Item2 }),
            body = Convert.ToBase64String(body),
        });
}

/// <summary>One headless Chromium per user-data folder and its browser-level DevTools WebSocket.</summary>
internal sealed class Chromium
{
    private static readonly Dictionary<string, Task<Chromium>> running = new();
    private static readonly JsonSerializerOptions options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly ClientWebSocket socket = new();
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> calls = new();
    private Task sending = Task.CompletedTask;
    private int next;
    private bool closed;
    public readonly ConcurrentDictionary<string, Action<string, JsonElement>> Sessions = new();

    public static Task<Chromium> For(string folder, string? arguments)
    {
        lock (running)
        {
            if (!running.TryGetValue(folder, out var task) || task.IsFaulted || task is { IsCompletedSuccessfully: true, Result.closed: true })
                running[folder] = task = Start(folder, arguments);
            return task;
        }
    }

    private static async Task<Chromium> Start(string folder, string? arguments)
    {
        var executable = Environment.GetEnvironmentVariable("AETHERWALL_CHROMIUM") is { Length: > 0 } set ? set : "/usr/bin/chromium";
        var profile = Path.Combine(folder, "chromium");
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        Directory.CreateDirectory(profile);
        File.Delete(portFile);
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--headless", "--remote-debugging-port=0", "--user-data-dir=" + profile, "--no-sandbox", "--disable-gpu", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-quic", "--autoplay-policy=no-user-gesture-required" }
            .Concat(arguments?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? []))
            info.ArgumentList.Add(argument);
        var log = new StringBuilder();
        Process process;
        try { process = Process.Start(info)!; }
        catch (Exception e) { throw new InvalidOperationException($"Chromium could not be started from {executable} (set AETHERWALL_CHROMIUM): {e.Message}", e); }
        process.ErrorDataReceived += (_, e) => { lock (log) if (e.Data is not null && log.Length < 4000) log.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        void End() { try { process.Kill(true); } catch { } }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => End();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => End();
        string[] port = [];
        for (var clock = Stopwatch.StartNew(); port.Length < 2; await Task.Delay(50))
        {
            string? failure = process.HasExited ? $"it exited with code {process.ExitCode}" : clock.Elapsed.TotalSeconds > 30 ? "no DevTools port within 30 s" : null;
            if (failure is not null)
            {
                End();
                lock (log) throw new InvalidOperationException($"Chromium ({executable}) could not be started: {failure}.\n{log}");
            }
            try { port = File.ReadAllLines(portFile); } catch (IOException) { }
        }
        var chromium = new Chromium();
        await chromium.socket.ConnectAsync(new Uri($"ws://localhost:{port[0]}{port[1]}"), default);
        _ = chromium.Receive();
        return chromium;
    }

    public Task<JsonElement> Send(string method, object? parameters = null, string? session = null)
    {
        var call = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (calls)
        {
            if (closed) call.SetException(new IOException("Chromium has closed the DevTools connection."));
            else
            {
                var message = JsonSerializer.SerializeToUtf8Bytes(new { id = ++next, method, @params = parameters ?? new { }, sessionId = session }, options);
                calls[next] = call;
                sending = sending.ContinueWith(_ => socket.SendAsync(message, WebSocketMessageType.Text, true, default)).Unwrap();
            }
        }
        return call.Task;
    }

    private async Task Receive()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await socket.ReceiveAsync(buffer, default);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var json = JsonSerializer.Deserialize<JsonElement>(message.GetBuffer().AsSpan(0, (int)message.Length));
                message.SetLength(0);
                try { Dispatch(json); } catch (Exception) { }
            }
        }
        catch (Exception) { }
        lock (calls)
        {
            closed = true;
            foreach (var call in calls.Values) call.TrySetException(new IOException("Chromium has closed the DevTools connection."));
            calls.Clear();
        }
    }

    private void Dispatch(JsonElement json)
    {
        if (json.TryGetProperty("id", out var id))
        {
            TaskCompletionSource<JsonElement>? call;
            lock (calls) calls.Remove(id.GetInt32(), out call);
            if (json.TryGetProperty("error", out var error)) call?.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            else call?.TrySetResult(json.GetProperty("result"));
        }
        else if (json.TryGetProperty("sessionId", out var session) && Sessions.TryGetValue(session.GetString()!, out var handler))
            handler(json.GetProperty("method").GetString()!, json.GetProperty("params"));
    }
}
