using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace MelreVan.Host;

/// <summary>
/// Stand-in for a platform's web view. Every HybridWebView gets a handler whose page is served on
/// a loopback address, http://127.0.0.1:PORT/N/, from the app's Resources/Raw/ROOT, so a user opens
/// it in a browser. The bridge script the page loads (_framework/hybridwebview.js) carries the
/// messages: the page's SendRawMessage posts them, in order, to the view's RawMessageReceived on
/// the UI thread; the app's SendRawMessage reaches the page, in order, by long polling, as the
/// window event HybridWebViewMessageReceived.
/// </summary>
sealed class WebViews
{
    static readonly Dictionary<string, string> Types = new()
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".css"] = "text/css",
        [".svg"] = "image/svg+xml", [".png"] = "image/png", [".gif"] = "image/gif", [".mp3"] = "audio/mpeg",
    };

    readonly UiThread _ui;
    readonly IMauiContext _context;
    readonly HttpListener _listener = new();
    readonly List<WebViewHandler> _views = [];   // view N is _views[N - 1]
    readonly string _origin;

    public WebViews(UiThread ui, IMauiContext context)
    {
        _ui = ui;
        _context = context;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _origin = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(_origin);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>The view's handler: the one it had before if it is shown again, so it keeps its address.</summary>
    public WebViewHandler HandlerOf(HybridWebView view)
    {
        lock (_views)
        {
            if (_views.FirstOrDefault(h => h.View == view) is not { } handler)
                _views.Add(handler = new WebViewHandler(view, $"{_origin}{_views.Count + 1}/", _context));
            return handler;
        }
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            _ = Task.Run(async () =>
            {
                try { await Answer(context); }
                catch (Exception e) when (e is HttpListenerException or IOException) { }
                finally { context.Response.Close(); }
            });
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var parts = request.Url!.AbsolutePath.TrimStart('/').Split('/', 2);
        WebViewHandler? view;
        lock (_views)
            view = int.TryParse(parts[0], out var n) && n >= 1 && n <= _views.Count && parts.Length == 2 ? _views[n - 1] : null;
        var path = Uri.UnescapeDataString(parts.Length == 2 ? parts[1] : "");
        byte[]? body = null;
        string type = "application/json";
        if (view is null) { }
        else if (path == "_framework/send" && request.HttpMethod == "POST")
        {
            var message = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            _ui.Dispatch(() => view.Receive(message));
            body = [];
        }
        else if (path == "_framework/receive")
            body = JsonSerializer.SerializeToUtf8Bytes(await view.Next(int.Parse(request.QueryString["from"] ?? "0")));
        else if (path == "_framework/hybridwebview.js")
            (body, type) = (Encoding.UTF8.GetBytes(Bridge(view.Sent)), Types[".js"]);
        else
        {
            var file = view.View.HybridRoot + "/" + (path == "" ? view.View.DefaultFile : path);
            if (await FileSystem.AppPackageFileExistsAsync(file))
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync(file);
                using var copy = new MemoryStream();
                await stream.CopyToAsync(copy);
                (body, type) = (copy.ToArray(), Types.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream"));
            }
        }
        if (body is null) { response.StatusCode = 404; return; }
        response.ContentType = type;
        response.Headers["Cache-Control"] = "no-store";
        await response.OutputStream.WriteAsync(body);
    }

    /// <summary>The bridge script; <paramref name="from"/> is the number of messages the app had sent
    /// when the page loaded, so the page receives only those sent after.</summary>
    static string Bridge(int from) => $$"""
        // The console host's bridge (host/WebViews.cs).
        (() => {
          let next = {{from}}, sending = Promise.resolve();
          window.HybridWebView = {
            SendRawMessage: m => { sending = sending.then(() => fetch('_framework/send', { method: 'POST', body: m })).catch(() => {}); },
          };
          (async () => {
            for (;;) {
              try {
                const r = await fetch('_framework/receive?from=' + next);
                for (const message of await r.json()) {
                  next++;
                  dispatchEvent(new CustomEvent('HybridWebViewMessageReceived', { detail: { message } }));
                }
              } catch { await new Promise(r => setTimeout(r, 1000)); }
            }
          })();
        })();
        """;
}

/// <summary>A HybridWebView's handler in the host: keeps what the app sent the page.</summary>
sealed class WebViewHandler : ViewHandler<IHybridWebView, object>
{
    readonly List<string> _sent = [];
    TaskCompletionSource _more = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WebViewHandler(HybridWebView view, string address, IMauiContext context)
        : base(new PropertyMapper<IHybridWebView, WebViewHandler>(), new CommandMapper<IHybridWebView, WebViewHandler>
        {
            [nameof(IHybridWebView.SendRawMessage)] = (h, _, m) => h.Send(((HybridWebViewRawMessage)m!).Message!),
        })
    {
        View = view;
        Address = address;
        SetMauiContext(context);
    }

    public HybridWebView View { get; }
    /// <summary>Where the user opens the page.</summary>
    public string Address { get; }

    public int Sent { get { lock (_sent) return _sent.Count; } }

    protected override object CreatePlatformView() => new();

    public void Receive(string message) => ((IHybridWebView)View).RawMessageReceived(message);

    void Send(string message)
    {
        lock (_sent)
        {
            _sent.Add(message);
            _more.TrySetResult();
            _more = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>The messages sent after the first <paramref name="from"/>; waits a while for one.</summary>
    public async Task<string[]> Next(int from)
    {
        Task more;
        lock (_sent)
        {
            if (_sent.Count > from) return _sent.Skip(from).ToArray();
            more = _more.Task;
        }
        await Task.WhenAny(more, Task.Delay(TimeSpan.FromSeconds(20)));
        lock (_sent) return _sent.Skip(from).ToArray();
    }
}
