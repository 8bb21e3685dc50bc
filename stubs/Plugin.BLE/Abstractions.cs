// Stand-in for Plugin.BLE's plain types (only those the app uses); the machines have no Bluetooth adapter.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// This stub has only two states. Plugin.BLE's DeviceState also has Connecting and Limited, so
    /// Connected has a different numeric value there.
    /// </summary>
    public enum DeviceState { Disconnected, Connected }

    public enum CharacteristicWriteType { WithResponse, WithoutResponse }

    [Flags]
    public enum CharacteristicPropertyType { WriteWithoutResponse = 4, Write = 8 }

    public enum AdvertisementRecordType { UuidsIncomple16Bit = 0x02, UuidsComplete16Bit = 0x03 }

    public class AdvertisementRecord(AdvertisementRecordType type, byte[] data)
    {
        public AdvertisementRecordType Type { get; } = type;
        public byte[] Data { get; } = data;
    }

    public readonly struct ConnectParameters(bool forceBleTransport = false)
    {
        public bool ForceBleTransport { get; } = forceBleTransport;
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice? Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs(ICharacteristic characteristic) : System.EventArgs
    {
        public ICharacteristic Characteristic { get; } = characteristic;
    }
}
