// Stand-in for Plugin.BLE's plain types (only those the app uses); the machines have no Bluetooth adapter.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connecting, Connected, Limited }

    public enum CharacteristicWriteType { Default, WithResponse, WithoutResponse }

    [Flags]
    public enum CharacteristicPropertyType
    {
        Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32,
    }

    public enum AdvertisementRecordType
    {
        UuidsIncomple16Bit = 0x02, UuidsComplete16Bit = 0x03,
        UuidsIncomplete128Bit = 0x06, UuidsComplete128Bit = 0x07,
        ShortLocalName = 0x08, CompleteLocalName = 0x09,
        ServiceData = 0x16, ManufacturerSpecificData = 0xFF,
    }

    public class AdvertisementRecord(AdvertisementRecordType type, byte[] data)
    {
        public AdvertisementRecordType Type { get; } = type;
        public byte[] Data { get; } = data;
    }

    public readonly struct ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
    {
        public bool AutoConnect { get; } = autoConnect;
        public bool ForceBleTransport { get; } = forceBleTransport;
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice? Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string? ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs(ICharacteristic characteristic) : System.EventArgs
    {
        public ICharacteristic Characteristic { get; } = characteristic;
    }
}
