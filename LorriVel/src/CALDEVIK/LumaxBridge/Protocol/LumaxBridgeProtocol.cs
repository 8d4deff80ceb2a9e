/*
 * Defines the binary message format sent over a Lumax bridge stream and the codecs for its
 * payloads. Each message is a 20-byte little-endian header followed by the payload. The header
 * holds the magic, version, command, request id and payload length, then four zero bytes.
 * WriteMessageAsync and ReadMessageAsync frame and unframe messages, and ReadMessageAsync rejects
 * a wrong magic, version or length before it allocates. EncodeResponse/DecodeResponse and
 * EncodeFrame/DecodeFrame lay out payload fields in a fixed order through BinaryWriter and
 * BinaryReader, with strings as a UInt16 byte count plus UTF-8 and points as 20-byte BridgePoint20
 * records. Each decoder must read fields in exactly the order its encoder writes them.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace CALDEVIK.LumaxBridge.Protocol;

internal sealed class BridgeDeviceDescriptor
{
    public string Address { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
}

/// <summary>
/// This is the frame payload written by EncodeFrame. ReleaseAtMonotonicMilliseconds is serialized
/// right after ScannerPps, even though it is the last constructor parameter.
/// </summary>
internal readonly record struct BridgeFrameMessage(
    int LaserId,
    string DeviceAddress,
    string DeviceKind,
    int ScannerPps,
    BridgePoint20[] Points,
    long ReleaseAtMonotonicMilliseconds = 0);

internal readonly record struct BridgeResponse(
    bool Success,
    string Message,
    byte[] Payload);

internal static class LumaxBridgeProtocol
{
    internal const uint Magic = 0x42534C41; // "ALSB" in little-endian memory order.
    internal const ushort Version = 3;
    internal const int HeaderSize = 20;
    /// <summary>
    /// 4 MiB (4,194,304 bytes), enforced both when writing and when reading a message, so either
    /// side refuses oversized payloads.
    /// </summary>
    internal const int MaximumPayloadBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Bounds DecodeFrame's count so that count * 20 is at most 200,000 and cannot overflow.
    /// </summary>
    internal const int MaximumPointsPerFrame = 10_000;

    internal static async Task WriteMessageAsync(
        Stream stream,
        BridgeCommand command,
        int requestId,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        // Checked before anything is written, so a rejected payload leaves no partial header on
        // the stream.
        if (payload.Length > MaximumPayloadBytes)
        {
            throw new InvalidDataException($"Bridge payload is too large: {payload.Length} bytes.");
        }

        byte[] header = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4, 2), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6, 2), (ushort)command);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8, 4), requestId);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12, 4), payload.Length);
        // Bytes 16–19 are written as zero, and ReadMessageAsync does not read them.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16, 4), 0);

        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        if (!payload.IsEmpty)
        {
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<(BridgeCommand Command, int RequestId, byte[] Payload)> ReadMessageAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        byte[] header = new byte[HeaderSize];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4, 2));
        // The command is cast without a range check, so any UInt16 value comes back as a
        // BridgeCommand.
        BridgeCommand command = (BridgeCommand)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6, 2));
        int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8, 4));
        int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12, 4));
        if (magic != Magic)
        {
            throw new InvalidDataException("Invalid Lumax bridge message magic.");
        }

        if (version != Version)
        {
            throw new InvalidDataException($"Unsupported Lumax bridge protocol version {version}.");
        }

        // Validated before allocation, so a corrupt header cannot ask for a negative size or an
        // array larger than 4 MiB.
        if (payloadLength < 0 || payloadLength > MaximumPayloadBytes)
        {
            throw new InvalidDataException($"Invalid Lumax bridge payload length {payloadLength}.");
        }

        // A zero length gives an empty array without reading from the stream.
        byte[] payload = new byte[payloadLength];
        if (payloadLength > 0)
        {
            await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        }

        return (command, requestId, payload);
    }

    /// <summary>
    /// Layout: one Boolean byte, the message as a length-prefixed string, an Int32 payload length,
    /// then the payload bytes. DecodeResponse reads them in the same order.
    /// </summary>
    internal static byte[] EncodeResponse(bool success, string message, ReadOnlySpan<byte> payload = default)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(success);
        WriteString(writer, message);
        writer.Write(payload.Length);
        if (!payload.IsEmpty)
        {
            writer.Write(payload);
        }

        return stream.ToArray();
    }

    internal static BridgeResponse DecodeResponse(ReadOnlySpan<byte> payload)
    {
        using MemoryStream stream = new(payload.ToArray(), writable: false);
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);
        bool success = reader.ReadBoolean();
        string message = ReadString(reader);
        int length = reader.ReadInt32();
        // Checking against the bytes left in the buffer ensures that ReadBytes returns exactly
        // length bytes rather than a shorter array.
        if (length < 0 || length > MaximumPayloadBytes || length > stream.Length - stream.Position)
        {
            throw new InvalidDataException("Invalid bridge response payload length.");
        }

        return new BridgeResponse(success, message, reader.ReadBytes(length));
    }

    /// <summary>
    /// Field order is LaserId, DeviceAddress, DeviceKind, ScannerPps,
    /// ReleaseAtMonotonicMilliseconds, point count, then points, and DecodeFrame must match it.
    /// </summary>
    internal static byte[] EncodeFrame(BridgeFrameMessage frame)
    {
        if (frame.Points.Length > MaximumPointsPerFrame)
        {
            throw new InvalidDataException($"A laser frame may contain at most {MaximumPointsPerFrame} points.");
        }

        using MemoryStream stream = new(128 + frame.Points.Length * BridgePoint20.Size);
        using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(frame.LaserId);
        WriteString(writer, frame.DeviceAddress);
        WriteString(writer, frame.DeviceKind);
        writer.Write(frame.ScannerPps);
        writer.Write(frame.ReleaseAtMonotonicMilliseconds);
        writer.Write(frame.Points.Length);
        foreach (BridgePoint20 point in frame.Points)
        {
            point.Write(writer);
        }

        return stream.ToArray();
    }

    internal static BridgeFrameMessage DecodeFrame(ReadOnlySpan<byte> payload)
    {
        using MemoryStream stream = new(payload.ToArray(), writable: false);
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);
        int laserId = reader.ReadInt32();
        string deviceAddress = ReadString(reader);
        string deviceKind = ReadString(reader);
        int scannerPps = reader.ReadInt32();
        long releaseAtMonotonicMilliseconds = reader.ReadInt64();
        int count = reader.ReadInt32();
        if (count < 0 || count > MaximumPointsPerFrame)
        {
            throw new InvalidDataException($"Invalid bridge point count {count}.");
        }

        // Confirms that all points are present before allocating, so a truncated payload fails
        // with one clear exception instead of partway through the loop.
        if (stream.Length - stream.Position < count * BridgePoint20.Size)
        {
            throw new EndOfStreamException("Incomplete laser point payload.");
        }

        BridgePoint20[] points = new BridgePoint20[count];
        for (int index = 0; index < count; index++)
        {
            points[index] = BridgePoint20.Read(reader);
        }

        return new BridgeFrameMessage(laserId, deviceAddress, deviceKind, scannerPps, points, releaseAtMonotonicMilliseconds);
    }

    /// <summary>
    /// A null value is written as an empty string. The prefix is the UTF-8 byte count, not the
    /// character count, and is limited to 65,535 bytes. For example, "é" is written as prefix 2
    /// followed by two bytes.
    /// </summary>
    internal static void WriteString(BinaryWriter writer, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (bytes.Length > ushort.MaxValue)
        {
            throw new InvalidDataException("Bridge string is too long.");
        }

        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    internal static string ReadString(BinaryReader reader)
    {
        int length = reader.ReadUInt16();
        byte[] bytes = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the short read is
        // caught here.
        if (bytes.Length != length)
        {
            throw new EndOfStreamException("Incomplete bridge string.");
        }

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than requested. A zero-byte read means the
    /// other end closed, and that becomes EndOfStreamException.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("The Lumax bridge pipe was closed.");
            }

            offset += read;
        }
    }
}

/// <summary>
/// A fixed 20-byte point made of ten UInt16 fields written in declaration order, so Size must stay
/// equal to ten fields of two bytes each. U1 to U4 default to zero.
/// </summary>
internal readonly struct BridgePoint20
{
    internal const int Size = 20;

    internal BridgePoint20(
        ushort x,
        ushort y,
        ushort r,
        ushort g,
        ushort b,
        ushort i,
        ushort u1 = 0,
        ushort u2 = 0,
        ushort u3 = 0,
        ushort u4 = 0)
    {
        X = x;
        Y = y;
        R = r;
        G = g;
        B = b;
        I = i;
        U1 = u1;
        U2 = u2;
        U3 = u3;
        U4 = u4;
    }

    internal ushort X { get; }
    internal ushort Y { get; }
    internal ushort R { get; }
    internal ushort G { get; }
    internal ushort B { get; }
    internal ushort I { get; }
    internal ushort U1 { get; }
    internal ushort U2 { get; }
    internal ushort U3 { get; }
    internal ushort U4 { get; }

    internal bool IsBlank => R == 0 && G == 0 && B == 0 && I == 0;

    internal void Write(BinaryWriter writer)
    {
        writer.Write(X);
        writer.Write(Y);
        writer.Write(R);
        writer.Write(G);
        writer.Write(B);
        writer.Write(I);
        writer.Write(U1);
        writer.Write(U2);
        writer.Write(U3);
        writer.Write(U4);
    }

    /// <summary>
    /// Arguments are evaluated left to right, so the reads fill X through U4 in the same order that
    /// Write emits them.
    /// </summary>
    internal static BridgePoint20 Read(BinaryReader reader)
    {
        return new BridgePoint20(
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt16());
    }
}
