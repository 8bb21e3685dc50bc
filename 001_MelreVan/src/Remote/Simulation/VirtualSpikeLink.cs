/*
 * Simulates a radio link to the in-app hub. Each written packet, and each packet the hub
 * transmits, is queued with a due time of now plus the latency. One pump per direction then
 * delivers the packets in order once they are due. OpenAsync hooks the hub's events and starts
 * both pumps, and CloseAsync unhooks them and completes both channels, which ends the pumps.
 */
using System.Threading.Channels;
using MelreVan.Remote.Spike;

namespace MelreVan.Remote.Simulation;

/// <summary>
/// An in-process link to a <see cref="VirtualSpikeHub"/>: packets go both ways in order, each
/// arriving <c>latencyMs</c> after it was sent, as over the air.
/// </summary>
public sealed class VirtualSpikeLink(VirtualSpikeHub hub, int latencyMs) : ISpikeLink
{
    private readonly Channel<(long Due, byte[] Packet)> _toHub = Channel.CreateUnbounded<(long, byte[])>();
    private readonly Channel<(long Due, byte[] Packet)> _fromHub = Channel.CreateUnbounded<(long, byte[])>();
    private bool _open;

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler? Closed;

    public string Name => "الهاب التجريبي";
    public bool IsOpen => _open;
    public int InitialPacketSize => 20;
    public bool SupportsReliableWrites => true;

    public Task OpenAsync(CancellationToken ct)
    {
        hub.Transmit += OnHubTransmit;
        hub.Disposed += OnHubDisposed;
        _open = true;
        // The pumps run unawaited and each stops when CloseAsync completes its channel.
        _ = PumpAsync(_toHub, hub.Receive);
        _ = PumpAsync(_fromHub, packet => DataReceived?.Invoke(this, packet));
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] packet, bool reliable, CancellationToken ct)
    {
        if (!_open) throw new InvalidOperationException("الهاب غير متصل.");
        _toHub.Writer.TryWrite((Environment.TickCount64 + latencyMs, packet));
        return Task.CompletedTask;
    }

    public Task CloseAsync()
    {
        // A second close does nothing, so closing both from the user and from hub disposal is
        // harmless.
        if (!_open) return Task.CompletedTask;
        _open = false;
        hub.Transmit -= OnHubTransmit;
        hub.Disposed -= OnHubDisposed;
        _toHub.Writer.TryComplete();
        _fromHub.Writer.TryComplete();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(CloseAsync());

    private void OnHubTransmit(object? sender, byte[] packet)
        => _fromHub.Writer.TryWrite((Environment.TickCount64 + latencyMs, packet));

    /// <summary>The hub going away is the only way this link drops by itself.</summary>
    private void OnHubDisposed(object? sender, EventArgs e)
    {
        // CloseAsync finishes synchronously, so the link is already closed when Closed fires.
        CloseAsync();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private static async Task PumpAsync(Channel<(long Due, byte[] Packet)> pipe, Action<byte[]> deliver)
    {
        await foreach (var (due, packet) in pipe.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // For example, a packet sent at tick 1000 with 50 ms latency is due at 1050; read at
            // 1020, it waits 30 ms, and one past due goes at once. Packets behind it wait their
            // turn, which keeps them in order.
            var wait = due - Environment.TickCount64;
            if (wait > 0) await Task.Delay((int)wait).ConfigureAwait(false);
            deliver(packet);
        }
    }
}
