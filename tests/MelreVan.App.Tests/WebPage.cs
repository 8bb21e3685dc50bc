using System.Text.Json.Nodes;
using Microsoft.Maui.Handlers;

namespace MelreVan.App.Tests;

/// <summary>
/// Plays the web page inside a page's HybridWebView (there is no web engine here): records the
/// commands the app sends it and delivers the page's messages as the bridge does.
/// </summary>
public sealed class WebPage : ViewHandler<IHybridWebView, object>
{
    readonly List<JsonNode> _sent = [];

    WebPage(IMauiContext context) : base(new PropertyMapper<IHybridWebView, WebPage>(),
        new CommandMapper<IHybridWebView, WebPage>
        {
            [nameof(IHybridWebView.SendRawMessage)] = (h, _, m) => h._sent.Add(JsonNode.Parse(((HybridWebViewRawMessage)m!).Message!)!),
        }) => SetMauiContext(context);

    protected override object CreatePlatformView() => new();

    /// <summary>The commands the app has sent the page so far.</summary>
    public Task<JsonNode[]> Sent() => TestApp.OnUi(() => _sent.ToArray());

    /// <summary>The page in the HybridWebView on <paramref name="page"/>; loaded (it sends
    /// "ready") the first time.</summary>
    public static async Task<WebPage> Of(Page page)
    {
        var (handler, loaded) = await TestApp.OnUi(() =>
        {
            var web = page.GetVisualTreeDescendants().OfType<HybridWebView>().Single();
            if (web.Handler is WebPage h) return (h, false);
            web.Handler = h = new WebPage(page.Handler!.MauiContext!);
            return (h, true);
        });
        if (loaded) await handler.Send("""{"type":"ready"}""");
        return handler;
    }

    /// <summary>A message from the page, as window.HybridWebView.SendRawMessage delivers it.</summary>
    public async Task Send(string json)
    {
        await TestApp.OnUi(() => VirtualView.RawMessageReceived(json));
        await TestApp.Settle();
    }
}
