/*
 * Exercises the VPN classes without a real tunnel: OvpnState parses OpenVPN state lines, WG writes
 * its config file and disconnects, Ovpn answers management lines and moves between connected and
 * disconnected, RasVpn's reconnect ends in a disconnect when the dial fails, and the use-time
 * counter ticks and stops. The constructor makes the shared mainViewModel and log, and sets the
 * hotkey and DNS options to fixed values. Private fields are set by reflection so that files and
 * programs point into the temp folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Serilog;
using Xunit;
using ZenteTia.ViewModel;
using ZenteTia.VPNTool;

namespace ZenteTia.Tests
{
    [Collection("Global")]
    public class VpnTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public VpnTests()
        {
            Directory.CreateDirectory(dir);
            // The VPN constructors set Global.mainViewModel.IsVPNConnected; the connected step logs
            Global.mainViewModel ??= (MainViewModel)FormatterServices.GetUninitializedObject(typeof(MainViewModel));
            Global.log ??= new LoggerConfiguration().CreateLogger();
            // Fixed starting options; the WireGuard test overrides CustomDNS for each case.
            Global.CONFIG["Option"]["UseIpChangeHotKey"] = false;
            Global.CONFIG["Option"]["CustomDNS"] = false;
        }

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void OvpnState_ParsesStateLine_ShortLineThrows()
        {
            // The first field is Unix seconds; 1700000000 is 2023-11-14 22:13:20 UTC, then name,
            // description, local IP and remote IP.
            var s = OvpnState.Parse("1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.5,1194,,");
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), s.Time);
            Assert.Equal(("CONNECTED", "SUCCESS", "10.8.0.6", "203.0.113.5"), (s.Name, s.Description, s.LocalIp, s.RemoteIp));
            // A line with only two fields throws instead of giving a partly filled state.
            Assert.Throws<IndexOutOfRangeException>(() => OvpnState.Parse("1700000000,WAIT"));
        }

        [Theory]
        [InlineData(false, "DNS = 168.126.63.1, 202.86.8.100\n")]
        [InlineData(true, "DNS = 1.1.1.1, 8.8.8.8\n")]
        public void WgInit_WritesConfigWithDns(bool customDns, string dnsLine)
        {
            Global.CONFIG["Option"]["CustomDNS"] = customDns;
            Global.CONFIG["Option"]["DNS1"] = "1.1.1.1";
            Global.CONFIG["Option"]["DNS2"] = "8.8.8.8";
            var wg = new WG("198.51.100.9", "cpriv", "cpub", "10.9.0.2", "spub");
            string file = Path.Combine(dir, "wg0.conf");
            // The private config path is moved into the temp folder so the test can read the file
            // that is written.
            typeof(WG).GetField("config_file", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wg, file);

            wg.init("WireGuard", "ZENTETIA@u1", "pw", "203.0.113.5", "p", "static", "", 0, "2030-01-01", "100M", null);

            string conf = File.ReadAllText(file);
            // The tunnel IP gets a /32 suffix, and the DNS line is the case's default or custom
            // pair.
            Assert.Contains("PrivateKey = cpriv\nAddress = 10.9.0.2/32\n" + dnsLine, conf);
            Assert.Contains("PublicKey = spub\n", conf);
            // The endpoint uses init's server address with port 9988.
            Assert.Contains("Endpoint = 203.0.113.5:9988\n", conf);
        }

        [Fact]
        public async Task WgDisConn_BeforeLogCheckerStarts_StillDisconnects()
        {
            var wg = new WG("198.51.100.9", "cpriv", "cpub", "10.9.0.2", "spub");
            // wireguard.exe stands in as a program that exits at once
            typeof(WG).GetField("wireguardexe", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wg, "/bin/true");
            // No log checker thread has started, and DisConn must still finish.
            WG.wg_log_check_thread = null;

            await wg.DisConn();
            Assert.Equal("VPN 연결을 끊었습니다.", wg.VPNProcessingComment);
            Assert.False(wg.IsVPNProcessing);
        }

        [Fact]
        public async Task Ovpn_AnswersManagement_ConnectsAndDisconnects()
        {
            var vpn = new Ovpn { config_file = Path.Combine(dir, "client.ovpn") };
            // The password holds a quote to check how it is escaped in the management reply.
            vpn.init("OpenVPN", "ZENTETIA@u1", "p\"w", "203.0.113.5", "p", "static", "", 0, "2030-01-01", "100M", null);
            Assert.Contains("remote 203.0.113.5 1194\n", File.ReadAllText(vpn.config_file));

            // "\n" line endings make the expected replies match byte for byte.
            var w = new StringWriter { NewLine = "\n" };
            await vpn.HandleManagementLine(">HOLD:Waiting for hold release:0", w);
            await vpn.HandleManagementLine(">PASSWORD:Need 'Auth' username/password", w);
            // HOLD is answered with "hold release" and PASSWORD with username and password, the
            // quote escaped as \".
            Assert.Equal("hold release\nusername \"Auth\" \"ZENTETIA@u1\"\npassword \"Auth\" \"p\\\"w\"\n", w.ToString());

            await vpn.HandleManagementLine(">STATE:1700000000,WAIT,,,,,,", w);
            Assert.Equal("서버의 응답을 기다리는 중입니다.", vpn.VPNProcessingComment);

            // SvpnConnect.dll (IP switching) is absent here, so the last part of the connected step throws
            try { await vpn.HandleManagementLine(">STATE:1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.5,1194,,", w); }
            catch (DllNotFoundException) { }
            // The tunnel IP is the local IP field of the CONNECTED line.
            Assert.Equal("10.8.0.6", vpn.TunnelIP);
            Assert.True(Global.mainViewModel.IsVPNConnected);
            Assert.False(vpn.IsVPNProcessing);
            // No openvpn process is running, so the status check reports false even after
            // CONNECTED.
            Assert.False(vpn.GetVpnStatus()); // no openvpn process

            await vpn.DisConn();
            Assert.False(Global.mainViewModel.IsVPNConnected);
            Assert.Equal("VPN 연결을 끊었습니다.", vpn.VPNProcessingComment);
        }

        [Fact]
        public async Task RasReconnect_FailedDial_NoLongerReportsConnected()
        {
            var vpn = new RasVpn { phoneBookPath = Path.Combine(dir, "t.pbk") };
            Global.vpn = vpn;
            vpn.init("PPTP", "ZENTETIA@u1", "pw", "203.0.113.5", "p", "static", "", 0, "2030-01-01", "100M", null);

            // The stand-in's dial always fails, so the reconnect ends in a disconnect
            vpn.ReConn();
            for (int i = 0; i < 100 && vpn.VPNProcessingComment != "VPN 연결을 끊었습니다."; i++) await Task.Delay(50);
            Assert.Equal("VPN 연결을 끊었습니다.", vpn.VPNProcessingComment);
            Assert.False(vpn.GetVpnStatus());
        }

        [Fact]
        public async Task UseTimeChecker_CountsSeconds_StopEndsIt()
        {
            var vpn = new Ovpn();
            vpn.UseTimeChecker_Start();
            // The counter shows hh:mm:ss; the loop polls every 50 ms for up to 3 s until one
            // second has been counted.
            for (int i = 0; i < 60 && vpn.VPNUseTime != "00:00:01"; i++) await Task.Delay(50);
            Assert.Equal("00:00:01", vpn.VPNUseTime);

            await vpn.UseTimeChecker_Stop();
            vpn.VPNUseTime = "-";
            // After Stop, 1.2 s is longer than one tick, so a running counter would have replaced
            // "-".
            await Task.Delay(1200);
            Assert.Equal("-", vpn.VPNUseTime);
        }
    }
}
