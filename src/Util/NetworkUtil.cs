/*
 * Static helpers that find a free loopback TCP port and reverse an IPv4 address's bytes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZenteTia.Util
{
    public static class NetworkUtil
    {
        /// <summary>
        /// Port 0 lets the OS choose. The port is released before returning, so it may be taken
        /// before use.
        /// </summary>
        public static int GetFreeTcpPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();

            try
            {
                return ((IPEndPoint)l.LocalEndpoint).Port;
            }
            finally
            {
                l.Stop();
            }
        }

        public static byte[] IPAddressToBigEndianBytes(string ipAddressString)
        {
            byte[] bytes = IPAddress.Parse(ipAddressString).GetAddressBytes();
            Array.Reverse(bytes);
            return bytes;
        }
    }
}
