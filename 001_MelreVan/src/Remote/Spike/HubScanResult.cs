using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace MelreVan.Remote.Spike;

/// <summary>One entry of the connect list: a device heard in a scan, or the simulated hub.</summary>
public sealed class HubScanResult
{
    private HubScanResult(string name, string id, int rssi, bool isSpikeHub, IDevice? device)
    {
        Name = name;
        Id = id;
        Rssi = rssi;
        IsSpikeHub = isSpikeHub;
        Device = device;
    }

    public HubScanResult(IDevice device)
        : this(string.IsNullOrWhiteSpace(device.Name) ? "جهاز بلا اسم" : device.Name, device.Id.ToString(),
               device.Rssi, AdvertisesHub(device), device)
    {
    }

    /// <summary>The in-app hub; it has no device and is reached through the simulator.</summary>
    public static HubScanResult Simulator() => new("الهاب التجريبي", "sim", 0, false, null);

    public string Name { get; }
    public string Id { get; }
    public int Rssi { get; }

    /// <summary>The device advertises the hub's BLE service.</summary>
    public bool IsSpikeHub { get; }

    public bool IsSimulator => Device is null;

    /// <summary>The BLE device to connect to; null for the simulator.</summary>
    public IDevice? Device { get; }

    public string Badge => IsSimulator ? "تجريبي" : IsSpikeHub ? "SPIKE" : string.Empty;

    public string Detail => IsSimulator ? "بلا بلوتوث" : $"{Rssi} dBm";

    /// <summary>The service is advertised as the 16-bit UUID FD02, little-endian in the record.</summary>
    private static bool AdvertisesHub(IDevice device) => device.AdvertisementRecords?.Any(r =>
        r.Type is AdvertisementRecordType.UuidsComplete16Bit or AdvertisementRecordType.UuidsIncomple16Bit
        && r.Data.Chunk(2).Any(u => u is [0x02, 0xFD])) == true;
}
