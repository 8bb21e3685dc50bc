/*
 * Carries SPIKE hub packets over Bluetooth LE. OpenAsync connects the device, finds the hub
 * service and its RX and TX characteristics, and starts TX notifications, which then arrive as
 * DataReceived. WriteAsync sends on RX, so it throws until OpenAsync has set it. Adapter
 * disconnect and connection-loss events clear RX and raise Closed. CloseAsync removes the
 * handlers, stops notifications and disconnects.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace MelreVan.Remote.Spike;

/// <summary>عتاد حقيقيّ: طبقة إرسال عبر BLE باستخدام مكتبة Plugin.BLE.</summary>
public sealed class BleSpikeLink(IAdapter adapter, IDevice device) : ISpikeLink, IAsyncDisposable
{
    private readonly IAdapter _adapter = adapter;
    private readonly IDevice _device = device;
    /// <summary>
    /// Null before opening, after CloseAsync or after a drop; IsOpen and WriteAsync both depend on
    /// it.
    /// </summary>
    private ICharacteristic? _rx;
    private ICharacteristic? _tx;
    private bool _subscribedToAdapter;
    private bool _supportsWriteWithoutResponse;
    private bool _supportsWriteWithResponse;

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler? Closed;

    public bool SupportsReliableWrites => _supportsWriteWithResponse;

    public string Name => _device.Name ?? "SPIKE Hub";

    public bool IsOpen => _device.State == Plugin.BLE.Abstractions.DeviceState.Connected && _rx is not null;

    public int InitialPacketSize => 20;

    public async Task OpenAsync(CancellationToken ct)
    {
        await _adapter.ConnectToDeviceAsync(_device,
            new ConnectParameters(forceBleTransport: true), ct).ConfigureAwait(false);
        // The handlers are attached only after the connect call returns, so a failed connect
        // leaves none. The flag lets CloseAsync detach them exactly once.
        _adapter.DeviceDisconnected += OnDropped;
        _adapter.DeviceConnectionLost += OnDropped;
        _subscribedToAdapter = true;

        // If the larger MTU request throws, the link continues with whatever MTU it already has.
        try { await _device.RequestMtuAsync(517).ConfigureAwait(false); }
        catch (Exception) { }

        IService service = await _device.GetServiceAsync(SpikeHubClient.ServiceUuid, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("لم يتم العثور على خدمة SPIKE. تأكد أن الهاب يعمل بالبرنامج الثابت الإصدار 3 أو أحدث.");
        _rx = await service.GetCharacteristicAsync(SpikeHubClient.RxCharacteristicUuid).ConfigureAwait(false)
            ?? throw new InvalidOperationException("خاصية الإرسال (RX) غير موجودة.");
        _tx = await service.GetCharacteristicAsync(SpikeHubClient.TxCharacteristicUuid).ConfigureAwait(false)
            ?? throw new InvalidOperationException("خاصية الاستقبال (TX) غير موجودة.");

        // Both flags come from RX's property flags. Only the with-response flag affects writes.
        _supportsWriteWithoutResponse = _rx.Properties.HasFlag(CharacteristicPropertyType.WriteWithoutResponse);
        _supportsWriteWithResponse = _rx.Properties.HasFlag(CharacteristicPropertyType.Write);

        _tx.ValueUpdated += OnValueUpdated;
        await _tx.StartUpdatesAsync(ct).ConfigureAwait(false);
    }

    public async Task WriteAsync(byte[] packet, bool reliable, CancellationToken ct)
    {
        var rx = _rx ?? throw new InvalidOperationException("الهاب غير متصل.");
        // When RX lacks the Write property, a reliable request is sent without response, so
        // reliable is a request, not a guarantee.
        rx.WriteType = reliable && _supportsWriteWithResponse
            ? CharacteristicWriteType.WithResponse
            : CharacteristicWriteType.WithoutResponse;
        await rx.WriteAsync(packet, ct).ConfigureAwait(false);
    }

    public async Task CloseAsync()
    {
        if (_subscribedToAdapter)
        {
            _adapter.DeviceDisconnected -= OnDropped;
            _adapter.DeviceConnectionLost -= OnDropped;
            _subscribedToAdapter = false;
        }

        if (_tx is not null)
        {
            _tx.ValueUpdated -= OnValueUpdated;
            try { await _tx.StopUpdatesAsync().ConfigureAwait(false); } catch { }
        }
        try { await _adapter.DisconnectDeviceAsync(_device).ConfigureAwait(false); } catch { }
        // Clearing both characteristics returns the link to its unopened state, so IsOpen reports
        // false.
        _rx = null;
        _tx = null;
    }

    private void OnValueUpdated(object? sender, CharacteristicUpdatedEventArgs e)
    {
        var data = e.Characteristic?.Value;
        // Null or empty values are dropped, so listeners never get a zero-length packet.
        if (data is { Length: > 0 }) DataReceived?.Invoke(this, data);
    }

    private void OnDropped(object? sender, DeviceEventArgs e)
    {
        // Adapter events arrive for any device, so only this device's id counts. Clearing RX makes
        // IsOpen false and makes later writes throw.
        if (e.Device?.Id != _device.Id) return;
        _rx = null;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}
