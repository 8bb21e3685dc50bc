/*
 * Hosts the block editor web page and exchanges JSON command messages with it. Outgoing commands
 * wait in a queue until the page reports "ready", then go out in order. The callback passed to
 * WebViewCache.Watch clears readiness, so later commands queue again until the next "ready".
 * Incoming messages are handled on the main thread, and a "program" message replaces Program and
 * raises ProgramChanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MelreVan.Core.Blocks;

using FlowDirection = Microsoft.Maui.FlowDirection;

namespace MelreVan.Views;

/// <summary>
/// The Blockly editor in a HybridWebView; the page loads from the "blockly" root.
/// </summary>
public sealed class BlockEditorView : ContentView
{
    readonly HybridWebView _web;
    bool _ready;
    string _lastHighlight = "";
    readonly List<JsonObject> _queued = new();

    public PrimeProgram Program { get; private set; } = new();
    public event Action? Ready;
    public event Action<PrimeProgram, string>? ProgramChanged;

    public BlockEditorView()
    {
        _web = new HybridWebView { HybridRoot = "blockly", DefaultFile = "index.html", FlowDirection = FlowDirection.LeftToRight };
        // Handling is posted to the main thread, so Program updates and event handlers run there.
        _web.RawMessageReceived += (_, e) => MainThread.BeginInvokeOnMainThread(() => OnMessage(e.Message));
        WebViewCache.Watch(_web, "editor_files", new[] { "blockly/index.html", "blockly/prime.js" }, () => _ready = false);
        Content = _web;
    }

    public void LoadWorkspace(string json) => Send(new JsonObject {
        ["cmd"] = "load", ["workspace"] = JsonNode.Parse(json) });

    public void LoadProgram(PrimeProgram p) => Send(new JsonObject {
        ["cmd"] = "loadProgram", ["program"] = JsonNode.Parse(p.ToJson()) });

    public void Highlight(IReadOnlyList<string> ids)
    {
        // Ids are joined with commas, so ["a","b"] gives "a,b"; repeating the same list sends
        // nothing.
        string key = string.Join(",", ids);
        if (key == _lastHighlight) return;
        _lastHighlight = key;
        Send(new JsonObject { ["cmd"] = "highlight",
            ["ids"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) });
    }

    public void ShowError(string blockId, string message) =>
        Send(new JsonObject { ["cmd"] = "error", ["id"] = blockId, ["message"] = message });

    public void ClearError() => Send(new JsonObject { ["cmd"] = "clearError" });

    void Send(JsonObject msg)
    {
        // Commands sent before readiness keep their order and are flushed when "ready" arrives.
        if (!_ready) { _queued.Add(msg); return; }
        _web.SendRawMessage(msg.ToJsonString());
    }

    void OnMessage(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return;
        JsonNode? m;
        // Malformed JSON is dropped silently.
        try { m = JsonNode.Parse(raw); } catch { return; }
        switch ((string?)m?["type"])
        {
            case "ready":
                _ready = true;
                // Ready fires before the flush, and _ready is already true, so commands sent from
                // a Ready handler go out ahead of queued ones.
                Ready?.Invoke();
                foreach (var q in _queued) _web.SendRawMessage(q.ToJsonString());
                _queued.Clear();
                break;
            case "program":
                Program = PrimeProgram.FromJson(m!["program"]!.ToJsonString());
                // A missing workspace is reported as "{}".
                ProgramChanged?.Invoke(Program, m["workspace"]?.ToJsonString() ?? "{}");
                break;
            case "jsError":
                break;
        }
    }
}
