/*
 * Defines the binary format spoken over the bridge pipe and the types carried in it. Each message
 * is a 20-byte little-endian header followed by the payload. Responses and laser frames are
 * payloads built with BinaryWriter, whose integers are little-endian, and each string is a UInt16
 * byte count followed by UTF-8 bytes. BridgeServer reads requests with ReadMessageAsync and
 * decodes frames with DecodeFrame. It answers with EncodeResponse wrapped by WriteMessageAsync,
 * and each Encode/Decode pair must keep the same field order.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace CALDEVIK.LumaxBridge.Protocol;

/// <summary>
/// Sent to clients as JSON in scan replies; every property defaults to an empty string rather than
/// null.
/// </summary>
internal sealed class BridgeDeviceDescriptor
{
    public string Address { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
}

/// <summary>
/// Parameter order differs from the wire order, where ReleaseAtMonotonicMilliseconds comes right
/// after ScannerPps and before the point count.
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
    internal const uint Magic = 0x42534C41; // Little-endian.
    internal const ushort Version = 3;
    internal const int HeaderSize = 20;
    /// <summary>
    /// 4 MiB, applied both to the message payload and to the body inside a response.
    /// </summary>
    internal const int MaximumPayloadBytes = 4 * 1024 * 1024;
    /// <summary>
    /// At 20 bytes per point this caps point data at 200,000 bytes, well inside the payload limit.
    /// </summary>
    internal const int MaximumPointsPerFrame = 10_000;

    internal static async Task WriteMessageAsync(
        Stream stream,
        BridgeCommand command,
        int requestId,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        if (payload.Length > MaximumPayloadBytes)
        {
            throw new InvalidDataException($"Bridge payload is too large: {payload.Length} bytes.");
        }

        // Layout: bytes 0-3 magic, 4-5 version, 6-7 command, 8-11 request id, 12-15 payload
        // length, 16-19 always zero and never checked by the reader.
        byte[] header = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4, 2), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6, 2), (ushort)command);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8, 4), requestId);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12, 4), payload.Length);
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
        // Every check below runs before the payload buffer is allocated, so a corrupt length field
        // can never cause more than a 4 MiB allocation.
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4, 2));
        // Any 16-bit value is cast, including ones with no named BridgeCommand; BridgeServer
        // answers those through its default case.
        var command = (BridgeCommand)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6, 2));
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

        if (payloadLength is < 0 or > MaximumPayloadBytes)
        {
            throw new InvalidDataException($"Invalid Lumax bridge payload length {payloadLength}.");
        }

        byte[] payload = new byte[payloadLength];
        if (payloadLength > 0)
        {
            await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        }

        return (command, requestId, payload);
    }

    internal static byte[] EncodeResponse(bool success, string message, ReadOnlySpan<byte> payload = default)
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
        {
            // Layout is one bool byte, the message string, an Int32 body length, then the body;
            // success with "OK" and no body gives 1 + 2 + 2 + 4 = 9 bytes.
            writer.Write(success);
            WriteString(writer, message);
            writer.Write(payload.Length);
            if (!payload.IsEmpty)
            {
                writer.Write(payload);
            }
        }

        return memory.ToArray();
    }

    internal static BridgeResponse DecodeResponse(ReadOnlySpan<byte> payload)
    {
        using var memory = new MemoryStream(payload.ToArray(), writable: false);
        using var reader = new BinaryReader(memory, Encoding.UTF8, leaveOpen: false);
        bool success = reader.ReadBoolean();
        string message = ReadString(reader);
        int bodyLength = reader.ReadInt32();
        // Comparing with the bytes left keeps ReadBytes from quietly returning a short body.
        if (bodyLength < 0 || bodyLength > MaximumPayloadBytes || bodyLength > memory.Length - memory.Position)
        {
            throw new InvalidDataException("Invalid bridge response payload length.");
        }

        return new BridgeResponse(success, message, reader.ReadBytes(bodyLength));
    }

    internal static byte[] EncodeFrame(BridgeFrameMessage frame)
    {
        if (frame.Points.Length > MaximumPointsPerFrame)
        {
            throw new InvalidDataException($"A laser frame may contain at most {MaximumPointsPerFrame} points.");
        }

        // Initial capacity is 128 bytes for fields and strings plus 20 per point, e.g. 1,000
        // points gives 20,128; longer strings just make the stream grow.
        using var memory = new MemoryStream(128 + frame.Points.Length * BridgePoint20.Size);
        using (var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
        {
            // Wire order is Int32 laser id, address, kind, Int32 points per second, Int64 release
            // time, Int32 point count, then the points; DecodeFrame reads in this same order.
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
        }

        return memory.ToArray();
    }

    internal static BridgeFrameMessage DecodeFrame(ReadOnlySpan<byte> payload)
    {
        using var memory = new MemoryStream(payload.ToArray(), writable: false);
        using var reader = new BinaryReader(memory, Encoding.UTF8, leaveOpen: false);
        int laserId = reader.ReadInt32();
        string address = ReadString(reader);
        string kind = ReadString(reader);
        int scannerPps = reader.ReadInt32();
        long releaseAt = reader.ReadInt64();
        int count = reader.ReadInt32();
        // Bounding count first also keeps count * 20 at no more than 200,000, so the length check
        // below cannot overflow.
        if (count is < 0 or > MaximumPointsPerFrame)
        {
            throw new InvalidDataException($"Invalid bridge point count {count}.");
        }

        // Rejects a truncated point array before the loop starts; bytes after the last point are
        // ignored.
        if (memory.Length - memory.Position < count * BridgePoint20.Size)
        {
            throw new EndOfStreamException("Incomplete laser point payload.");
        }

        var points = new BridgePoint20[count];
        for (int index = 0; index < count; index++)
        {
            points[index] = BridgePoint20.Read(reader);
        }

        return new BridgeFrameMessage(laserId, address, kind, scannerPps, points, releaseAt);
    }

    internal static void WriteString(BinaryWriter writer, string value)
    {
        // Null is sent as an empty string; the limit counts UTF-8 bytes, not characters, so
        // multibyte text reaches it sooner.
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
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length is
        // compared explicitly.
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw new EndOfStreamException("Incomplete bridge string.");
        }

        return Encoding.UTF8.GetString(bytes);
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int offset = 0;
        // One ReadAsync may return fewer bytes than asked, so reading loops until the buffer is
        // full; a zero count means the peer closed the pipe, which BridgeServer treats as a normal
        // disconnect.
        while (offset < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer[offset..], cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                throw new EndOfStreamException("The Lumax bridge pipe was closed.");
            }

            offset += count;
        }
    }
}

/// <summary>
/// Ten 16-bit fields make 20 bytes on the wire, written in declaration order; Size must stay equal
/// to what Write emits.
/// </summary>
internal readonly struct BridgePoint20
{
    internal const int Size = 20;

    internal BridgePoint20(ushort x, ushort y, ushort r, ushort g, ushort b, ushort i, ushort u1 = 0, ushort u2 = 0, ushort u3 = 0, ushort u4 = 0)
    {
        X = x; Y = y; R = r; G = g; B = b; I = i; U1 = u1; U2 = u2; U3 = u3; U4 = u4;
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
    /// <summary>
    /// Looks only at R, G, B and I; position and U1-U4 do not matter.
    /// </summary>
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

    internal static BridgePoint20 Read(BinaryReader reader)
        => new(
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
