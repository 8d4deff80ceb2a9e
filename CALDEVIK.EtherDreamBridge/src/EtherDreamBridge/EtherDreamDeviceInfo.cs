/*
 * Holds what an Ether Dream reports in its broadcast packet: Parse reads the MAC address, hardware
 * and software revisions, buffer capacity and maximum point rate. ToDescriptor turns these into
 * the bridge's device descriptor, with the MAC address serving as both the name suffix and the
 * serial.
 */
using System.Buffers.Binary;
using System.Net;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.EtherDreamBridge;

internal sealed record EtherDreamDeviceInfo(
    string Address,
    IPAddress IpAddress,
    string MacAddress,
    ushort HardwareRevision,
    ushort SoftwareRevision,
    ushort BufferCapacity,
    uint MaximumPointRate)
{
    internal BridgeDeviceDescriptor ToDescriptor() => new()
    {
        Address = Address,
        Name = "Ether Dream " + MacAddress,
        Kind = "Ether Dream",
        Firmware = $"HW {HardwareRevision} · FW {SoftwareRevision}",
        Serial = MacAddress
    };

    internal static EtherDreamDeviceInfo Parse(ReadOnlySpan<byte> packet, IPAddress sourceAddress)
    {
        if (packet.Length < EtherDreamProtocol.BroadcastSize) throw new InvalidDataException("Ether-Dream-Broadcast ist unvollständig.");
        // The MAC address is the first six bytes, written as uppercase hex pairs joined by colons.
        string mac = string.Join(":", packet[..6].ToArray().Select(value => value.ToString("X2")));
        // Revisions, buffer capacity and maximum rate are little-endian fields at offsets 6, 8, 10
        // and 12.
        ushort hardware = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(6, 2));
        ushort software = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(8, 2));
        ushort bufferCapacity = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(10, 2));
        uint maximumPointRate = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(12, 4));
        // A capacity or rate reported as zero is replaced by 1800 points or 100000 pps, so later
        // buffer and rate limits have a usable value.
        return new EtherDreamDeviceInfo($"etherdream:{sourceAddress}", sourceAddress, mac, hardware, software, bufferCapacity == 0 ? (ushort)1800 : bufferCapacity, maximumPointRate == 0 ? 100000 : maximumPointRate);
    }
}
