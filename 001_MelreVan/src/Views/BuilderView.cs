using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MelreVan.Core.Build;

namespace MelreVan.Views;

/// <summary>
/// The 3D robot builder. Its UI is a HybridWebView running an HTML scene
/// (builder/index.html with builder/builder.js).
/// </summary>
public sealed class BuilderView : ContentView
{
    readonly HybridWebView _web;
    bool _ready;
    readonly List<JsonObject> _queued = new();

    /// <summary>Fires once the scene JS is loaded and listening.</summary>
    public event Action Ready;
    /// <summary>Messages the scene sends, by their "type".</summary>
    public event Action<string, JsonNode> Message;

    public BuilderView()
    {
        _web = new HybridWebView { HybridRoot = "builder", DefaultFile = "index.html" };
        _web.FlowDirection = FlowDirection.LeftToRight;

        // Raw messages can arrive off the UI thread; handling is marshalled to the main thread so
        // _ready, _queued and subscribers only change there.
        _web.RawMessageReceived += (_, e) => MainThread.BeginInvokeOnMainThread(() => OnMessage(e.Message));

        // When the scene files change, the scene has to report ready again.
        WebViewCache.Watch(_web, "builder_files",
            ["builder/index.html", "builder/builder.js"], () => _ready = false);

        Content = _web;
    }

    #region JS Sender Methods
    /// <summary>The part catalog - dimensions/color/shape/look per key.</summary>
    public void SendCatalog()
    {
        JsonObject defs = [];
        // Each key overwrites any earlier entry with the same key, so a duplicate key keeps only
        // its last definition.
        foreach (PartDef d in PartCatalog.All)
            defs[d.Key] = new JsonObject
            {
                ["w"] = d.W,
                ["d"] = d.D,
                ["h"] = d.H,
                ["kind"] = d.Kind.ToString(),
                ["color"] = d.Color,
                ["shape"] = d.Shape,
                ["look"] = d.Look,
                ["colorable"] = d.Colorable,
                ["paintable"] = d.Paintable,
                ["len"] = d.Len,
            };
        Send(new JsonObject { ["cmd"] = "catalog", ["defs"] = defs });
    }

    /// <summary>Replace the scene with the committed design + the highlighted selection.</summary>
    public void Load(RobotDesign design, int? selected)
    {
        JsonArray parts = [];
        foreach (PlacedPart p in design.Parts)
            parts.Add(new JsonObject
            {
                ["id"] = p.Id,
                ["key"] = p.Key,
                ["x"] = p.X,
                ["y"] = p.Y,
                ["z"] = p.Z,
                ["rot"] = p.Rot,
                ["color"] = p.Color,
                ["wheel"] = p.Wheel,
                ["wheelSize"] = p.WheelSize,
                ["port"] = p.Port?.ToString(),
                ["driveGear"] = p.DriveGear,
                ["drivenGear"] = p.DrivenGear,
            });
        // A null selection is sent as JSON null, meaning nothing is highlighted.
        Send(new JsonObject { ["cmd"] = "load", ["parts"] = parts, ["selected"] = selected });
    }

    /// <summary>Arm a tool: part `key` in swatch `color`.</summary>
    public void SetTool(string mode, string key, string color, int rot) =>
        Send(new JsonObject { ["cmd"] = "tool", ["mode"] = mode, ["key"] = key, ["color"] = color, ["rot"] = rot });

    /// <summary>Reset the scene's camera.</summary>
    public void ResetView() =>
        Send(new JsonObject { ["cmd"] = "resetView" });

    /// <summary>Mark a part as the target. null clears it.</summary>
    public void SetTarget(PlacedPart p) =>
        Send(new JsonObject
        {
            ["cmd"] = "target",
            ["part"] = p is null ? null : new JsonObject
            {
                ["key"] = p.Key,
                ["x"] = p.X,
                ["y"] = p.Y,
                ["z"] = p.Z,
                ["rot"] = p.Rot,
                ["color"] = p.Color,
                ["wheel"] = p.Wheel,
                ["wheelSize"] = p.WheelSize
            }
        });
    #endregion

    #region JS Receiver Methods
    void Send(JsonObject msg)
    {
        // Until the scene reports ready, commands are held in send order and replayed in that same
        // order on ready.
        if (!_ready) { _queued.Add(msg); return; }
        _web.SendRawMessage(msg.ToJsonString());
    }

    void OnMessage(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return;
        JsonNode msg;
        // Malformed JSON is dropped silently rather than thrown into the message loop.
        try { msg = JsonNode.Parse(raw); } catch { return; }
        // A missing or non-string-null "type" becomes "", which is still forwarded to Message
        // below.
        string type = (string)msg?["type"] ?? "";
        if (type == "ready")
        {
            // Ready is set before flushing so anything sent from a Ready handler goes straight out
            // instead of being queued again.
            _ready = true;
            // The backlog is flushed before the handlers of Ready run, so anything they send lands
            // behind the older queued commands.
            foreach (JsonObject q in _queued) _web.SendRawMessage(q.ToJsonString());
            _queued.Clear();
            Ready?.Invoke();
            return;
        }
        Message?.Invoke(type, msg);
    }
    #endregion
}
