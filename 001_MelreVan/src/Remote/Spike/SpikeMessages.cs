/*
 * Builds and parses LWP3 hub messages as byte arrays, with the message id in the first byte and
 * multi-byte fields in little-endian order. The builders size each array exactly and write the
 * fields at fixed offsets. The parsers check the length first and then read the fields after the
 * id.
 */
using System.Buffers.Binary;
using System.Text;

namespace MelreVan.Remote.Spike;

/// <summary>
/// Builders and parsers for the LWP3 messages the remote lab needs.
/// </summary>
public static class SpikeMessages
{
    public static byte[] InfoRequest() => new byte[] { (byte)SpikeMessageId.InfoRequest };

    public static HubInfo ParseInfoResponse(ReadOnlySpan<byte> p)
    {
        // 17 bytes is the id plus two bytes and a ushort for each of the two versions, plus four
        // ushort size fields.
        if (p.Length < 17 || p[0] != (byte)SpikeMessageId.InfoResponse)
        {
            throw new InvalidDataException($"Not an InfoResponse (len={p.Length}).");
        }

        // Layout: RPC major, minor and build at 1..4, firmware major, minor and build at 5..8,
        // then packet, message and chunk sizes and the device id as ushorts at 9, 11, 13 and 15.
        return new HubInfo(
            p[1], p[2], BinaryPrimitives.ReadUInt16LittleEndian(p[3..]),
            p[5], p[6], BinaryPrimitives.ReadUInt16LittleEndian(p[7..]),
            BinaryPrimitives.ReadUInt16LittleEndian(p[9..]),
            BinaryPrimitives.ReadUInt16LittleEndian(p[11..]),
            BinaryPrimitives.ReadUInt16LittleEndian(p[13..]),
            BinaryPrimitives.ReadUInt16LittleEndian(p[15..]));
    }

    public static byte[] ClearSlotRequest(byte slot) => new byte[] { (byte)SpikeMessageId.ClearSlotRequest, slot };

    /// <summary>
    /// StartFileUploadRequest: name (up to 31 bytes), ownerId, slot, CRC32.
    /// </summary>
    public static byte[] StartFileUploadRequest(string fileName, byte slot, uint crc)
    {
        var name = Encoding.UTF8.GetBytes(fileName);
        if (name.Length > 31)
        {
            throw new ArgumentException("File name must be 31 bytes or fewer.", nameof(fileName));
        }

        // The layout is id, name bytes with no terminator, owner byte, slot, then the CRC;
        // "program.py" gives a 17-byte message.
        var msg = new byte[1 + name.Length + 1 + 1 + 4];
        msg[0] = (byte)SpikeMessageId.StartFileUploadRequest;
        name.CopyTo(msg, 1);
        msg[1 + name.Length] = 0; // owner id
        msg[2 + name.Length] = slot;
        BinaryPrimitives.WriteUInt32LittleEndian(msg.AsSpan(3 + name.Length), crc);
        return msg;
    }

    /// <summary>
    /// TransferChunkRequest: running CRC as seeded through this chunk, then length-prefixed payload.
    /// </summary>
    public static byte[] TransferChunkRequest(uint runningCrc, ReadOnlySpan<byte> chunk)
    {
        // A 7-byte header holds the id, the CRC at offset 1 and the payload length at offset 5,
        // and the chunk follows.
        var msg = new byte[1 + 4 + 2 + chunk.Length];
        msg[0] = (byte)SpikeMessageId.TransferChunkRequest;
        BinaryPrimitives.WriteUInt32LittleEndian(msg.AsSpan(1), runningCrc);
        BinaryPrimitives.WriteUInt16LittleEndian(msg.AsSpan(5), (ushort)chunk.Length);
        chunk.CopyTo(msg.AsSpan(7));
        return msg;
    }

    /// <summary>StartProgramRequest (stop=false) / TerminateProgramRequest (stop=true).</summary>
    public static byte[] ProgramFlowRequest(bool stop, byte slot) => new byte[] { (byte)SpikeMessageId.ProgramFlowRequest, stop ? (byte)1 : (byte)0, slot };

    public static byte[] DeviceNotificationRequest(ushort intervalMs)
    {
        var msg = new byte[] { (byte)SpikeMessageId.DeviceNotificationRequest, 0x00, 0x00 };
        // The interval goes into bytes 1 and 2.
        BinaryPrimitives.WriteUInt16LittleEndian(msg.AsSpan(1), intervalMs);
        return msg;
    }

    /// <summary>Wraps a length-prefixed payload in a TunnelMessage.</summary>
    public static byte[] TunnelMessage(ReadOnlySpan<byte> payload)
    {
        // A 3-byte header holds the id and the payload length at offset 1.
        var msg = new byte[1 + 2 + payload.Length];
        msg[0] = (byte)SpikeMessageId.TunnelMessage;
        BinaryPrimitives.WriteUInt16LittleEndian(msg.AsSpan(1), (ushort)payload.Length);
        payload.CopyTo(msg.AsSpan(3));
        return msg;
    }

    /// <summary>
    /// Success means a second byte equal to zero; shorter messages count as failure.
    /// </summary>
    public static bool ParseAck(ReadOnlySpan<byte> p) => p.Length >= 2 && p[1] == 0x00;

    /// <summary>
    /// Returns -1 when no status byte is present.
    /// </summary>
    public static int ParseStatus(ReadOnlySpan<byte> p) => p.Length >= 2 ? p[1] : -1;

    /// <summary>Console text follows the message id and ends at the first NUL, if any.</summary>
    public static string ParseConsoleText(ReadOnlySpan<byte> p)
    {
        // A message holding only the id yields empty text.
        if (p.Length <= 1)
        {
            return string.Empty;
        }

        var text = p[1..];
        var end = text.IndexOf((byte)0);
        if (end >= 0)
        {
            text = text[..end];
        }

        // Invalid UTF-8 sequences are decoded as replacement characters rather than throwing.
        return Encoding.UTF8.GetString(text);
    }
}
