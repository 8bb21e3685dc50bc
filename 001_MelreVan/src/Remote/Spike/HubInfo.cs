namespace MelreVan.Remote.Spike;

/// <summary>Hub capabilities reported by the LWP3 InfoResponse.</summary>
public sealed record HubInfo(
    int RpcMajor,
    int RpcMinor,
    int RpcBuild,
    int FirmwareMajor,
    int FirmwareMinor,
    int FirmwareBuild,
    int MaxPacketSize,
    int MaxMessageSize,
    int MaxChunkSize,
    int ProductGroupDeviceId)
{
    /// <summary>Firmware version as major.minor.build.</summary>
    public string FirmwareVersion => $"{FirmwareMajor}.{FirmwareMinor}.{FirmwareBuild}";

    /// <summary>
    /// RPC protocol version as major.minor.build; the build part comes from a 16-bit little-endian
    /// field.
    /// </summary>
    public string RpcVersion => $"{RpcMajor}.{RpcMinor}.{RpcBuild}";
}
