using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace PriroLin.Desktop.Services;

public static class TcpListenerOwner
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table, ref int size, bool sort,
        int family, int tableClass, uint reserved);

    public static bool IsOwnedBy(int port, int processId) =>
        IsOwnedBy(port, processId, allowWildcard: true);

    internal static bool IsOwnedBy(int port, int processId, bool allowWildcard)
    {
        const int ErrorInsufficientBuffer = 122, AfInet = 2, TcpTableOwnerPidListener = 3;
        int size = 0;
        var result = GetExtendedTcpTable(
            IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
        switch (result)
        {
            case 0 or ErrorInsufficientBuffer:
                while (true)
                {
                    var buffer = Marshal.AllocHGlobal(size);
                    try
                    {
                        result = GetExtendedTcpTable(
                            buffer, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
                        // A failed call updates size, and continue still runs finally, so the old
                        // buffer is freed before a larger one is allocated.
                        if (result == ErrorInsufficientBuffer) continue;
                        if (result != 0) throw new Win32Exception((int)result);
                        var count = Marshal.ReadInt32(buffer);
                        for (var i = 0; i < count; i++)
                        {
                            // Each row is 24 bytes after the 4-byte count: state, local address,
                            // local port, remote address, remote port and owning process ID.
                            var row = IntPtr.Add(buffer, 4 + i * 24);
                            var address = new IPAddress(
                                (uint)Marshal.ReadInt32(row, 4));
                            // The port sits in network order in the low 16 bits, so port 8080
                            // reads as 0x901F and is swapped back to 0x1F90.
                            var localPort = (ushort)IPAddress.NetworkToHostOrder(
                                (short)Marshal.ReadInt32(row, 8));
                            var owner = Marshal.ReadInt32(row, 20);
                            if (localPort == port && owner == processId &&
                                (address.Equals(IPAddress.Loopback) ||
                                 allowWildcard && address.Equals(IPAddress.Any)))
                                return true;
                        }

                        return false;
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            default: throw new Win32Exception((int)result);
        }
    }
}
