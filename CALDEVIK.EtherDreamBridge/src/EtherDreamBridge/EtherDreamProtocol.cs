/*
 * Encodes the commands sent to an Ether Dream device and decodes its fixed-size binary replies,
 * all little-endian. Each command byte array starts with a single ASCII letter. SendCommandAsync
 * writes one command, reads exactly one 22-byte response, and accepts only an acknowledgement or a
 * buffer-full reply. ReadInitialResponseAsync reads a response without sending anything. Each
 * response carries a 20-byte status block that ParseStatus splits into fields, and point
 * coordinates arrive unsigned and are shifted to signed values for the wire.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.EtherDreamBridge;

internal static class EtherDreamProtocol
{
    internal const int ControlPort = 7765;
    internal const int BroadcastPort = 7654;
    /// <summary>
    /// StatusSize and ResponseSize set how many bytes the parsers require and how many bytes each
    /// read waits for.
    /// </summary>
    internal const int StatusSize = 20;
    internal const int ResponseSize = 22;
    internal const int BroadcastSize = 36;
    internal const int PointSize = 18;

    /// <summary>
    /// Layout is four single bytes at offsets 0 to 3, four ushorts at 4 to 11, then two uints at 12
    /// to 19; any bytes beyond 20 are ignored.
    /// </summary>
    internal static EtherDreamStatus ParseStatus(ReadOnlySpan<byte> data)
    {
        if (data.Length < StatusSize)
        {
            throw new InvalidDataException("Ether-Dream-Status ist unvollständig.");
        }
        return new EtherDreamStatus(
            data[0],
            data[1],
            data[2],
            data[3],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(10, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(16, 4)));
    }

    /// <summary>
    /// The first byte is the response code, the second the command it answers, and bytes 2 to 21
    /// hold the status.
    /// </summary>
    internal static EtherDreamResponse ParseResponse(ReadOnlySpan<byte> data)
    {
        if (data.Length < ResponseSize)
        {
            throw new InvalidDataException("Ether-Dream-Antwort ist unvollständig.");
        }
        return new EtherDreamResponse(
            data[0],
            data[1],
            ParseStatus(data.Slice(2, StatusSize)));
    }

    internal static byte[] EncodePrepare() => new byte[] { (byte)'p' };
    internal static byte[] EncodeStop() => new byte[] { (byte)'s' };
    internal static byte[] EncodePing() => new byte[] { (byte)'?' };

    /// <summary>
    /// Produces seven bytes: 'b', the low water mark at offsets 1 to 2, and the point rate at 3 to
    /// 6.
    /// </summary>
    internal static byte[] EncodeBegin(ushort lowWaterMark, uint pointRate)
    {
        byte[] command = new byte[7];
        command[0] = (byte)'b';
        BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(1, 2), lowWaterMark);
        BinaryPrimitives.WriteUInt32LittleEndian(command.AsSpan(3, 4), pointRate);
        return command;
    }

    internal static byte[] EncodeData(ReadOnlySpan<BridgePoint20> points)
    {
        // The count field is a ushort, so a frame holds 1 to 65535 points, and an empty span is
        // rejected.
        if (points.Length <= 0 || points.Length > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(points));
        }
        // Three header bytes plus 18 per point, so 100 points give 1803 bytes.
        byte[] command = new byte[3 + points.Length * PointSize];
        command[0] = (byte)'d';
        BinaryPrimitives.WriteUInt16LittleEndian(
            command.AsSpan(1, 2),
            (ushort)points.Length);
        int offset = 3;
        foreach (BridgePoint20 point in points)
        {
            // Each point starts with a zero control word, followed by X and Y as signed values and
            // six ushort channels copied unchanged.
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset, 2), 0);
            BinaryPrimitives.WriteInt16LittleEndian(
                command.AsSpan(offset + 2, 2),
                ToSignedCoordinate(point.X));
            BinaryPrimitives.WriteInt16LittleEndian(
                command.AsSpan(offset + 4, 2),
                ToSignedCoordinate(point.Y));
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset + 6, 2), point.R);
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset + 8, 2), point.G);
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset + 10, 2), point.B);
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset + 12, 2), point.I);
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset + 14, 2), point.U1);
            BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(offset + 16, 2), point.U2);
            offset += PointSize;
        }
        return command;
    }

    internal static async Task<EtherDreamResponse> SendCommandAsync(
        NetworkStream stream,
        byte[] command,
        CancellationToken cancellationToken)
    {
        // Flushing before the read makes sure the command has gone out before waiting for its
        // reply.
        await stream.WriteAsync(command, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        byte[] response = new byte[ResponseSize];
        await ReadExactlyAsync(stream, response, cancellationToken)
            .ConfigureAwait(false);
        EtherDreamResponse parsed = ParseResponse(response);
        // A buffer-full reply is returned rather than thrown, so callers must check IsBufferFull
        // themselves. Any other code becomes an IOException naming both the reply letter and the
        // command letter.
        if (parsed.IsAck || parsed.IsBufferFull)
        {
            return parsed;
        }
        throw new IOException(
            $"Ether Dream meldet '{(char)parsed.ResponseCode}' für Befehl '{(char)command[0]}'.");
    }

    /// <summary>
    /// Reads one response without sending a command and returns it whatever its code is.
    /// </summary>
    internal static async Task<EtherDreamResponse> ReadInitialResponseAsync(
        NetworkStream stream,
        CancellationToken cancellationToken)
    {
        byte[] response = new byte[ResponseSize];
        await ReadExactlyAsync(stream, response, cancellationToken).ConfigureAwait(false);
        return ParseResponse(response);
    }

    private static short ToSignedCoordinate(ushort value)
    {
        // Shifts the unsigned range around the centre: 0x0000 becomes -32768, 0x8000 becomes 0,
        // and 0xFFFF becomes 32767.
        return unchecked((short)(value - 0x8000));
    }

    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // A single ReadAsync may return fewer bytes than asked, so reading repeats until the
        // buffer is full. A read of zero means the peer closed the connection.
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer[offset..], cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException(
                    "Ether-Dream-Verbindung wurde geschlossen.");
            }
            offset += read;
        }
    }
}

/// <summary>Dekodierte Ether-Dream-Statusantwort.</summary>
internal readonly record struct EtherDreamStatus(
    byte Protocol,
    byte LightEngineState,
    byte PlaybackState,
    byte Source,
    ushort LightEngineFlags,
    ushort PlaybackFlags,
    ushort SourceFlags,
    ushort BufferFullness,
    uint PointRate,
    uint PointCount);

/// <summary>
/// Pairs the reply code and the echoed command byte with the device status.
/// </summary>
internal readonly record struct EtherDreamResponse(
    byte ResponseCode,
    byte Command,
    EtherDreamStatus Status)
{
    internal bool IsAck => ResponseCode == (byte)'a';
    internal bool IsBufferFull => ResponseCode == (byte)'F';
}
