/*
 * Reads the system's IPv4 and IPv6 TCP and UDP connection tables through the IP Helper API and
 * turns each native row into a TcpEndpoint or UdpEndpoint record. It can also ask the system to
 * drop an IPv4 TCP connection. Each Get method calls the native function first to learn the
 * buffer size and then to fill an unmanaged buffer, grown and filled again while the table outgrows
 * it. It then walks the rows at fixed byte offsets and frees the buffer in finally. Ports arrive
 * in network byte order and pass through DecodePort, while CloseTcp4 reverses this with
 * HostToNetworkPort before filling MibTcpRow.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TCPViewerPro;

internal static class IpHelperTables
{
    /// <summary>
    /// Family and table-class arguments for the native calls: class 5 asks for all TCP rows with
    /// owning PIDs, class 1 for UDP rows with PIDs.
    /// </summary>
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int UDP_TABLE_OWNER_PID = 1;
    /// <summary>
    /// Expected reply to the size-probing first call, accepted alongside 0.
    /// </summary>
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint SetTcpEntry(ref MibTcpRow row);

    public static IReadOnlyList<TcpEndpoint> GetTcp4()
    {
        var ptr = IntPtr.Zero;
        try
        {
            var size = 0;
            // A null buffer with size 0 makes the call write the needed byte count into size; the
            // true argument asks for a sorted table.
            var result = GetExtendedTcpTable(IntPtr.Zero, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (result != ERROR_INSUFFICIENT_BUFFER && result != 0)
                throw new InvalidOperationException($"GetExtendedTcpTable failed: {result}");

            ptr = Marshal.AllocHGlobal(size);
            // If the table grows between the two calls, the buffer is too small and the call writes
            // the larger size into size, so the buffer grows to it and the call is made again.
            while ((result = GetExtendedTcpTable(ptr, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0)) == ERROR_INSUFFICIENT_BUFFER)
                ptr = Marshal.ReAllocHGlobal(ptr, (IntPtr)size);
            if (result != 0)
                throw new InvalidOperationException($"GetExtendedTcpTable failed: {result}");

            // The buffer starts with a 4-byte row count, followed by the rows packed back to back.
            var count = Marshal.ReadInt32(ptr);
            var entries = new List<TcpEndpoint>(count);
            for (var i = 0; i < count; i++)
            {
                // Each row is six 4-byte fields, 24 bytes: for i = 2 the row starts at 4 + 48 =
                // 52, with state at 52 and pid at 72.
                var offset = 4 + (i * 24);
                var state = Marshal.ReadInt32(ptr, offset);
                // The address is read as a little-endian uint, and GetBytes writes it back in the
                // same memory order, so the network-order bytes reach IPAddress unchanged: C0 A8
                // 01 05 gives 192.168.1.5.
                var localAddr = (uint)Marshal.ReadInt32(ptr, offset + 4);
                var localPort = (uint)Marshal.ReadInt32(ptr, offset + 8);
                var remoteAddr = (uint)Marshal.ReadInt32(ptr, offset + 12);
                var remotePort = (uint)Marshal.ReadInt32(ptr, offset + 16);
                var pid = Marshal.ReadInt32(ptr, offset + 20);

                entries.Add(new TcpEndpoint(
                    new IPAddress(BitConverter.GetBytes(localAddr)),
                    DecodePort(localPort),
                    new IPAddress(BitConverter.GetBytes(remoteAddr)),
                    DecodePort(remotePort),
                    state,
                    pid));
            }

            return entries;
        }
        finally
        {
            // ptr stays zero when a call fails before allocation, so only an allocated buffer is
            // freed.
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }

    public static IReadOnlyList<UdpEndpoint> GetUdp4()
    {
        var ptr = IntPtr.Zero;
        try
        {
            var size = 0;
            var result = GetExtendedUdpTable(IntPtr.Zero, ref size, true, AF_INET, UDP_TABLE_OWNER_PID, 0);
            if (result != ERROR_INSUFFICIENT_BUFFER && result != 0)
                throw new InvalidOperationException($"GetExtendedUdpTable failed: {result}");

            ptr = Marshal.AllocHGlobal(size);
            while ((result = GetExtendedUdpTable(ptr, ref size, true, AF_INET, UDP_TABLE_OWNER_PID, 0)) == ERROR_INSUFFICIENT_BUFFER)
                ptr = Marshal.ReAllocHGlobal(ptr, (IntPtr)size);
            if (result != 0)
                throw new InvalidOperationException($"GetExtendedUdpTable failed: {result}");

            var count = Marshal.ReadInt32(ptr);
            var entries = new List<UdpEndpoint>(count);
            for (var i = 0; i < count; i++)
            {
                // UDP rows hold only address, port and pid, 12 bytes each.
                var offset = 4 + (i * 12);
                var localAddr = (uint)Marshal.ReadInt32(ptr, offset);
                var localPort = (uint)Marshal.ReadInt32(ptr, offset + 4);
                var pid = Marshal.ReadInt32(ptr, offset + 8);

                entries.Add(new UdpEndpoint(new IPAddress(BitConverter.GetBytes(localAddr)), DecodePort(localPort), pid));
            }

            return entries;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }

    public static IReadOnlyList<TcpEndpoint> GetTcp6()
    {
        var ptr = IntPtr.Zero;
        try
        {
            var size = 0;
            var result = GetExtendedTcpTable(IntPtr.Zero, ref size, true, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
            if (result != ERROR_INSUFFICIENT_BUFFER && result != 0)
                throw new InvalidOperationException($"GetExtendedTcpTable IPv6 failed: {result}");

            // A zero size from the probe means there is nothing to read, so no buffer is allocated
            // and finally has nothing to free.
            if (size == 0)
                return Array.Empty<TcpEndpoint>();

            ptr = Marshal.AllocHGlobal(size);
            while ((result = GetExtendedTcpTable(ptr, ref size, true, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0)) == ERROR_INSUFFICIENT_BUFFER)
                ptr = Marshal.ReAllocHGlobal(ptr, (IntPtr)size);
            if (result != 0)
                throw new InvalidOperationException($"GetExtendedTcpTable IPv6 failed: {result}");

            var count = Marshal.ReadInt32(ptr);
            var entries = new List<TcpEndpoint>(count);
            for (var i = 0; i < count; i++)
            {
                // Each 56-byte row holds a 16-byte local address, 4 unread bytes, the local port
                // at 20, the 16-byte remote address at 24, 4 more unread bytes, then the remote
                // port at 44, state at 48 and pid at 52.
                var offset = 4 + (i * 56);
                var localAddrBytes = new byte[16];
                Marshal.Copy(IntPtr.Add(ptr, offset), localAddrBytes, 0, 16);
                var localPort = (uint)Marshal.ReadInt32(ptr, offset + 20);
                var remoteAddrBytes = new byte[16];
                Marshal.Copy(IntPtr.Add(ptr, offset + 24), remoteAddrBytes, 0, 16);
                var remotePort = (uint)Marshal.ReadInt32(ptr, offset + 44);
                var state = Marshal.ReadInt32(ptr, offset + 48);
                var pid = Marshal.ReadInt32(ptr, offset + 52);

                entries.Add(new TcpEndpoint(
                    new IPAddress(localAddrBytes),
                    DecodePort(localPort),
                    new IPAddress(remoteAddrBytes),
                    DecodePort(remotePort),
                    state,
                    pid));
            }

            return entries;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }

    public static IReadOnlyList<UdpEndpoint> GetUdp6()
    {
        var ptr = IntPtr.Zero;
        try
        {
            var size = 0;
            var result = GetExtendedUdpTable(IntPtr.Zero, ref size, true, AF_INET6, UDP_TABLE_OWNER_PID, 0);
            if (result != ERROR_INSUFFICIENT_BUFFER && result != 0)
                throw new InvalidOperationException($"GetExtendedUdpTable IPv6 failed: {result}");

            if (size == 0)
                return Array.Empty<UdpEndpoint>();

            ptr = Marshal.AllocHGlobal(size);
            while ((result = GetExtendedUdpTable(ptr, ref size, true, AF_INET6, UDP_TABLE_OWNER_PID, 0)) == ERROR_INSUFFICIENT_BUFFER)
                ptr = Marshal.ReAllocHGlobal(ptr, (IntPtr)size);
            if (result != 0)
                throw new InvalidOperationException($"GetExtendedUdpTable IPv6 failed: {result}");

            var count = Marshal.ReadInt32(ptr);
            var entries = new List<UdpEndpoint>(count);
            for (var i = 0; i < count; i++)
            {
                // Each 28-byte row holds a 16-byte address, 4 unread bytes, the port at 20 and the
                // pid at 24.
                var offset = 4 + (i * 28);
                var localAddrBytes = new byte[16];
                Marshal.Copy(IntPtr.Add(ptr, offset), localAddrBytes, 0, 16);
                var localPort = (uint)Marshal.ReadInt32(ptr, offset + 20);
                var pid = Marshal.ReadInt32(ptr, offset + 24);

                entries.Add(new UdpEndpoint(new IPAddress(localAddrBytes), DecodePort(localPort), pid));
            }

            return entries;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Returns the raw SetTcpEntry result, 0 on success, without throwing. The four endpoint values
    /// identify the row, and state 12 asks for it to be removed.
    /// </summary>
    public static uint CloseTcp4(IPAddress local, int localPort, IPAddress remote, int remotePort)
    {
        // MibTcpRow stores addresses as 32-bit values, so an IPv6 endpoint cannot be expressed.
        if (local.AddressFamily != AddressFamily.InterNetwork || remote.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("IPv4 addresses are required.");

        // GetAddressBytes gives network-order bytes and ToUInt32 packs them in memory order,
        // matching what GetTcp4 reads.
        var row = new MibTcpRow
        {
            State = 12, // MIB_TCP_STATE_DELETE_TCB
            LocalAddress = BitConverter.ToUInt32(local.GetAddressBytes(), 0),
            LocalPort = HostToNetworkPort(localPort),
            RemoteAddress = BitConverter.ToUInt32(remote.GetAddressBytes(), 0),
            RemotePort = HostToNetworkPort(remotePort),
        };

        return SetTcpEntry(ref row);
    }

    /// <summary>
    /// The short cast keeps 16 bits, and the ushort cast stops the swapped value from
    /// sign-extending into the uint: 443 (0x01BB) becomes 0xBB01 = 47873 on a little-endian
    /// machine.
    /// </summary>
    private static uint HostToNetworkPort(int port) => (ushort)IPAddress.HostToNetworkOrder((short)port);
    /// <summary>
    /// The port sits in the low 16 bits in network order. Masking drops the rest, and swapping
    /// turns 0x5000 into 80. The ushort cast keeps ports above 32767 positive, so 0x50C3 decodes to
    /// 50000.
    /// </summary>
    private static int DecodePort(uint networkOrderPort) => (ushort)IPAddress.NetworkToHostOrder((short)(networkOrderPort & 0xFFFF));

    /// <summary>
    /// Codes 1 to 12 follow the state numbering of the native rows; any other value, such as 0,
    /// yields "UNKNOWN (0)".
    /// </summary>
    public static string TcpStateName(int state) => state switch
    {
        1 => "CLOSED",
        2 => "LISTENING",
        3 => "SYN-SENT",
        4 => "SYN-RECEIVED",
        5 => "ESTABLISHED",
        6 => "FIN-WAIT-1",
        7 => "FIN-WAIT-2",
        8 => "CLOSE-WAIT",
        9 => "CLOSING",
        10 => "LAST-ACK",
        11 => "TIME-WAIT",
        12 => "DELETE-TCB",
        _ => $"UNKNOWN ({state})",
    };

    /// <summary>
    /// Sequential layout gives five 4-byte fields, 20 bytes, in the order the native call reads
    /// them, so reordering fields changes what SetTcpEntry sees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRow
    {
        public int State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
    }

    /// <summary>
    /// Ports here are already in host order, and State keeps the raw numeric code for TcpStateName.
    /// </summary>
    internal sealed record TcpEndpoint(
        IPAddress LocalAddress,
        int LocalPort,
        IPAddress RemoteAddress,
        int RemotePort,
        int State,
        int Pid);

    /// <summary>
    /// A UDP row has no remote end or state, so only the local endpoint and owning pid are kept.
    /// </summary>
    internal sealed record UdpEndpoint(
        IPAddress LocalAddress,
        int LocalPort,
        int Pid);
}
