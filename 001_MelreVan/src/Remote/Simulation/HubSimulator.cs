using MelreVan.Remote.Spike;

namespace MelreVan.Remote.Simulation;

/// <summary>
/// Owns the one active virtual hub and hands out an <see cref="ISpikeLink"/> to it.
/// </summary>
public sealed class HubSimulator
{
    /// <summary>
    /// Null until CreateLink is first called and after Release.
    /// </summary>
    public VirtualSpikeHub? Active { get; private set; }

    public bool IsActive => Active is not null;

    /// <summary>Forwards the active hub's trace messages; subscribers are responsible for marshalling.</summary>
    public event EventHandler<string>? Trace;

    public ISpikeLink CreateLink()
    {
        // Only one hub exists at a time; making a new link disposes the previous hub.
        Active?.Dispose();

        var hub = new VirtualSpikeHub();
        // The handler passes on the hub as sender, so subscribers see which hub raised the
        // message.
        hub.Trace += (sender, message) => Trace?.Invoke(sender, message);
        Active = hub;

        return new VirtualSpikeLink(hub, 4);
    }

    /// <summary>Disposes the active hub.</summary>
    public void Release()
    {
        Active?.Dispose();
        Active = null;
    }
}
