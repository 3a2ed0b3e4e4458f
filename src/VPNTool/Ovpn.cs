/*
 * Runs an OpenVPN connection for the VPN base class. init stores the account and product data,
 * writes a client config and registers the hot key. Conn starts openvpn.exe on a background thread
 * with a management interface on a free local port, attaches to it and passes each line to
 * HandleManagementLine. That method answers password and hold prompts and maps state changes onto
 * the view model, the checkers and the management socket. DisConn and ReConn send signals over the
 * same connection, and ConnClear kills the shared process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenteTia.Util;
using ZenteTia.ViewModel;

namespace ZenteTia.VPNTool
{
    /// <summary>
    /// OpenVPN 연결. openvpn.exe를 관리 인터페이스(127.0.0.1의 빈 포트)와 함께 띄우고,
    /// 그 인터페이스로 계정을 넘기고 상태를 받는다.
    /// </summary>
    public class Ovpn : VPN
    {
        private string _password = "";
        /// <summary>
        /// 0 means disconnected, 1 means in progress and 2 means connected, as set below.
        /// </summary>
        private int status;

        private string openvpnexe = "";
        internal string config_file = "";
        // 마지막으로 받은 상태 이름 (CONNECTED 등)
        private string state = "";

        /// <summary>
        /// Set by the connection thread once the management port answers. Send and DisConn use them
        /// from other threads.
        /// </summary>
        private TcpClient management = null;
        private TextWriter management_writer = null;

        // 새 Ovpn의 ConnClear도 이전 연결의 openvpn을 끝낼 수 있게 static으로 둔다.
        private static Process ovpn_process = null;
        /// <summary>
        /// Only the latest thread is kept; each Conn overwrites it.
        /// </summary>
        public static Thread conn_thread;

        public Ovpn()
        {
            _password = "";
            status = 0; // 접속연결 풀려있음.
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = true;
            VPNProcessingComment = "VPN 연결 대기중입니다.";
            VPNUseTime = String.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);

            // TapInstall과 같은 기준으로 64/32비트 폴더를 고른다.
            if (Environment.Is64BitOperatingSystem)
            {
                openvpnexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn64\\openvpn.exe";
            }
            else
            {
                openvpnexe = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn32\\openvpn.exe";
            }

            // init writes the config here, and Conn passes this path to openvpn.
            config_file = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\client.ovpn";
        }

        public override void init(string _method, String _conn_id, String _pass, String _server_ip, string _product_name,
            string _product_type, string _dynamic_product_key, int _is_multi,
            string _end_date, string speed, ForeginServerInfo fsi)
        {
            _password = _pass;

            Method = _method;
            ConnId = _conn_id;
            // Drops the HostKey@ prefix. Example: HostKey@u1 gives u1.
            ActualConnId = _conn_id.Replace(Global.HostKey + "@", "");
            ServerIp = _server_ip;
            ProductName = _product_name;
            ProductType = _product_type;
            DynamicProductKey = _dynamic_product_key;
            IsMulti = _is_multi;

            ExpireDate = _end_date;
            Speed = speed;
            FSI = fsi;

            // Rewritten on every init, so the server and DNS options of the last call apply.
            File.WriteAllText(config_file, GetConfig(), Encoding.ASCII);

            RegisterVPNHotKey();
        }

        private string GetConfig()
        {
            string config = "";

            config += "client\n";
            config += "dev tun\n";
            config += "proto udp\n";
            // The server is reached on UDP port 1194.
            config += "remote " + ServerIp + " 1194\n";
            config += "resolv-retry infinite\n";
            config += "nobind\n";
            config += "persist-key\n";
            config += "persist-tun\n";
            // openvpn 폴더(작업 폴더)의 CA 인증서
            config += "ca ca.crt\n";
            config += "remote-cert-tls server\n";
            // 계정은 관리 인터페이스로 넘긴다 (--management-query-passwords).
            config += "auth-user-pass\n";
            config += "auth-nocache\n";
            // def1 sends all traffic through the tunnel.
            config += "redirect-gateway def1\n";

            // Without CustomDNS, a fixed pair of DNS servers is pushed. With it, DNS1 and DNS2 are
            // each added only if set, so two empty values mean no DNS option at all.
            if (!Global.CONFIG["Option"]["CustomDNS"].ToBool())
            {
                config += "dhcp-option DNS 168.126.63.1\n";
                config += "dhcp-option DNS 202.86.8.100\n";
            }
            else
            {
                string DNS1 = Global.CONFIG["Option"]["DNS1"].ToString();
                string DNS2 = Global.CONFIG["Option"]["DNS2"].ToString();

                if (DNS1 != null && DNS1.Length > 0)
                    config += "dhcp-option DNS " + DNS1 + "\n";
                if (DNS2 != null && DNS2.Length > 0)
                    config += "dhcp-option DNS " + DNS2 + "\n";
            }

            config += "verb 3\n";

            return config;
        }

        // 관리 인터페이스 명령의 인자를 따옴표로 감싼다.
        private static string Quote(string value)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled. Example: a"b becomes "a\"b".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// 관리 인터페이스에서 받은 한 줄을 처리한다. 답할 것은 writer로 보낸다.
        /// </summary>
        internal async Task HandleManagementLine(string line, TextWriter writer)
        {
            // The credentials are asked for because the config has auth-user-pass and openvpn is
            // started with --management-query-passwords. The username and password go out as two
            // separate commands.
            if (line.StartsWith(">PASSWORD:Need 'Auth'"))
            {
                writer.WriteLine("username \"Auth\" " + Quote(ConnId));
                writer.WriteLine("password \"Auth\" " + Quote(_password));
            }
            else if (line.StartsWith(">HOLD:"))
            {
                // --management-hold: 시작할 때와 다시 시작할 때마다 풀어 준다.
                writer.WriteLine("hold release");
            }
            else if (line.StartsWith(">STATE:"))
            {
                // The state name and the local tunnel IP come from OvpnState.
                OvpnState ovpn_state = OvpnState.Parse(line.Substring(">STATE:".Length));
                state = ovpn_state.Name;

                // Every time CONNECTED arrives, including after a SIGUSR1 restart, the view model
                // flips, the checkers start, the VPN info goes to the management socket and the
                // Svpn client starts.
                if (state == "CONNECTED") // 연결완료
                {
                    TunnelIP = ovpn_state.LocalIp;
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
                else if (state == "EXITING") // 연결 해제.
                {
                    // EXITING is openvpn shutting down, either after DisConn or on its own. User
                    // info is refreshed afterwards.
                    VPNProcessingComment = "VPN 연결을 끊었습니다.";
                    status = 0;
                    IsVPNProcessing = false;
                    Global.mainViewModel.IsVPNConnected = false;
                    await TrafficChecker_Stop();
                    await UseTimeChecker_Stop();
                    await Global.manageSocket.userInfoUpdate();
                }
                else
                {
                    // Other states only update the progress text. An unknown state name is shown
                    // as it is.
                    VPNProcessingComment = state switch
                    {
                        "CONNECTING" or "RESOLVE" or "TCP_CONNECT" => "서버에 연결중입니다.",
                        "WAIT" => "서버의 응답을 기다리는 중입니다.",
                        "AUTH" => "인증 중입니다.",
                        "GET_CONFIG" => "서버 설정을 받는 중입니다.",
                        "ASSIGN_IP" => "IP를 할당받는 중입니다.",
                        "ADD_ROUTES" => "경로를 추가하는 중입니다.",
                        "RECONNECTING" => "다시 연결하는 중입니다.",
                        _ => state,
                    };
                }
            }
        }

        public override void Conn()
        {
            try
            {
                // Any openvpn left from an earlier connection is killed first, since ovpn_process
                // is shared by all instances.
                ConnClear();
                // The async lambda runs on this thread only until its first await that does not
                // complete at once. After that, the read loop continues on a thread-pool thread.
                conn_thread = new Thread(async () =>
                {
                    VPNProcessingComment = "VPN을 연결중입니다.";
                    status = 1;

                    try
                    {
                        Global.TapInstall();

                        // The port is free when picked; openvpn binds it afterwards.
                        int port = NetworkUtil.GetFreeTcpPort();
                        // --management-query-passwords makes openvpn ask for credentials over the
                        // port, and --management-hold makes it wait for hold release, so nothing
                        // starts before this client attaches. The runas verb asks for elevation.
                        ovpn_process = Process.Start(new ProcessStartInfo
                        {
                            FileName = openvpnexe,
                            Arguments = "--config \"" + config_file + "\" --management 127.0.0.1 " + port + " --management-query-passwords --management-hold",
                            WorkingDirectory = Path.GetDirectoryName(openvpnexe),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas",
                        });

                        // 관리 포트가 열릴 때까지 10초 동안 다시 시도한다.
                        TcpClient client = null;
                        // Up to 50 tries 200 ms apart, about 10 seconds in all.
                        for (int i = 0; i < 50 && client == null; i++)
                        {
                            try
                            {
                                client = new TcpClient("127.0.0.1", port);
                            }
                            catch (SocketException)
                            {
                                Thread.Sleep(200);
                            }
                        }
                        if (client == null)
                        {
                            VPNProcessingComment = "OpenVPN을 시작하지 못했습니다.";
                            IsVPNProcessing = false;
                            // When the port never answers, the status text reports the failure and
                            // the thread ends.
                            return;
                        }
                        management = client;

                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        // Synchronized because this thread and Send on other threads both write to
                        // it. AutoFlush sends each command at once, and \n is used as the line
                        // end.
                        TextWriter writer = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" });
                        management_writer = writer;

                        // "state on" turns on live >STATE: notifications, which drive
                        // HandleManagementLine.
                        writer.WriteLine("state on");

                        string line;
                        // The loop ends when the management connection closes, for example after
                        // openvpn exits or DisConn closes it.
                        while ((line = reader.ReadLine()) != null)
                        {
                            await HandleManagementLine(line, writer);
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.Information(ex.ToString());
                    }
                })
                {
                    IsBackground = true
                };
                conn_thread.Start();
            }
            catch (Exception)
            {
            }
        }

        // 관리 인터페이스로 명령을 보낸다. 이미 닫혔으면 아무것도 하지 않는다.
        private void Send(string command)
        {
            try
            {
                // Before Conn has attached, management_writer is null and the command is dropped.
                management_writer?.WriteLine(command);
            }
            catch (Exception)
            {
            }
        }

        public override async Task DisConn()
        {
            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            status = 1; // 해제.
            IsVPNProcessing = true;

            // Side services and checkers stop first, then openvpn is asked to exit.
            DisconnectSvpnProcess();
            AutoChangeThreadStop();
            UnregisterVPNHotKey();

            await TrafficChecker_Stop();
            await UseTimeChecker_Stop();

            // Runs on the thread pool, so waiting up to 5 seconds does not block the caller.
            await Task.Run(() =>
            {
                // openvpn에 종료를 알리고 5초 안에 끝나지 않으면 강제로 끝낸다.
                Send("signal SIGTERM");
                ovpn_process?.WaitForExit(5000);
                // ConnClear kills openvpn only if it is still running after the wait.
                ConnClear();
                // Closing the management connection ends the read loop on the Conn thread.
                management?.Close();
            });

            // Clearing state makes GetVpnStatus report false from here on.
            state = "";
            await Global.manageSocket.DelVPNInfo();
            Global.log.Information("VPN 연결해제");

            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0; // 해제
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }

        public override void ConnClear()
        {
            if (ovpn_process != null && !ovpn_process.HasExited)
            {
                ovpn_process.Kill();
                // WaitForExit after Kill ensures the old process is gone before a new start.
                ovpn_process.WaitForExit();
            }
        }

        /// <summary>
        /// 연결 끊기고 openvpn이 터널을 다시 시작한다.
        /// </summary>
        public override void ReConn()
        {
            IsVPNProcessing = true;
            VPNProcessingComment = "연결이 끊어졌습니다. 다시 연결합니다.";
            DisconnectSvpnProcess();
            // SIGUSR1 makes openvpn restart the connection in place. The state lines that follow
            // are handled as on the first start.
            Send("signal SIGUSR1");
        }

        public override bool GetVpnStatus()
        {
            // Connected requires both a last state of CONNECTED and a live openvpn process.
            return state == "CONNECTED" && ovpn_process != null && !ovpn_process.HasExited;
        }

        public override void SetVpnStatus(int vpn_status)
        {
            // Only sets the stored code; nothing is sent to openvpn.
            status = vpn_status;
        }

        public override string GetTunnelIp()
        {
            return TunnelIP;
        }
    }
}
