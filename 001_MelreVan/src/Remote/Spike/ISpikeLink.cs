/*
 * Abstracts a packet link to a hub: open it, write packets with an optional reliable flag, receive
 * bytes and a closed notice through events, then close or dispose it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVan.Remote.Spike;

public interface ISpikeLink : IAsyncDisposable
{
    string Name { get; }

    bool IsOpen { get; }

    int InitialPacketSize { get; }

    event EventHandler<byte[]> DataReceived;

    event EventHandler Closed;

    Task OpenAsync(CancellationToken ct);

    Task WriteAsync(byte[] packet, bool reliable, CancellationToken ct);

    bool SupportsReliableWrites { get; }

    Task CloseAsync();
}
