/*
 * Reads and edits the Windows IPv4 routing table through the IP Helper API. GetRows copies the
 * whole table into managed rows. RouteExists and GetRouteEntry filter those rows, DeleteRoute
 * deletes each row matching a destination and mask, and CreateRoute builds a new row from the
 * interface's default route. ToDword turns address strings into values that compare directly with
 * the table fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace ZenteTia.Util
{
    /// <summary>
    /// 윈도우 IPv4 라우팅 테이블 (iphlpapi.dll). 주소는 네트워크 바이트 순서의 DWORD로 주고받는다.
    /// </summary>
    public static class Ip4RouteTable
    {
        /// <summary>
        /// Field order and sizes must match the native row, since rows are read by pointer offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public uint dwForwardMetric1;
            public uint dwForwardMetric2;
            public uint dwForwardMetric3;
            public uint dwForwardMetric4;
            public uint dwForwardMetric5;
        }

        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Values for an indirect route (the next hop is a gateway) and a statically managed route,
        /// used for new rows.
        /// </summary>
        private const uint MIB_IPROUTE_TYPE_INDIRECT = 4;
        private const uint MIB_IPPROTO_NETMGMT = 3;

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        [DllImport("iphlpapi.dll")]
        private static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        private static List<MIB_IPFORWARDROW> GetRows()
        {
            var rows = new List<MIB_IPFORWARDROW>();
            int size = 0;
            // The first call passes no buffer and only asks for the size. Any result other than
            // ERROR_INSUFFICIENT_BUFFER returns an empty list.
            if (GetIpForwardTable(IntPtr.Zero, ref size, true) != ERROR_INSUFFICIENT_BUFFER)
            {
                return rows;
            }

            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // If this second call fails, for example because the table grew between the calls,
                // the list stays empty.
                if (GetIpForwardTable(buffer, ref size, true) == 0)
                {
                    // 앞 4바이트가 항목 수, 그 뒤에 MIB_IPFORWARDROW가 이어진다.
                    int count = Marshal.ReadInt32(buffer);
                    int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
                    for (int i = 0; i < count; i++)
                    {
                        // Rows start after the 4-byte count. Example: with rowSize 56, row 2 is at
                        // offset 4 + 2 * 56 = 116.
                        rows.Add((MIB_IPFORWARDROW)Marshal.PtrToStructure(IntPtr.Add(buffer, 4 + i * rowSize), typeof(MIB_IPFORWARDROW)));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return rows;
        }

        private static uint ToDword(string ip)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        }

        public static bool RouteExists(string ip)
        {
            uint dest = ToDword(ip);
            // Matches on destination only, with any mask or interface.
            return GetRows().Any(r => r.dwForwardDest == dest);
        }

        public static List<Ip4RouteEntry> GetRouteEntry(string destination, string mask)
        {
            uint dest = ToDword(destination);
            uint m = ToDword(mask);
            return GetRows()
                .Where(r => r.dwForwardDest == dest && r.dwForwardMask == m)
                .Select(r => new Ip4RouteEntry
                {
                    DestinationIP = new IPAddress(r.dwForwardDest),
                    SubnetMask = new IPAddress(r.dwForwardMask),
                    GatewayIP = new IPAddress(r.dwForwardNextHop),
                    InterfaceIndex = (int)r.dwForwardIfIndex,
                    ForwardType = (int)r.dwForwardType,
                    ForwardProtocol = (int)r.dwForwardProto,
                    ForwardAge = (int)r.dwForwardAge,
                    Metric = (int)r.dwForwardMetric1
                })
                .ToList();
        }

        /// <summary>
        /// 게이트웨이는 그 인터페이스의 기본 경로(0.0.0.0/0)의 것을 쓴다. Vista 이후로는 metric이
        /// 인터페이스 metric 이상이어야 하므로, 기본 경로의 metric에 더해 넣는다.
        /// </summary>
        public static void CreateRoute(string destination, string mask, int interfaceIndex, int metric)
        {
            var defaultRoute = GetRows().FirstOrDefault(r => r.dwForwardDest == 0 && r.dwForwardMask == 0 && r.dwForwardIfIndex == (uint)interfaceIndex);

            var row = new MIB_IPFORWARDROW
            {
                dwForwardDest = ToDword(destination),
                dwForwardMask = ToDword(mask),
                dwForwardNextHop = defaultRoute.dwForwardNextHop,
                dwForwardIfIndex = (uint)interfaceIndex,
                dwForwardType = MIB_IPROUTE_TYPE_INDIRECT,
                dwForwardProto = MIB_IPPROTO_NETMGMT,
                dwForwardMetric1 = defaultRoute.dwForwardMetric1 + (uint)metric,
                dwForwardMetric2 = uint.MaxValue,
                dwForwardMetric3 = uint.MaxValue,
                dwForwardMetric4 = uint.MaxValue,
                dwForwardMetric5 = uint.MaxValue
            };
            CreateIpForwardEntry(ref row);
        }

        public static void DeleteRoute(string destination, string mask)
        {
            uint dest = ToDword(destination);
            uint m = ToDword(mask);
            foreach (var r in GetRows().Where(r => r.dwForwardDest == dest && r.dwForwardMask == m))
            {
                // A copy is needed because the foreach variable cannot be passed by ref.
                var row = r;
                DeleteIpForwardEntry(ref row);
            }
        }
    }
}
