// Stand-in for Plugin.BLE's contracts (only the members the app calls); no Bluetooth adapter here,
// so nothing implements a device, service or characteristic.
namespace Plugin.BLE.Abstractions.Contracts;

/// <summary>
/// Only Unavailable and On exist here; Plugin.BLE's BluetoothState also has Unknown, Unauthorized,
/// TurningOn, TurningOff and Off.
/// </summary>
public enum BluetoothState { Unavailable, On }

public interface IBluetoothLE
{
    BluetoothState State { get; }
    IAdapter Adapter { get; }
}

public interface IAdapter
{
    event EventHandler<EventArgs.DeviceEventArgs>? DeviceDiscovered;
    event EventHandler<EventArgs.DeviceEventArgs>? DeviceDisconnected;
    event EventHandler<EventArgs.DeviceEventArgs>? DeviceConnectionLost;
    bool IsScanning { get; }
    int ScanTimeout { get; set; }
    Task StartScanningForDevicesAsync(Guid[]? serviceUuids = null, Func<IDevice, bool>? deviceFilter = null,
        bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
    Task StopScanningForDevicesAsync();
    Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default,
        CancellationToken cancellationToken = default);
    Task DisconnectDeviceAsync(IDevice device);
}

public interface IDevice
{
    Guid Id { get; }
    string? Name { get; }
    int Rssi { get; }
    DeviceState State { get; }
    IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
    Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    Task<int> RequestMtuAsync(int requestValue);
}

public interface IService
{
    Task<ICharacteristic?> GetCharacteristicAsync(Guid id);
}

public interface ICharacteristic
{
    event EventHandler<EventArgs.CharacteristicUpdatedEventArgs>? ValueUpdated;
    byte[]? Value { get; }
    CharacteristicPropertyType Properties { get; }
    CharacteristicWriteType WriteType { get; set; }
    Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    Task StartUpdatesAsync(CancellationToken cancellationToken = default);
    Task StopUpdatesAsync(CancellationToken cancellationToken = default);
}
