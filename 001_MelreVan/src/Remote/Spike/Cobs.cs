/*
 * Frames hub messages with a COBS variant that removes the byte values 0, 1 and 2 from the
 * payload. Each removed byte becomes a block code that also records which value it was. Pack
 * encodes, XORs with 3 and appends 0x02. Unpack reverses this.
 */
namespace MelreVan.Remote.Spike;

/// <summary>
/// ترميز COBS المعدّل لإطارات الهاب: XOR بالقيمة 3 والعلامة 0x02 في النهاية.
/// </summary>
public static class Cobs
{
    public const byte Delimiter = 0x02;
    private const byte NoDelimiter = 0xFF;
    private const byte CodeOffset = 0x02;
    private const int MaxBlockSize = 0x54;
    private const byte XorMask = 0x03;

    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        var buffer = new List<byte>(data.Length + data.Length / MaxBlockSize + 2);
        var codeIndex = 0;
        var block = 0;

        // The 0xFF placeholder stays in place when a block ends by length. Block counts the code
        // byte itself.
        void BeginBlock()
        {
            codeIndex = buffer.Count;
            buffer.Add(NoDelimiter);
            block = 1;
        }

        BeginBlock();
        foreach (var b in data)
        {
            if (b > Delimiter)
            {
                buffer.Add(b);
                block++;
            }

            if (b <= Delimiter || block > MaxBlockSize)
            {
                if (b <= Delimiter) buffer[codeIndex] = (byte)(b * MaxBlockSize + (block + CodeOffset));
                BeginBlock();
            }
        }
        buffer[codeIndex] = (byte)(block + CodeOffset);
        return buffer.ToArray();
    }

    public static byte[] Decode(ReadOnlySpan<byte> data)
    {
        var buffer = new List<byte>(data.Length);
        if (data.Length == 0) return [];
        var (value, remaining) = DecodeCode(data[0]);
        for (var i = 1; i < data.Length; i++)
        {
            var code = data[i];
            remaining--;
            if (remaining > 0) buffer.Add(code);
            else
            {
                // Decoding 04 05 04 07 copies 05, emits the recorded 00 and copies 07. A 0xFF
                // block and the final block emit nothing extra.
                if (value is not null) buffer.Add((byte)value);
                (value, remaining) = DecodeCode(code);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>الإطار الخام: COBS على البيانات، ثم XOR بالقناع، والإغلاق بـ 0x02.</summary>
    public static byte[] Pack(ReadOnlySpan<byte> data)
    {
        var encoded = Encode(data);
        var packed = new byte[encoded.Length + 1];
        // All encoded bytes are 3 or more, with codes ranging from 3 to 254. After the XOR, no
        // byte is 0x01 or 0x02, so the delimiter stays unambiguous.
        for (var i = 0; i < encoded.Length; i++) packed[i] = (byte)(encoded[i] ^ XorMask);
        packed[packed.Length - 1] = Delimiter;
        return packed;
    }

    /// <summary>إطار خام من الهاب إلى الحمولة مع إزالة XOR، وتخطّي بايت 0x01 في البداية إن وُجد.</summary>
    public static byte[] Unpack(ReadOnlySpan<byte> frame)
    {
        if (frame.Length == 0) return [];
        var start = frame[0] == 0x01 ? 1 : 0;
        var end = frame.Length;
        for (var i = start; i < frame.Length; i++)
        {
            if (frame[i] == Delimiter) { end = i; break; }
        }
        if (end <= start) return [];
        var cobs = new byte[end - start];
        for (var i = 0; i < cobs.Length; i++) cobs[i] = (byte)(frame[start + i] ^ XorMask);
        return Decode(cobs);
    }

    internal static (int? value, int remaining) DecodeCode(byte code)
    {
        if (code == NoDelimiter) return (null, MaxBlockSize + 1);
        var value = (code - CodeOffset) / MaxBlockSize;
        var remaining = (code - CodeOffset) % MaxBlockSize;
        // A remainder of 0 means a full 84-byte block. For example, code 86 gives 84/84 = 1, which
        // becomes value 0 with 84 remaining.
        if (remaining == 0)
        {
            remaining = MaxBlockSize;
            value--;
        }
        return (value, remaining);
    }
}
