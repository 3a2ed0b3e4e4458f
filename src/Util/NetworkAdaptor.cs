/*
 * Plain data holder for one network adapter: its name, description, MAC address and interface
 * index, plus its primary IP address, subnet mask and gateway.
 */
using System.Net;

namespace ZenteTia.Util
{
    public class NetworkAdaptor
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string MACAddress { get; set; }
        public int InterfaceIndex { get; set; }
        public IPAddress PrimaryIpAddress { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress PrimaryGateway { get; set; }
    }
}
