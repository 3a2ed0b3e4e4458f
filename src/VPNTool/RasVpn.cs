/*
 * Drives a Windows RAS VPN link through DotRas for the PPTP, L2TP/IPSec and IKEv2 methods and
 * mirrors its progress in bound view-model properties. init stores account and server data. Conn
 * rebuilds a one-entry phonebook and dials on a background thread. Its DialCompleted handler
 * either reports the failure or, once a tunnel address exists, registers the session and starts
 * the checkers and client process. ReConn and DisConn tear the link down by hanging up the active
 * RAS connection found by EntryName, and the current RasDialer is only swapped or taken under
 * _rasLock.
 */
using DotRas;
using Serilog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ZenteTia.ViewModel;
using ZenteTia.VPNTool;
using System.IO;
using System.Net;

namespace ZenteTia.VPNTool
{
    public class RasVpn : VPN
    {
        private string _password = "";

        /// <summary>
        /// Set to 1 while connecting or disconnecting and back to 0 when a disconnect or a
        /// timed-out first dial ends; SetVpnStatus can overwrite it.
        /// </summary>
        int status = 0;

        /// <summary>
        /// True from the start of ReConn until the dial that follows it completes or fails; while
        /// set, GetVpnStatus reports the link as up.
        /// </summary>
        private bool isReconn;

        /// <summary>
        /// The dialer of the latest Conn; Conn replaces it and DisConn detaches it, both under
        /// _rasLock.
        /// </summary>
        public RasDialer rasDialer;

        /// <summary>
        /// Guards rasDialer and the phonebook file so that Conn's thread and DisConn/ReConn see one
        /// consistent dialer.
        /// </summary>
        private readonly object _rasLock = new object();

        /// <summary>
        /// Starts in the "waiting" processing state with time "00:00:00" and zero upload and
        /// download traffic, and clears the global connected flag.
        /// </summary>
        public RasVpn()
        {
            _password = "";
            status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            this.IsVPNProcessing = true;
            this.IsVPNDisconnecting = false;

            this.VPNProcessingComment = "VPN 연결 대기중입니다.";
            this.VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            this.VPNUploadTraffic = Global.HumanReadableTraffic(0);
            this.VPNDownloadTraffic = Global.HumanReadableTraffic(0);
        }

        public override void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name, string _product_type, string _dynamic_product_key, int _is_multi, string _end_date, string speed = "", ForeginServerInfo fsi = null)
        {
            _password = _pass;
            this.Method = _method;
            this.ConnId = _conn_id;
            // A ConnId such as HostKey + "@name" yields "name"; Replace removes every occurrence,
            // and an id without that prefix is kept whole.
            this.ActualConnId = _conn_id.Replace(Global.HostKey + "@", "");
            this.ServerIp = _server_ip;
            this.ProductName = _product_name;
            this.ProductType = _product_type;
            this.DynamicProductKey = _dynamic_product_key;
            this.IsMulti = _is_multi;
            this.ExpireDate = _end_date;
            this.Speed = speed;
            this.FSI = fsi;
            this.isReconn = false;
            // The hot key is registered on every init; DisConn unregisters it.
            this.RegisterVPNHotKey();
        }


        /// <summary>
        /// Maps a RasConnectionState to a status text; any other object, or a state without a case,
        /// gives an empty string, which the StateChanged handler treats as "leave the comment
        /// unchanged".
        /// </summary>
        private string getStateMessage(object state)
        {
            string message = "";
            if (state is RasConnectionState)
            {
                RasConnectionState rasState = (RasConnectionState)state;

                switch (rasState)
                {
                    case RasConnectionState.OpenPort:
                        message = "통신 포트가 열리려고 합니다.";
                        break;
                    case RasConnectionState.PortOpened:
                        message = "통신 포트가 성공적으로 열렸습니다.";
                        break;
                    case RasConnectionState.ConnectDevice:
                        message = "장치를 연결 합니다.";
                        break;
                    case RasConnectionState.DeviceConnected:
                        message = "장치가 성공적으로 연결되었습니다.";
                        break;
                    case RasConnectionState.AllDevicesConnected:
                        message = "장치 체인 내의 모든 장치가 연결되었으며 물리적 연결이 수립되었습니다.";
                        break;
                    case RasConnectionState.Authenticate:
                        message = "인증 프로세스가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.AuthNotify:
                        message = "인증 이벤트가 발생했습니다.";
                        break;
                    case RasConnectionState.AuthRetry:
                        message = "클라이언트가 추가 인증 시도를 요청했습니다.";
                        break;
                    case RasConnectionState.AuthCallback:
                        message = "원격 액세스 서버가 콜백 번호를 요청했습니다.";
                        break;
                    case RasConnectionState.AuthChangePassword:
                        message = "클라이언트가 계정의 암호를 변경하도록 요청했습니다.";
                        break;
                    case RasConnectionState.AuthProject:
                        message = "프로젝션 단계가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.AuthLinkSpeed:
                        message = "링크 속도 계산 단계가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.AuthAck:
                        message = "인증 요청이 확인 중입니다.";
                        break;
                    case RasConnectionState.ReAuthenticate:
                        message = "콜백 이후 인증 단계가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.Authenticated:
                        message = "클라이언트가 성공적으로 인증을 완료했습니다.";
                        break;
                    case RasConnectionState.PrepareForCallback:
                        message = "콜백을 준비하기 위해 라인이 분리될 예정입니다.";
                        break;
                    case RasConnectionState.WaitForModemReset:
                        message = "클라이언트가 모뎀이 재설정되기를 기다리고 있습니다.";
                        break;
                    case RasConnectionState.WaitForCallback:
                        message = "클라이언트가 원격 액세스 서버로부터의 전화를 기다리고 있습니다.";
                        break;
                    case RasConnectionState.Projected:
                        message = "프로젝션 결과 정보가 사용 가능해졌습니다.";
                        break;
                    case RasConnectionState.StartAuthentication:
                        message = "사용자 인증이 시작되거나 다시 시도되고 있습니다.";
                        break;
                    case RasConnectionState.CallbackComplete:
                        message = "클라이언트가 콜백을 받았으며 인증을 다시 시작하려고 합니다.";
                        break;
                    case RasConnectionState.LogOnNetwork:
                        message = "클라이언트가 네트워크에 로그온하고 있습니다.";
                        break;
                    case RasConnectionState.SubEntryConnected:
                        message = "다중 링크 연결 내의 하위 항목이 연결되었습니다.";
                        break;
                    case RasConnectionState.SubEntryDisconnected:
                        message = "다중 링크 연결 내의 하위 항목이 연결이 해제되었습니다.";
                        break;
                    case RasConnectionState.ApplySettings:
                        message = "클라이언트가 설정을 적용하고 있습니다.";
                        break;
                    case RasConnectionState.Interactive:
                        message = "클라이언트가 대화형 상태에 들어갔습니다.";
                        break;
                    case RasConnectionState.RetryAuthentication:
                        message = "클라이언트가 인증을 다시 시도하기 시작했습니다.";
                        break;
                    case RasConnectionState.CallbackSetByCaller:
                        message = "클라이언트가 콜백 상태로 들어갔습니다..";
                        break;
                    case RasConnectionState.PasswordExpired:
                        message = "클라이언트 암호가 만료되었습니다.";
                        break;
                    case RasConnectionState.Connected:
                        message = "VPN에 연결되었습니다.";
                        break;
                    case RasConnectionState.Disconnected:
                        message = "클라이언트가 연결을 해제했거나 연결 시도에 실패했습니다.";
                        break;
                    default:
                        break;
                }
            }
            return message;
        }

        private void setDNS(string dns1, string dns2)
        {
            IPAddress parsedDns;
            // Both addresses must parse before either netsh call runs, so one bad value leaves the
            // adapter's DNS unchanged.
            if (!IPAddress.TryParse(dns1, out parsedDns) || !IPAddress.TryParse(dns2, out parsedDns))
            {
                Global.log.Information("Invalid DNS address in configuration");
                return;
            }

            using (Process runProcess= new Process())
            {
                // "set ... static ... primary" replaces the DNS list of the adapter named after
                // EntryName with dns1 alone.
                runProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "interface ip set dnsservers \"" + this.EntryName + "\" static " + dns1 + " primary",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                runProcess.Start(); // 프로세스를 실행
                // Waiting here makes the second command run only after the list has been reset;
                // otherwise the add could be undone by the set.
                runProcess.WaitForExit(); // 종료 대기
            }

            using (Process runProcess = new Process())
            {
                // "add ... index=2" appends dns2 as the second server behind dns1.
                runProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "interface ip add dnsservers \"" + this.EntryName + "\" " + dns2 + " index=2",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                runProcess.Start(); // 프로세스를 실행
                runProcess.WaitForExit(); // 종료 대기
            }
        }

        /// <summary>
        /// 연결 끊기고 자동 연결 시작
        /// </summary>
        public override async void ReConn()
        {
            // Guards against overlapping reconnects; the flag is cleared when the dial completes,
            // so a failed reconnect lets the disconnect checker try again.
            if (this.isReconn)
            {
                // The guard stops a second call, but the flag is never reset if DelVPNInfo throws
                // before Conn starts.
                return;
            }


            // Set before the first await, so calls arriving while this method is suspended return
            // at the guard.
            this.isReconn = true;
            this.IsVPNProcessing = true;
            this.VPNProcessingComment = "연결이 끊어졌습니다. 다시 연결합니다.";
            // The client process is stopped before the RAS link is dropped.
            DisconnectSvpnProcess();

            // DotRas 호출을 백그라운드 스레드에서 수행하여 UI 스레드 차단 방지
            RasDialer dialer = null;
            lock (_rasLock)
            {
                // The dialer is only checked for presence; the hang-up itself finds the connection
                // by EntryName. If no dialer exists, the ConnClear at the start of Conn still
                // hangs up any matching connection.
                dialer = this.rasDialer;
            }
            if (dialer != null)
            {
                await Task.Run(() =>
                {
                    var conn = RasConnection.GetActiveConnections()
                                            .Where(c => c.EntryName == this.EntryName)
                                            .FirstOrDefault();
                    conn?.HangUp();
                });
            }

            // The server-side record is removed before redialing; the DialCompleted handler
            // registers it again after a successful connect.
            await Global.manageSocket.DelVPNInfo();
            // Conn returns as soon as its thread starts, so isReconn stays true until that dial
            // reports back.
            this.Conn(); // 다시 연결
        }

        // 스레드 핸들 저장용 변수
        public static Thread conn_thread = null;

        /// <summary>
        /// Runs in two phases: ConnClear runs on the calling thread, and the dial setup runs on a
        /// new thread. The outcome arrives later through the dialer's events, not through this
        /// method.
        /// </summary>
        public override void Conn()
        {
            ConnClear();

            // The static field keeps only the most recent thread; a new call replaces the
            // reference without waiting for the previous thread.
            conn_thread = new Thread(() =>
                {
                    VPNProcessingComment = "VPN을 연결중입니다.";
                    this.status = 1;

                    // Captured by both event handlers: StateChanged writes the code and message of
                    // the latest state event, and DialCompleted reads them for its log and error
                    // report.
                    int last_error_code = 0;
                    string last_error_msg = "";

                    try
                    {
                        RasDialer newDialer;

                        lock (_rasLock)
                        {
                            // The previous dialer is disposed and the phonebook file deleted
                            // inside the lock, so the phonebook opened below starts without an old
                            // entry under the same name.
                            if (this.rasDialer != null)
                            {
                                this.rasDialer.Dispose();
                                this.rasDialer = null;
                            }

                            // 기존 파일 삭제
                            if (System.IO.File.Exists(phoneBookPath))
                            {
                                System.IO.File.Delete(phoneBookPath);
                            }

                            this.rasDialer = new RasDialer();
                            newDialer = this.rasDialer;
                        }

                        RasEntry entry = null;
                        RasDevice device = null;
                        // A Method other than the three handled keeps the Default strategy and a
                        // null device when the entry is created.
                        RasVpnStrategy vpnStrategy = RasVpnStrategy.Default;

                        RasPhoneBook pbk = new RasPhoneBook();
                        pbk.Open(phoneBookPath);

                        if (this.Method == "PPTP")
                        {
                            vpnStrategy = RasVpnStrategy.PptpOnly;
                            device = RasDevice.Create("(PPTP)", RasDeviceType.Vpn);
                        }
                        else if (this.Method == "L2TP/IPSec")
                        {
                            vpnStrategy = RasVpnStrategy.L2tpOnly;
                            device = RasDevice.Create("(L2TP)", RasDeviceType.Vpn);
                        }
                        else if (this.Method == "IKEv2")
                        {
                            vpnStrategy = RasVpnStrategy.IkeV2Only;
                            device = RasDevice.Create("(IkeV2)", RasDeviceType.Vpn);
                        }

                        entry = RasEntry.CreateVpnEntry(this.EntryName, this.ServerIp, vpnStrategy, device, true);
                        entry.EncryptionType = RasEncryptionType.Optional;
                        // IKEv2 entries skip the gateway, CHAP/MS-CHAP and SecureLocalFiles
                        // options; the other methods route all traffic through the VPN and require
                        // these authentication protocols.
                        if (this.Method != "IKEv2")
                        {
                            entry.Options.RemoteDefaultGateway = true;
                            entry.Options.RequireChap = true;
                            entry.Options.RequireMSChap = true;
                            entry.Options.RequireMSChap2 = true;
                            entry.Options.SecureLocalFiles = true;
                        }
                        if (this.Method == "L2TP/IPSec")
                        {
                            entry.Options.UsePreSharedKey = true;
                        }
                        entry.PhoneNumber = this.ServerIp;

                        pbk.Entries.Add(entry);

                        if (this.Method == "L2TP/IPSec")
                        {
                            // L2TP entries get a fixed client pre-shared key, set after the entry
                            // has been added to the phonebook.
                            entry.UpdateCredentials(RasPreSharedKey.Client, "L2TPconnect");
                        }
                        // The dialer reads the phonebook from its file, so the object is done.
                        pbk.Dispose();

                        newDialer.EntryName = entry.Name;
                        newDialer.PhoneBookPath = phoneBookPath;
                        // The dialer authenticates with the full ConnId, not ActualConnId.
                        newDialer.Credentials = new System.Net.NetworkCredential(this.ConnId, _password);

                        newDialer.StateChanged += (sender, e) =>
                        {
                            // Overwritten on every event, including events with code 0, so
                            // DialCompleted sees the most recent event's values.
                            last_error_code = e.ErrorCode;
                            last_error_msg = e.ErrorMessage;
                            if (e.ErrorCode > 0)
                            {
                                Global.log.Information("RAS Dialer : {0}, {1} : {2}", e.State, e.ErrorCode, e.ErrorMessage);
                            }

                            if (getStateMessage(e.State).Length > 0)
                            {
                                VPNProcessingComment = getStateMessage(e.State);
                            }
                        };

                        newDialer.DialCompleted += async (sender, e) =>
                        {
                            // A cancelled dial, as DisConn causes when the dialer is still busy,
                            // is ignored here entirely.
                            if (!e.Cancelled)
                            {
                                if (e.TimedOut)
                                {
                                    string log_message = string.Format("RAS Dialer : Connection Time Out : {0}", this.ServerIp);
                                    Global.log.Information(log_message);

                                    Global.restApi.sendErrorLog(string.Format("{0}", last_error_code), log_message);

                                   // During a reconnect a timeout is only logged and reported;
                                   // status and UI flags stay as they are, and clearing the flag
                                   // lets the disconnect checker reconnect again.
                                   if (!this.isReconn)
                                   {
                                       VPNProcessingComment = "Error : Connection Time Out";
                                        this.status = 0;
                                        Global.mainViewModel.IsVPNConnected = false;
                                        this.IsVPNProcessing = false;
                                        // The teardown is sent to Global.vpn, not to this instance
                                        // directly.
                                        Global.vpn.DisconnectVPNProcess(log_message);
                                    }
                                    this.isReconn = false;
                                }
                                else if (e.Error != null)
                                {
                                    string log_message = "";
                                    // A code of 0 from the last state event produces the bare log
                                    // text "Error", although the report still carries
                                    // e.Error.Message.
                                    if (last_error_code > 0)
                                    {
                                        log_message = string.Format("연결에러 [{0}] : {1}", last_error_code, e.Error.Message);
                                    }
                                    else
                                    {
                                        log_message = "Error";
                                    }

                                    Global.log.Information(log_message);

                                    Global.restApi.sendErrorLog(string.Format("{0}", last_error_code), e.Error.Message);
                                    this.isReconn = false;
                                    Global.mainViewModel.IsVPNConnected = false;
                                    this.IsVPNProcessing = false;
                                    Global.vpn.DisconnectVPNProcess(log_message);
                                }
                                else if (e.Connected)
                                {
                                    // The reconnect flag is cleared on any successful connect,
                                    // even if no tunnel address is found below.
                                    this.isReconn = false;
                                    this.TunnelIP = GetTunnelIp();
                                    // With an empty tunnel address nothing further happens:
                                    // IsVPNProcessing stays true and no checker or client process
                                    // starts.
                                    if (this.TunnelIP != null && this.TunnelIP.Length > 0)
                                    {
                                        VPNProcessingComment = "터널이 연결되었습니다.";
                                        Global.log.Information("터널이 연결되었습니다.");

                                        // CustomDNS defaults to false when the option is absent or
                                        // not a boolean.
                                        if (Global.CONFIG["Option"]["CustomDNS"].ToBool(false))
                                        {
                                            setDNS(Global.CONFIG["Option"]["DNS1"].ToString(), Global.CONFIG["Option"]["DNS2"].ToString());
                                        }
                                        // The session is registered with the server before the
                                        // disconnect, traffic and use-time checkers start, and the
                                        // client process is initialized before it is started.
                                        await Global.manageSocket.SetVPNInfo(this.ProductType, this.Method, this.ConnId, this.TunnelIP, this.ServerIp);
                                        this.DisconnectChecker_Start();
                                        this.TrafficChecker_Start();
                                        this.UseTimeChecker_Start();

                                        this.SvpnClientInit();
                                        this.SvpnProcessStart();
                                    }
                                }
                            }
                        };

                        // 안전하게 다이얼 실행 (연결 해제로 인해 객체가 변경되었을 수 있음)
                        lock (_rasLock)
                        {
                            // DisConn nulls rasDialer and may be disposing it, so a dialer that is
                            // no longer current is never dialed. Doing the check and DialAsync
                            // under the same lock makes the two steps atomic with respect to
                            // DisConn's detach.
                            if (this.rasDialer == newDialer)
                            {
                                newDialer.DialAsync();
                            }
                        }
                    }
                    catch (RasDialException rasDialEx)
                    {
                        Global.log.Information(rasDialEx.ToString());
                        this.isReconn = false;
                        DisconnectVPNProcess(rasDialEx.Message);
                    }
                    catch (RasException rasEx)
                    {
                        Global.log.Information(rasEx.ToString());
                        this.isReconn = false;
                        DisconnectVPNProcess(rasEx.Message);
                    }
                    catch (Exception ex)
                    {
                        Global.log.Information(ex.ToString());
                        this.isReconn = false;
                        DisconnectVPNProcess(ex.Message);
                    }
                })
            {
                // As a background thread it does not keep the process alive on exit.
                IsBackground = true // 백그라운드 스레드로 설정
            };
            conn_thread.Start();
        }

        /// <summary>
        /// The order matters: the auto-change thread, client process, disconnect checker and hot
        /// key are stopped before the RAS link is touched, and the server record is deleted only
        /// after the hang-up.
        /// </summary>
        public override async Task DisConn()
        {
            this.IsVPNProcessing = true;
            this.IsVPNDisconnecting = true;
            this.VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            this.status = 1;

            AutoChangeThreadStop();

            DisconnectSvpnProcess();
            await DisconnectChecker_Stop();
            UnregisterVPNHotKey();

            RasDialer dialerToDispose = null;
            lock (_rasLock)
            {
                // Taking the dialer and nulling the field in one lock step makes a Conn thread
                // still in setup skip its DialAsync.
                dialerToDispose = this.rasDialer;
                this.rasDialer = null;
            }

            // DotRas 호출을 백그라운드 스레드에서 수행하여 UI 스레드 차단 방지
            if (dialerToDispose != null)
            {
                try
                {
                    // A busy dialer is still dialing, so the dial is cancelled instead of hung up;
                    // the traffic and use-time checkers are not stopped in this branch.
                    if (dialerToDispose.IsBusy)
                    {
                        await Task.Run(() => dialerToDispose.DialAsyncCancel());
                    }
                    else
                    {
                        await Task.Run(() =>
                        {
                            var conn = RasConnection.GetActiveConnections()
                                                    .Where(c => c.EntryName == this.EntryName)
                                                    .FirstOrDefault();
                            conn?.HangUp();
                        });
                        await TrafficChecker_Stop();
                        await UseTimeChecker_Stop();
                    }
                }
                catch (Exception ex)
                {
                    Global.log.Information($"DisConn error: {ex.Message}");
                }
                finally
                {
                    // The detached dialer is disposed in both branches, even when cancel or
                    // hang-up throws.
                    dialerToDispose.Dispose();
                }
            }
            else
            {
                // Without a dialer the connection is still looked up by EntryName and hung up,
                // which covers links whose dialer was already detached.
                await Task.Run(() =>
                {
                    var conn = RasConnection.GetActiveConnections()
                                            .Where(c => c.EntryName == this.EntryName)
                                            .FirstOrDefault();
                    conn?.HangUp();
                });
                await TrafficChecker_Stop();
                await UseTimeChecker_Stop();
            }

            await Global.manageSocket.DelVPNInfo();

            Global.log.Information("VPN 연결해제");
            this.VPNProcessingComment = "VPN 연결을 끊었습니다.";

            // Reached after every path, including a caught cancel or hang-up error, so the UI
            // always returns to the idle, disconnected state.
            this.status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            this.IsVPNProcessing = false;
        }

        /// <summary>
        /// Runs its DotRas lookup and hang-up on the calling thread, unlike ReConn and DisConn,
        /// which move them to a worker task.
        /// </summary>
        public override void ConnClear()
        {
            DisconnectSvpnProcess();
            RasConnection conn = RasConnection.GetActiveConnections()
                                               .Where(c => c.EntryName == this.EntryName)
                                               .FirstOrDefault();
            if (conn != null)
            {
                conn.HangUp();
            }
        }

        public override bool GetVpnStatus()
        {
            // During a reconnect this reports true without querying RAS, so a dropped link is not
            // reported as down while it is being redialed.
            if (this.isReconn)
            {
                return true;
            }

            RasConnection conn = RasConnection.GetActiveConnections()
                                   .Where(c => c.EntryName == this.EntryName)
                                   .FirstOrDefault();

            if (conn != null)
            {
                // Only the Connected state counts; a connection that exists but is still in
                // another state reports false.
                if (conn.GetConnectionStatus().ConnectionState == RasConnectionState.Connected)
                {
                    return true;
                }
            }

            return false;
        }

        public override void SetVpnStatus(int vpn_status)
        {
            status = vpn_status;
        }

        /// <summary>
        /// Returns an empty string when no connection with EntryName exists or it has no IP
        /// projection, and Conn's completion handler then skips the post-connect setup.
        /// </summary>
        public override string GetTunnelIp()
        {
            RasConnection conn = RasConnection.GetActiveConnections()
                                   .Where(c => c.EntryName == this.EntryName)
                                   .FirstOrDefault();

            if (conn != null)
            {
                RasIPInfo addr = (RasIPInfo)conn.GetProjectionInfo(RasProjectionType.IP);

                if (addr != null)
                {
                    return addr.IPAddress.ToString();
                }
            }
            return "";
        }
    }
}
