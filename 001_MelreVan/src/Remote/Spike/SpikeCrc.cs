namespace MelreVan.Remote.Spike;

/// <summary>
/// The three checksums an upload may be made with. Each takes the CRC returned for the data before
/// it as its seed, so a file's CRC can be run chunk by chunk; a seed of 0 starts afresh.
/// </summary>
public static class SpikeCrc
{
    private static readonly uint[] ZlibTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>zlib CRC-32 of the data zero-padded to a multiple of 4 bytes.</summary>
    public static uint Zlib(ReadOnlySpan<byte> data, uint seed = 0)
    {
        var crc = ~seed;
        foreach (var b in data) crc = ZlibTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        for (var pad = (4 - data.Length % 4) % 4; pad > 0; pad--) crc = ZlibTable[crc & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    /// <summary>
    /// The STM32 CRC unit: poly 0x04C11DB7, init 0xFFFFFFFF, fed 32-bit little-endian words
    /// (the last one zero-padded), no reflection, no final xor.
    /// </summary>
    public static uint Stm32(ReadOnlySpan<byte> data, uint seed = 0)
    {
        var crc = seed == 0 ? 0xFFFFFFFF : seed;
        // A little-endian word goes in most significant byte first, i.e. bytes 3, 2, 1, 0.
        for (var i = 0; i < data.Length; i += 4)
            for (var j = 3; j >= 0; j--) crc = Msb(crc, i + j < data.Length ? data[i + j] : (byte)0);
        return crc;
    }

    /// <summary>CRC-32/MPEG-2: poly 0x04C11DB7, init 0xFFFFFFFF, bytewise, no reflection, no final xor.</summary>
    public static uint Mpeg2(ReadOnlySpan<byte> data, uint seed = 0)
    {
        var crc = seed == 0 ? 0xFFFFFFFF : seed;
        foreach (var b in data) crc = Msb(crc, b);
        return crc;
    }

    private static uint Msb(uint crc, byte b)
    {
        crc ^= (uint)b << 24;
        for (var k = 0; k < 8; k++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
        return crc;
    }
}
