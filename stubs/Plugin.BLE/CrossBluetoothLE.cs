// Stand-in for Plugin.BLE's CrossBluetoothLE: these machines have no Bluetooth adapter, so it reports
// none (state Unavailable), a scan finds nothing and a connect fails.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE;

public static class CrossBluetoothLE
{
    public static IBluetoothLE Current { get; } = new NoBluetooth();

    private sealed class NoBluetooth : IBluetoothLE
    {
        public BluetoothState State => BluetoothState.Unavailable;
        public IAdapter Adapter { get; } = new NoAdapter();
    }

    private sealed class NoAdapter : IAdapter
    {
        /// <summary>
        /// Handlers are dropped and never raised, unlike Plugin.BLE's adapter, which raises these
        /// events on discovery and disconnection.
        /// </summary>
        public event EventHandler<DeviceEventArgs>? DeviceDiscovered { add { } remove { } }
        public event EventHandler<DeviceEventArgs>? DeviceDisconnected { add { } remove { } }
        public event EventHandler<DeviceEventArgs>? DeviceConnectionLost { add { } remove { } }

        public bool IsScanning => false;
        public int ScanTimeout { get; set; } = 10000;

        public Task StartScanningForDevicesAsync(Guid[]? serviceUuids = null, Func<IDevice, bool>? deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask; // no radio: nothing is ever discovered
        }

        public Task StopScanningForDevicesAsync() => Task.CompletedTask;

        /// <summary>
        /// Always throws, whereas Plugin.BLE's adapter attempts the connection.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default,
            CancellationToken cancellationToken = default)
            => throw new NotSupportedException("No Bluetooth adapter on this machine.");

        public Task DisconnectDeviceAsync(IDevice device) => Task.CompletedTask;
    }
}
