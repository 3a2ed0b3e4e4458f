/*
 * Shared base for the VPN connection types: subclasses supply connect, disconnect, reconnect and
 * status checks, while this part holds the bindable connection state. Three LoopChecker instances
 * each run a step on a background task: traffic counters, elapsed time, and a reconnect check.
 * Each one is started and stopped on its own. A global Ctrl+Alt hotkey is registered on the main
 * window, and its message hook calls ChangeIpStep. DisconnectVPNProcess awaits the subclass's
 * DisConn, then returns the UI to LoginOK through the dispatcher.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using ZenteTia.DialogControls;
using ZenteTia.ViewModel;

namespace ZenteTia.VPNTool
{
    /// <summary>
    /// 모든 VPN 연결(RasVpn, WG, Ovpn)의 공통 부분. 화면에 보이는 상태, 검사 루프, IP 변경 단축키.
    /// WPF 형식은 필드에 두지 않고 그것을 쓰는 메서드 안에만 둔다.
    /// </summary>
    public abstract partial class VPN : ViewModelBase
    {
        private bool _IsVPNProcessing = false;
        private bool _IsVPNDisconnecting = false;
        private string _VPNProcessingComment = "";
        private string _VPNUseTime = "";
        private string _VPNUploadTraffic = "";
        private string _VPNDownloadTraffic = "";
        private string _Method = "";
        private string _ConnId = "";
        private string _ActualConnId = "";
        private string _ServerIp = "";
        private string _ProductName = "";
        private string _ProductType = "";
        private string _DynamicProductKey = "";
        private int _IsMulti = 0;
        private string _ExpireDate = "";
        private string _Speed = "";
        private ForeginServerInfo _FSI = null;
        /// <summary>
        /// TrafficChecker matches it against adapter addresses, and SvpnInitializeClient receives
        /// it.
        /// </summary>
        private string _TunnelIP = "";

        /// <summary>
        /// The traffic and time loops set these properties from background tasks, through
        /// SetProperty.
        /// </summary>
        public bool IsVPNProcessing
        {
            get { return _IsVPNProcessing; }
            set { SetProperty(ref _IsVPNProcessing, value); }
        }
        public bool IsVPNDisconnecting
        {
            get { return _IsVPNDisconnecting; }
            set { SetProperty(ref _IsVPNDisconnecting, value); }
        }
        public string VPNProcessingComment
        {
            get { return _VPNProcessingComment; }
            set { SetProperty(ref _VPNProcessingComment, value); }
        }
        public string VPNUseTime
        {
            get { return _VPNUseTime; }
            set { SetProperty(ref _VPNUseTime, value); }
        }
        public string VPNUploadTraffic
        {
            get { return _VPNUploadTraffic; }
            set { SetProperty(ref _VPNUploadTraffic, value); }
        }
        public string VPNDownloadTraffic
        {
            get { return _VPNDownloadTraffic; }
            set { SetProperty(ref _VPNDownloadTraffic, value); }
        }
        public string Method
        {
            get { return _Method; }
            set { SetProperty(ref _Method, value); }
        }
        public string ConnId
        {
            get { return _ConnId; }
            set { SetProperty(ref _ConnId, value); }
        }
        public string ActualConnId
        {
            get { return _ActualConnId; }
            set { SetProperty(ref _ActualConnId, value); }
        }
        public string ServerIp
        {
            get { return _ServerIp; }
            set { SetProperty(ref _ServerIp, value); }
        }
        public string ProductName
        {
            get { return _ProductName; }
            set { SetProperty(ref _ProductName, value); }
        }
        public string ProductType
        {
            get { return _ProductType; }
            set { SetProperty(ref _ProductType, value); }
        }
        public string DynamicProductKey
        {
            get { return _DynamicProductKey; }
            set { SetProperty(ref _DynamicProductKey, value); }
        }
        public int IsMulti
        {
            get { return _IsMulti; }
            set { SetProperty(ref _IsMulti, value); }
        }
        public string ExpireDate
        {
            get { return _ExpireDate; }
            set { SetProperty(ref _ExpireDate, value); }
        }
        public string Speed
        {
            get { return _Speed; }
            set { SetProperty(ref _Speed, value); }
        }
        public ForeginServerInfo FSI
        {
            get { return _FSI; }
            set { SetProperty(ref _FSI, value); }
        }
        public string TunnelIP
        {
            get { return _TunnelIP; }
            set { SetProperty(ref _TunnelIP, value); }
        }

        // RAS 항목 이름. 연결되면 netsh가 쓰는 어댑터 이름도 이것이다.
        public string EntryName = "ZenteTia";
        // RasVpn이 연결할 때마다 다시 만드는 전화번호부 파일
        public string phoneBookPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\ZenteTia.pbk";

        public abstract void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name,
            string _product_type, string _dynamic_product_key, int _is_multi,
            string _end_date, string speed, ForeginServerInfo fsi);
        /// <summary>
        /// DisConn is awaited by DisconnectVPNProcess; GetVpnStatus and ReConn are called by the
        /// disconnect checker's loop.
        /// </summary>
        public abstract void Conn();
        public abstract Task DisConn();
        public abstract void ConnClear();
        public abstract void ReConn();
        public abstract bool GetVpnStatus();
        public abstract void SetVpnStatus(int vpn_status);
        public abstract string GetTunnelIp();

        /// <summary>
        /// VPN 연결을 끊고 상품 목록으로 돌아간다. message가 있으면 알림으로 보여 준다.
        /// </summary>
        public async void DisconnectVPNProcess(string message)
        {
            // async void: the caller gets control back at this await, and ShowDisconnected runs
            // only after DisConn finishes.
            await DisConn();
            ShowDisconnected(message);
        }

        private void ShowDisconnected(string message)
        {
            // The lambda is async void, so Invoke returns at its first await and does not wait for
            // the alert to close.
            MainWindow._Dispatcher.Invoke(new Action(async () =>
            {
                MainWindow._MainWindow.LoginOK();

                // With a null or empty message, only LoginOK runs.
                if (message != null && message.Length > 0)
                {
                    // Any dialog already open on the "MainWindow" host is closed first, then the
                    // alert is shown on that host.
                    if (DialogHost.IsDialogOpen("MainWindow"))
                    {
                        DialogHost.CloseDialogCommand.Execute(null, null);
                    }
                    await DialogHost.Show(new AlertMessage(message, "알림"), "MainWindow");
                }
            }));
        }

        // 백그라운드에서 interval마다 한 단계를 실행하는 검사 루프
        private class LoopChecker
        {
            /// <summary>
            /// Stays null until the first Start, so a Stop before that only awaits the completed
            /// task.
            /// </summary>
            private CancellationTokenSource cts = null;
            /// <summary>
            /// Starts out completed, so the first Start goes ahead.
            /// </summary>
            private Task loop = Task.CompletedTask;

            public void Start(int interval, Action step)
            {
                // 이미 돌고 있으면 그대로 둔다.
                if (!loop.IsCompleted)
                {
                    // A Start while running keeps the old interval and step; the new ones are
                    // ignored.
                    return;
                }
                cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;
                loop = Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        // The step runs right away and then every interval. If it throws, the task
                        // ends faulted and Stop's await rethrows the exception.
                        step();
                        try
                        {
                            // Cancellation during the delay is swallowed, and the while check then
                            // ends the loop.
                            await Task.Delay(interval, token);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                });
            }

            public async Task Stop()
            {
                // Waits for a running step to finish. Afterwards the task is completed, so Start
                // can run again.
                cts?.Cancel();
                await loop;
            }
        }

        /// <summary>
        /// One instance per check, so each can be started and stopped on its own.
        /// </summary>
        private readonly LoopChecker trafficChecker = new LoopChecker();
        private readonly LoopChecker useTimeChecker = new LoopChecker();
        private readonly LoopChecker disconnectChecker = new LoopChecker();

        /// <summary>
        /// 1초마다 TunnelIP를 가진 어댑터의 보낸/받은 바이트 수를 보여 준다.
        /// </summary>
        public void TrafficChecker_Start()
        {
            trafficChecker.Start(1000, () =>
            {
                // Every second all adapters are listed; if none carries TunnelIP, the values shown
                // are left unchanged.
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == TunnelIP))
                    .FirstOrDefault();
                if (adapter != null)
                {
                    IPInterfaceStatistics stats = adapter.GetIPStatistics();
                    // These are the adapter's running totals, not counts since this checker
                    // started.
                    VPNUploadTraffic = Global.HumanReadableTraffic(stats.BytesSent);
                    VPNDownloadTraffic = Global.HumanReadableTraffic(stats.BytesReceived);
                }
            });
        }

        public Task TrafficChecker_Stop()
        {
            return trafficChecker.Stop();
        }

        /// <summary>
        /// 1초마다 시작부터 지난 시간을 hh:mm:ss로 보여 준다.
        /// </summary>
        public void UseTimeChecker_Start()
        {
            // Taken when Start is called. Example: 26 h 3 m 4 s shows "26:03:04", because hours do
            // not wrap at 24.
            DateTime start = DateTime.Now;
            useTimeChecker.Start(1000, () =>
            {
                TimeSpan used = DateTime.Now - start;
                VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", (int)used.TotalHours, used.Minutes, used.Seconds);
            });
        }

        public Task UseTimeChecker_Stop()
        {
            return useTimeChecker.Stop();
        }

        /// <summary>
        /// 연결된 동안 5초마다 연결을 확인하고, 끊겼으면 다시 연결한다.
        /// </summary>
        public void DisconnectChecker_Start()
        {
            disconnectChecker.Start(5000, () =>
            {
                // ReConn runs on the loop's task, and the next check comes 5 s after it returns.
                if (!GetVpnStatus())
                {
                    ReConn();
                }
            });
        }

        public Task DisconnectChecker_Stop()
        {
            return disconnectChecker.Stop();
        }

        /// <summary>
        /// Used both to register and unregister, and to match the WM_HOTKEY wParam in the hook.
        /// </summary>
        private const int HOTKEY_ID = 0x5A54;
        /// <summary>
        /// Win32 modifier flags for RegisterHotKey, and the Win32 message it posts.
        /// </summary>
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        // 등록된 단축키를 푸는 동작. 등록된 것이 없으면 null.
        private Action hotKeyRelease = null;

        /// <summary>
        /// IP 변경 단축키(Ctrl+Alt+IpChangeHotKey)를 건다. 먼저 걸려 있던 것은 푼다.
        /// </summary>
        public void RegisterVPNHotKey()
        {
            // Releases the earlier registration so the same id is never registered twice.
            UnregisterVPNHotKey();

            // If the option is off or the key is empty, nothing is registered and hotKeyRelease
            // stays null.
            if (!Global.CONFIG["Option"]["UseIpChangeHotKey"].ToBool())
            {
                return;
            }
            string key = Global.CONFIG["Option"]["IpChangeHotKey"].ToString();
            if (key == null || key.Length == 0)
            {
                return;
            }
            // Only the first character is used, upper-cased and passed as the key code. For
            // example, "q" registers Ctrl+Alt+Q.
            hotKeyRelease = HotKeyRegister(char.ToUpper(key[0]));
        }

        public void UnregisterVPNHotKey()
        {
            if (hotKeyRelease == null)
            {
                return;
            }
            // Runs the release built in HotKeyRegister, which marshals itself to the dispatcher.
            hotKeyRelease();
            hotKeyRelease = null;
        }

        // 메인 창 핸들에 단축키를 걸고, 그 메시지를 받는 훅을 단다. 푸는 동작을 돌려준다.
        private Action HotKeyRegister(char key)
        {
            Action release = null;
            MainWindow._Dispatcher.Invoke(() =>
            {
                // Needs the main window's handle, so this has to run after the window is created.
                IntPtr handle = new WindowInteropHelper(MainWindow._MainWindow).Handle;
                HwndSource source = HwndSource.FromHwnd(handle);
                // The hook runs on the UI thread, so ChangeIpStep, with its file writes and native
                // call, runs there too.
                HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
                    {
                        ChangeIpStep();
                        handled = true;
                    }
                    return IntPtr.Zero;
                };
                source.AddHook(hook);
                // The char is converted to a uint and used as the virtual-key code.
                RegisterHotKey(handle, HOTKEY_ID, MOD_CONTROL | MOD_ALT, key);

                // The release captures this handle, source and hook, so it undoes exactly this
                // registration, and it also runs on the dispatcher.
                release = () => MainWindow._Dispatcher.Invoke(() =>
                {
                    UnregisterHotKey(handle, HOTKEY_ID);
                    source.RemoveHook(hook);
                });
            });
            // Invoke is synchronous, so release is already set when it is returned.
            return release;
        }
    }
}
