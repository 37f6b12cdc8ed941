/*
 * Decides whether an accepted IPv4 loopback connection belongs to a given process by reading the
 * system's TCP connection table, which lists the owning process ID for each connection.
 * IsOwnedPeer first rejects input that is not IPv4 loopback on Windows. It then calls
 * GetExtendedTcpTable twice, once to learn the buffer size and once to fill the buffer. It scans
 * the rows for an established connection that runs from the accepted peer to the listener and is
 * owned by the given process. Every failure, including an exception, yields false.
 */
#pragma warning disable CA1416

using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace drariZa;

public sealed class WindowsRdpLoopbackPeerVerifier : IWindowsRdpLoopbackPeerVerifier
{
    private const int AddressFamilyInternet = 2;
    private const uint ErrorInsufficientBuffer = 122;
    private const uint NoError = 0;
    private const uint TcpStateEstablished = 5;
    /// <summary>
    /// Caps the native buffer at 16 MiB, so a larger reported size gives false instead of a huge
    /// allocation.
    /// </summary>
    private const int MaximumTableBytes = 16 * 1024 * 1024;

    private enum TcpTableClass
    {
        OwnerPidAll = 5
    }

    /// <summary>
    /// Sequential layout of six 32-bit fields gives 24-byte rows, which follow a 32-bit row count
    /// at the start of the table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct MibTcpRowOwnerPid
    {
        internal readonly uint State;
        internal readonly uint LocalAddress;
        internal readonly uint LocalPort;
        internal readonly uint RemoteAddress;
        internal readonly uint RemotePort;
        internal readonly uint OwningProcessId;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr tcpTable,
        ref int tableSize,
        [MarshalAs(UnmanagedType.Bool)] bool order,
        int ipVersion,
        TcpTableClass tableClass,
        uint reserved);

    public bool IsOwnedPeer(
        WindowsRdpLoopbackEndpoint listener,
        IPEndPoint acceptedPeer,
        int nativeProcessId)
    {
        if (!OperatingSystem.IsWindows()
            || listener.Address is null
            || listener.Address.AddressFamily != AddressFamily.InterNetwork
            || !IPAddress.IsLoopback(listener.Address)
            || acceptedPeer is null
            || acceptedPeer.Address.AddressFamily != AddressFamily.InterNetwork
            || !IPAddress.IsLoopback(acceptedPeer.Address)
            || acceptedPeer.Port < 1
            || nativeProcessId <= 0)
        {
            return false;
        }

        var size = 0;
        // Called with a null buffer and size 0, the API is expected to report insufficient buffer
        // and write the required size; any other result, or a size too small to hold even the
        // count, ends with false.
        if (GetExtendedTcpTable(
                IntPtr.Zero,
                ref size,
                false,
                AddressFamilyInternet,
                TcpTableClass.OwnerPidAll,
                0) != ErrorInsufficientBuffer
            || size < sizeof(uint)
            || size > MaximumTableBytes)
        {
            return false;
        }

        var buffer = IntPtr.Zero;
        try
        {
            buffer = Marshal.AllocHGlobal(size);
            // The table can grow between the two calls; if it no longer fits, this call does not
            // return NoError and the method gives false.
            if (GetExtendedTcpTable(
                    buffer,
                    ref size,
                    false,
                    AddressFamilyInternet,
                    TcpTableClass.OwnerPidAll,
                    0) != NoError)
            {
                return false;
            }

            var rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
            var count = Marshal.ReadInt32(buffer);
            // Bounds the count by the rows that fit the returned size: with size 4 + 240 and
            // 24-byte rows, at most 10 rows are read, and a count of 11 is rejected.
            var maximumRows = (size - sizeof(uint)) / rowSize;
            if (count < 0 || count > maximumRows)
            {
                return false;
            }

            for (var index = 0; index < count; index++)
            {
                var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(
                    IntPtr.Add(buffer, sizeof(uint) + index * rowSize));
                // The row is seen from the client's side, so its local end must be the accepted
                // peer and its remote end must be the listener.
                if (row.State == TcpStateEstablished
                    && row.OwningProcessId == (uint)nativeProcessId
                    && DecodePort(row.LocalPort) == acceptedPeer.Port
                    && DecodePort(row.RemotePort) == listener.Port
                    && DecodeAddress(row.LocalAddress).Equals(acceptedPeer.Address)
                    && DecodeAddress(row.RemoteAddress).Equals(listener.Address))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    private static IPAddress DecodeAddress(uint address)
        => new((long)address);

    /// <summary>
    /// The port sits in the low 16 bits in network order: 3389 (0x0D3D) is stored as 0x3D0D and
    /// swapped back; the ushort cast keeps ports above 32767 positive.
    /// </summary>
    private static int DecodePort(uint port)
        => (ushort)IPAddress.NetworkToHostOrder((short)(port & 0xffff));
}
