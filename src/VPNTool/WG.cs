/*
 * Drives a WireGuard tunnel through the wireguard.exe command line. The constructor resets the
 * shown state and picks 32- or 64-bit tool paths. init stores the session fields and writes
 * wg0.conf from GetConfig. Conn installs the tunnel service on a background thread and then starts
 * a thread that watches the ring log, and that thread flips status and the view model flags when
 * the log reports startup or shutdown. DisConn uninstalls the service and stops the checkers. init
 * must run before Conn, because the install reads the file that init writes.
 */
using Newtonsoft.Json;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Management;

using System.Windows.Threading;
using ZenteTia.Util;
using ZenteTia.ViewModel;

namespace ZenteTia.VPNTool
{
    public class WG : VPN
    {
        private string _password = "";
        /// <summary>
        /// Connection state: 0 when released, 1 while DisConn runs, 2 once the log reports startup;
        /// SetVpnStatus can also overwrite it directly.
        /// </summary>
        private int status; 

        private string wgexe = "";
        private string wireguardexe = "";
        private string ClientPrivateKey = "";
        private string ClientPublicKey = "";
        private string ServerPublicKey = "";
        private string client_real_ip = "";
        private string config_file = "";
        private string log_file = "";

        /// <summary>
        /// Static, so every instance shares them; each Conn or log check call assigns a new thread
        /// to these fields.
        /// </summary>
        public static Thread conn_thread;
        public static Thread disconn_thread;
        public static Thread wg_log_check_thread;


        /// <summary>
        /// Resets the shown state to not connected and still processing, with zero time and
        /// traffic, then builds tool and file paths under Program Files; the keys and tunnel IP are
        /// kept for GetConfig.
        /// </summary>
        public WG(string _client_real_ip, string _client_private_key, string _client_public_key, string _tunnel_ip, string _server_public_key)
        {
            _password = "";
            status = 0; // 접속연결 풀려있음.
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = true;
            VPNProcessingComment = "VPN 연결 대기중입니다.";
            VPNUseTime = String.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);

            // The 64-bit check picks between the wireguard64 and wireguard32 folders, each holding
            // its own wg.exe and wireguard.exe.
            if (Environment.Is64BitOperatingSystem)
            {
                wgexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\wireguard64\\wg.exe";
                wireguardexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\wireguard64\\wireguard.exe";
            }
            else
            {
                wgexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\wireguard32\\wg.exe";
                wireguardexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\wireguard32\\wireguard.exe";
            }

            // WireGuard names the tunnel after the config file, which is why uninstall_tunnel and
            // ConnClear refer to wg0.
            config_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\wg0.conf";
            log_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\WireGuardLog.bin";
            client_real_ip = _client_real_ip;
            ClientPrivateKey = _client_private_key;
            ClientPublicKey = _client_public_key;
            TunnelIP = _tunnel_ip;
            ServerPublicKey = _server_public_key;
        }

        /// <summary>
        /// Stores the session fields, then writes the config that the install step in Conn reads,
        /// so it must run before Conn; the hotkey is also registered here.
        /// </summary>
        public override void init(string _method, String _conn_id, String _pass, String _server_ip, string _product_name, 
            string _product_type, string _dynamic_product_key, int _is_multi, 
            string _end_date, string speed, ForeginServerInfo fsi)
        {
            _password = _pass;

            Method = _method;
            ConnId = _conn_id;
            // Removes every occurrence of the HostKey followed by '@', e.g. key "H" and id
            // "H@user1" give "user1"; an id without it is kept as is.
            ActualConnId = _conn_id.Replace(Global.HostKey + "@", "");
            ServerIp = _server_ip;
            ProductName = _product_name;
            ProductType = _product_type;
            DynamicProductKey = _dynamic_product_key;
            IsMulti = _is_multi;

            ExpireDate = _end_date;
            Speed = speed;
            FSI = fsi;
            
            string config = GetConfig();
            // ASCII encoding turns any non-ASCII character in the keys or DNS values into '?'.
            File.WriteAllText(config_file, config, Encoding.ASCII);

            RegisterVPNHotKey();
        }

        /// <summary>
        /// Returns the IPv4 interface index of the adapter whose name matches exactly, or -1 when
        /// none does; ConnClear treats only positive values as an existing tunnel.
        /// </summary>
        private static int GetInterfaceId(string name)
        {
            var iface = Array.Find(NetworkInterface.GetAllNetworkInterfaces(),
                                   ni => ni.Name == name);

            return iface != null ? iface.GetIPProperties().GetIPv4Properties().Index : -1;
        }

        /// <summary>
        /// Takes the first gateway of the first adapter that is up and not loopback, in the order
        /// the adapters are listed.
        /// </summary>
        public static string GetDefaultGateway()
        {
            // FirstOrDefault returns null when no adapter has a gateway, and then so does this.
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
                .Select(g => g?.Address)
                .Where(a => a != null)
                .FirstOrDefault()
                ?.ToString();
        }

        /// <summary>
        /// Overwrites the result for each gateway of each adapter, down ones included, so the last
        /// gateway listed wins; with none it returns "".
        /// </summary>
        private static string GetGateway()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            string str_gateway = "";

            foreach (NetworkInterface item in adapters)
            {
                IPInterfaceProperties ipinterface = item.GetIPProperties();
                GatewayIPAddressInformationCollection gateway = ipinterface.GatewayAddresses;
                if (gateway.Count > 0)
                {
                    foreach (GatewayIPAddressInformation gw in gateway)
                    {
                        str_gateway = gw.Address.ToString();
                    }
                }
            }

            return str_gateway;
        }

        /// <summary>
        /// Sets the primary and then the secondary DNS on the EntryName interface through two netsh
        /// runs, each awaited before the next; does nothing unless both values parse as IP
        /// addresses.
        /// </summary>
        private void setDNS(string dns1, string dns2)
        {
            IPAddress parsedDns;
            if (!IPAddress.TryParse(dns1 ?? "", out parsedDns) || !IPAddress.TryParse(dns2 ?? "", out parsedDns))
                return;

            // Quotes are removed so the name stays inside a single quoted netsh argument.
            string entryName = (EntryName ?? "").Replace("\"", "");

            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = "netsh",
                    Arguments = "interface ip set dnsservers " + "\"" + entryName + "\"" + " static " + dns1 + " primary",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                process.Start();
                process.WaitForExit();
            }
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = "netsh",
                    Arguments = "interface ip add dnsservers " + "\"" + entryName + "\"" + " " + dns2 + " index=2",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                process.Start();
                process.WaitForExit();
            }
        }

        public override void ReConn()
        {

        }

        private string GetConfig()
        {
            string config = "";

            config += "[Interface]" + "\n";
            config += "PrivateKey = " + ClientPrivateKey + "\n";
            config += "Address = " + TunnelIP + "/32\n";

            // With CustomDNS off a fixed pair of servers is written; with it on only the non-empty
            // DNS1 and DNS2 are listed, so two empty values give a bare "DNS = " line.
            if (!Global.CONFIG["Option"]["CustomDNS"].ToBool())
                config += "DNS = 168.126.63.1, 202.86.8.100\n";
            else
            {
                string DNS1 = Global.CONFIG["Option"]["DNS1"].ToString();

                string DNS2 = Global.CONFIG["Option"]["DNS2"].ToString();

                var tmpDNSs = new List<string>();

                if (DNS1.Length > 0)
                    tmpDNSs.Add(DNS1);

                if (DNS2.Length > 0)
                    tmpDNSs.Add(DNS2);

                config += "DNS = " + string.Join(", ", tmpDNSs) + "\n";

            }

            config += "\n\n";

            config += "[Peer]" + "\n";
            config += "PublicKey = " + ServerPublicKey + "\n";
            // The two /1 halves together cover the whole IPv4 space, sending all IPv4 traffic
            // through the peer.
            config += "AllowedIPs = 0.0.0.0/1, 128.0.0.0/1\n";
            config += "Endpoint = " + ServerIp + ":9988\n";
            // Keepalive interval in seconds.
            config += "PersistentKeepalive = 5\n";

            return config;
        }

        /// <summary>
        /// Runs wireguard.exe with /installtunnelservice on the config file and blocks the calling
        /// thread until that process exits; Verb runas asks for elevation.
        /// </summary>
        private void install_tunnel()
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = wireguardexe,
                    Arguments = "/installtunnelservice " + "\"" + config_file.Replace("\\", "\\\\") + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                }
            };

            process.Start();
            process.WaitForExit();
            process.Dispose();
        }

        /// <summary>
        /// Removes the tunnel service named wg0 and blocks until the tool exits.
        /// </summary>
        private void uninstall_tunnel()
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = wireguardexe,
                    Arguments = "/uninstalltunnelservice wg0",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                }
            };

            process.Start();
            process.WaitForExit();
            process.Dispose();
        }

        /// <summary>
        /// Starts a background thread that polls the WireGuard ring log about every 300 ms and
        /// reacts to its startup and shutdown messages.
        /// </summary>
        private void wg_log_checker()
        {
            // Thread takes the async lambda as a plain delegate, so the thread itself ends at the
            // first await that does not finish at once, and the loop continues on whichever thread
            // runs the continuation.
            wg_log_check_thread = new Thread(async () =>
            {
                Ringlogger WgRingLogger = new Ringlogger(log_file, "GUI");
                // The cursor goes by ref so each call resumes after the last line already read.
                uint cursor = Ringlogger.CursorAll;

                bool threadsRunning = true;
                // Seconds are scaled to nanoseconds for the logger, e.g. 1,000,000,000 s becomes
                // 1e18 ns, still below the long limit of about 9.2e18.
                Ringlogger.UnixTimestamp ctime = new Ringlogger.UnixTimestamp(DateTimeOffset.Now.ToUnixTimeSeconds() * 1000000000L);

                while (threadsRunning)
                {
                    var lines = WgRingLogger.FollowOverTimeFromCursor(ref cursor, ctime);

                    foreach (var line in lines)
                    {
                        // On startup: marks connected, starts the traffic and time checkers,
                        // reports the tunnel info, then starts the Svpn client.
                        if (line.Contains("Startup complete")) // 연결완료
                        {
                            VPNProcessingComment = "연결되었습니다.";
                            status = 2;
                            Global.mainViewModel.IsVPNConnected = true;
                            Global.log.Information(VPNProcessingComment);
                            IsVPNProcessing = false;
                            TrafficChecker_Start();
                            UseTimeChecker_Start();
                            await Global.manageSocket.SetVPNInfo(ProductType, Method, ConnId, TunnelIP, ServerIp);
                            SvpnClientInit();
                            SvpnProcessStart();
                        }
                        else if (line.Contains("Shutting down")) // 연결 해제.
                        {
                            // On shutdown: marks released, stops the checkers and refreshes user
                            // info; the loop ends after the rest of the current batch and one more
                            // sleep.
                            VPNProcessingComment = "VPN 연결을 끊었습니다.";
                            status = 0;
                            IsVPNProcessing = false;
                            Global.mainViewModel.IsVPNConnected = false;
                            await TrafficChecker_Stop();
                            await UseTimeChecker_Stop();
                            await Global.manageSocket.userInfoUpdate();
                            threadsRunning = false;
                        }
                    }

                    // Sleep throws ThreadInterruptedException when DisConn interrupts the thread
                    // running the loop, and that ends the loop.
                    try
                    {
                        Thread.Sleep(300);
                    }
                    catch
                    {
                        break;
                    }
                }
            })
            {
                IsBackground = true
            };
            wg_log_check_thread.Start();
        }

       

        /// <summary>
        /// Clears any leftover wg0 tunnel on the caller's thread, then installs and starts the log
        /// watcher on a new background thread; the catch only sees failures from ConnClear and the
        /// thread start, not from inside the thread.
        /// </summary>
        public override void Conn()
        {
            try
            {
                ConnClear();
                conn_thread = new Thread(() =>
                {
                    VPNProcessingComment = "VPN을 연결중입니다.";

                    install_tunnel();
                    wg_log_checker();
                })
                {
                    IsBackground = true
                };
                conn_thread.Start();
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
                DisconnectVPNProcess(ex.Message);
            }
        }

        /// <summary>
        /// Marks status 1, stops the Svpn process and uninstalls the tunnel, which blocks until the
        /// tool exits, then stops auto change, the hotkey and the checkers, and waits briefly for
        /// the log thread. Only after the server-side info is cleared does it report released.
        /// </summary>
        public override async Task DisConn()
        {
            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            status = 1; // 해제.
            IsVPNProcessing = true;

            DisconnectSvpnProcess();
            uninstall_tunnel();

            AutoChangeThreadStop();
            UnregisterVPNHotKey();

            await TrafficChecker_Stop();
            await UseTimeChecker_Stop();

            await Task.Run(() =>
            {
                // The log thread gets 100 ms to end on its own before it is interrupted and
                // aborted. It is null when the disconnect comes before the tunnel install ends.
                if (wg_log_check_thread != null && !wg_log_check_thread.Join(100))
                {
                    wg_log_check_thread.Interrupt();
                    wg_log_check_thread.Abort();
                }
            });

            await Global.manageSocket.DelVPNInfo();
            Global.log.Information("VPN 연결해제");

            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0; // 해제
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }

        /// <summary>
        /// Removes a wg0 tunnel left from an earlier run so the install starts with no such tunnel.
        /// </summary>
        public override void ConnClear()
        {

            if (GetInterfaceId("wg0") > 0)
            {
                uninstall_tunnel();
            }
        }

        /// <summary>
        /// Connected only when an adapter whose name contains wg0 and whose description contains
        /// WireGuard Tunnel is up; the first match decides, and no match gives false.
        /// </summary>
        public override bool GetVpnStatus()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            if (adapters.Any(x => x.Name.Contains("wg0") && x.Description.Contains("WireGuard Tunnel")))
            {
                NetworkInterface adapter = adapters.Where(x => x.Name.Contains("wg0") && x.Description.Contains("WireGuard Tunnel")).First();
                return adapter.OperationalStatus == OperationalStatus.Up;
            }
            
            return false;
        }

        public override void SetVpnStatus(int vpn_status)
        {
            status = vpn_status;
        }

        public override string GetTunnelIp()
        {
            return TunnelIP;
        }

    }
}
