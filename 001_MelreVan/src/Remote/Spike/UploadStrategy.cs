namespace MelreVan.Remote.Spike;

/// <summary>
/// One candidate for a transfer: a checksum function and a chunk size.
/// </summary>
public sealed record UploadStrategy(
    string Name,
    int MaxChunkSize,
    Func<ReadOnlyMemory<byte>, uint, uint> Checksum)
{
    /// <summary>Computes this strategy's CRC over <paramref name="data"/> with the given seed.</summary>
    public uint Compute(ReadOnlySpan<byte> data, uint seed = 0) => Checksum(data.ToArray(), seed);

    /// <summary>
    /// The candidate order: the standard CRC on a small chunk first, then the same checksum with a
    /// full chunk, then two alternative checksums on the small chunk.
    /// </summary>
    public static IReadOnlyList<UploadStrategy> All(int hubMaxChunkSize) => new[]
    {
        new UploadStrategy("CRC32 قياسي · حزمة واحدة", 448, (d, s) => SpikeCrc.Zlib(d.Span, s)),
        new UploadStrategy("CRC32 قياسي · جزء كامل", Math.Max(4, hubMaxChunkSize & ~3), (d, s) => SpikeCrc.Zlib(d.Span, s)),
        new UploadStrategy("STM32 · حزمة واحدة", 448, (d, s) => SpikeCrc.Stm32(d.Span, s)),
        new UploadStrategy("CRC32-MPEG2 · حزمة واحدة", 448, (d, s) => SpikeCrc.Mpeg2(d.Span, s)),
    };
}
