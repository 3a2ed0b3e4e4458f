/*
 * Drives the native SvpnConnect.dll client once a VPN connection is up, and handles switching the
 * outgoing IP. SvpnClientInit loads the checked IPs and creates the client with a callback.
 * SvpnProcessStart runs the client's blocking loop on a background thread and may start the
 * auto-change timer; DisconnectSvpnProcess stops it. JSON messages from the callback are
 * dispatched by "cmd": IP lists become IpList rows, marked from checked_ip_list, sorted and
 * swapped into SvpnIpList on the UI dispatcher, and memo lists update rows by ConnId. The timer
 * thread and the hotkey both change the IP through ChangeIpStep, which picks a row with
 * ChooseNextIp and records it in USED_IP_FILE before asking the client to use it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenteTia.ViewModel;

namespace ZenteTia.VPNTool
{
    /// <summary>
    /// VPN 연결 후의 IP 전환: SvpnConnect.dll 클라이언트, IP 리스트, 메모, 체크한 IP, 정렬, 자동 변경.
    /// </summary>
    public abstract partial class VPN
    {
        /// <summary>
        /// Handle returned by SvpnInitializeClient. It stays IntPtr.Zero until SvpnClientInit runs,
        /// and every native call in this file passes it.
        /// </summary>
        private IntPtr svpn_client = IntPtr.Zero;
        /// <summary>
        /// Thread blocked in SvpnStart. SetVPNAutoChangeProcess treats non-null as "a session is
        /// running", and DisconnectSvpnProcess clears it.
        /// </summary>
        private Thread svpn_process = null;
        /// <summary>
        /// Timer thread from AutoChangeThreadStart. It is null when no automatic change is running,
        /// and SetVPNAutoChangeMinProcess checks that before restarting.
        /// </summary>
        private Thread auto_change_thread = null;
        // 마지막으로 스크롤을 요청한 사용중 IP
        private string svpn_used_ip = null;
        /// <summary>
        /// One generator shared by all instances; ChooseNextIp uses it to pick a row in random
        /// mode.
        /// </summary>
        private static readonly Random svpn_random = new Random();

        // IpList.SetCheckedProcess가 채우고, CheckedIpSaveToFile이 저장한다
        public HashSet<uint> checked_ip_list = null;

        /// <summary>
        /// The whole collection is replaced when sorting and when each IP list arrives. Only Memo
        /// is edited in place on existing rows, in SvpnMemoUpdate.
        /// </summary>
        private ObservableCollection<IpList> _SvpnIpList = new ObservableCollection<IpList>();
        public ObservableCollection<IpList> SvpnIpList
        {
            get { return _SvpnIpList; }
            set { SetProperty(ref _SvpnIpList, value); }
        }

        /// <summary>
        /// Raised inside the dispatcher call of SvpnIpListUpdate with the in-use row, and only when
        /// its IP differs from svpn_used_ip.
        /// </summary>
        public event EventHandler<IpList> IpListScrollIntoViewRequested;

        // 정렬 ------------------------------------------------------------
        private ObservableCollection<String> _SortMethodList = new ObservableCollection<String>()
        {
            "랜덤", "아이피 ▼", "아이피 ▲"
        };
        /// <summary>
        /// These three strings must match exactly the ones compared in SortSvpnIpList and
        /// ChooseNextIp.
        /// </summary>
        public ObservableCollection<String> SortMethodList
        {
            get { return _SortMethodList; }
            set { SetProperty(ref _SortMethodList, value); }
        }
        // 저장된 값이 없으면 "랜덤"
        private String _SortMethod = Global.CONFIG["Option"]["VPNSortMethod"].ToString() ?? "랜덤";
        public String SortMethod
        {
            get { return _SortMethod; }
            set { SetProperty(ref _SortMethod, value); }
        }
        private ICommand _SortList;
        public ICommand SortList
        {
            get
            {
                // Created on first access and cached; it accepts any parameter and can always
                // execute.
                return _SortList ?? (_SortList = new RelayCommand<object>(param => SortListProcess(param), param => true));
            }
        }

        /// <summary>
        /// 모르는 정렬 방법이면 그대로 둔다. 목록을 새 컬렉션으로 바꾼다.
        /// </summary>
        private void SortSvpnIpList()
        {
            // Ordering by a fresh Guid per row shuffles the rows, so each call gives a new order.
            if (SortMethod == "랜덤")
            {
                SvpnIpList = new ObservableCollection<IpList>(SvpnIpList.OrderBy(v => Guid.NewGuid()));
            }
            else if (SortMethod == "아이피 ▼")
            {
                // The key is the uint BitConverter reads, in the machine's byte order, from the
                // bytes NetworkUtil.IPAddressToBigEndianBytes returns for the row's Ip text.
                SvpnIpList = new ObservableCollection<IpList>(SvpnIpList.OrderByDescending(v => BitConverter.ToUInt32(Util.NetworkUtil.IPAddressToBigEndianBytes(v.Ip), 0)));
            }
            else if (SortMethod == "아이피 ▲")
            {
                SvpnIpList = new ObservableCollection<IpList>(SvpnIpList.OrderBy(v => BitConverter.ToUInt32(Util.NetworkUtil.IPAddressToBigEndianBytes(v.Ip), 0)));
            }
        }

        /// <summary>
        /// The command parameter is ignored; the list is sorted by whatever SortMethod currently
        /// holds, and that value is saved.
        /// </summary>
        private void SortListProcess(object obj)
        {
            SortSvpnIpList();

            // Saved so the field initializer of _SortMethod restores it on the next start.
            Global.CONFIG["Option"]["VPNSortMethod"] = SortMethod;
            Global.SaveConfig();
        }

        // 자동 변경 -------------------------------------------------------
        private bool _VPNAutoChange = Global.CONFIG["Option"]["VPNAutoChange"].ToBool();
        public bool VPNAutoChange
        {
            get { return _VPNAutoChange; }
            set { SetProperty(ref _VPNAutoChange, value); }
        }
        /// <summary>
        /// Minutes between automatic changes, read from config.
        /// </summary>
        private int _VPNAutoChangeMin = Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt(1);
        public int VPNAutoChangeMin
        {
            get { return _VPNAutoChangeMin; }
            set { SetProperty(ref _VPNAutoChangeMin, value); }
        }

        private ICommand _SetVPNAutoChange;
        public ICommand SetVPNAutoChange
        {
            get
            {
                return _SetVPNAutoChange ?? (_SetVPNAutoChange = new RelayCommand<object>(param => SetVPNAutoChangeProcess(param), param => true));
            }
        }

        // 토글 상태(bool)를 받는다
        private void SetVPNAutoChangeProcess(object obj)
        {
            // Convert.ToBoolean gives false for null; a string parameter must read "True" or
            // "False".
            VPNAutoChange = Convert.ToBoolean(obj);
            AutoChangeSave();

            // The timer starts only while a native session thread exists. Turning the option on
            // before connecting just saves it, and SvpnProcessStart starts the timer later.
            if (VPNAutoChange && svpn_process != null)
            {
                AutoChangeThreadStart();
            }
            else
            {
                AutoChangeThreadStop();
            }
        }

        private ICommand _SetVPNAutoChangeMin;
        public ICommand SetVPNAutoChangeMin
        {
            get
            {
                return _SetVPNAutoChangeMin ?? (_SetVPNAutoChangeMin = new RelayCommand<object>(param => SetVPNAutoChangeMinProcess(param), param => true));
            }
        }

        // 분(숫자나 문자열)을 받는다. 1 미만이나 숫자가 아니면 무시한다
        private void SetVPNAutoChangeMinProcess(object obj)
        {
            // For example, 5 or "5" sets 5 minutes. "0", "-3", "abc" or null leave the value alone
            // and save nothing.
            if (int.TryParse(obj?.ToString(), out int min) && min > 0)
            {
                VPNAutoChangeMin = min;
                AutoChangeSave();

                // 돌고 있으면 새 간격으로 다시 시작
                if (auto_change_thread != null)
                {
                    // AutoChangeThreadStart stops the old thread first, so this replaces it with
                    // one that uses the new interval.
                    AutoChangeThreadStart();
                }
            }
        }

        /// <summary>
        /// Both settings are always written and saved together, whichever one changed.
        /// </summary>
        private void AutoChangeSave()
        {
            Global.CONFIG["Option"]["VPNAutoChange"] = VPNAutoChange;
            Global.CONFIG["Option"]["VPNAutoChangeMin"] = VPNAutoChangeMin;
            Global.SaveConfig();
        }

        private void AutoChangeThreadStart()
        {
            // Keeps at most one timer thread alive.
            AutoChangeThreadStop();

            // The interval is copied when the thread starts, so a later change takes effect only
            // after a restart.
            var min = VPNAutoChangeMin;
            auto_change_thread = new Thread(new ThreadStart(delegate
            {
                try
                {
                    while (true)
                    {
                        // For example, 5 minutes sleeps 300000 ms. The sleep comes first, so the
                        // first change happens one full interval after the start.
                        Thread.Sleep(min * 60 * 1000);
                        try
                        {
                            // A failed change is logged and the loop carries on; an interrupt is
                            // rethrown so the outer handler ends the thread.
                            ChangeIpStep();
                        }
                        catch (ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            Global.log.Information(e.ToString());
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
            })
            )
            { IsBackground = true };
            auto_change_thread.Start();
        }

        public void AutoChangeThreadStop()
        {
            if (auto_change_thread != null)
            {
                // Interrupt throws ThreadInterruptedException when the thread next blocks, usually
                // in Sleep. The outer catch then ends the thread.
                auto_change_thread.Interrupt();
                auto_change_thread = null;
            }
        }

        // IP 변경 ---------------------------------------------------------
        /// <summary>
        /// 자동 변경과 IP 변경 단축키가 부른다.
        /// </summary>
        public void ChangeIpStep()
        {
            // null only when SvpnIpList has no rows; then nothing is requested.
            var next = ChooseNextIp();
            if (next != null)
            {
                RequestUseIP(next.Ip);
            }
        }

        /// <summary>
        /// 체크한 행 중에서(없으면 전체에서) 목록 순서로 사용중 다음 행, 끝이면 처음으로.
        /// "랜덤"이면 사용중이 아닌 행 중 USED_IP_FILE에 없는 것을 무작위로 고르고, 다 썼으면
        /// 파일을 비우고 처음부터. 행이 없으면 null.
        /// </summary>
        internal IpList ChooseNextIp()
        {
            // Snapshot, so every lookup below sees one fixed list even if SvpnIpList is replaced
            // meanwhile.
            var list = SvpnIpList.ToList();
            var rows = list.Where(r => r.Selected).ToList();
            if (rows.Count == 0)
            {
                // If no row is checked, every row is a candidate.
                rows = list;
            }
            if (rows.Count == 0)
            {
                return null;
            }

            if (SortMethod == "랜덤")
            {
                // Prefers rows that are not in use; if every candidate is in use, all of them stay
                // eligible.
                var others = rows.Where(r => r.Status != "사용중").ToList();
                if (others.Count == 0)
                {
                    others = rows;
                }

                // Example: checked rows A, B and C, with B in use and A in the file, gives others
                // A, C and fresh C. If the file held A and C, fresh would be empty, so the file is
                // cleared and A or C is picked.
                var used = UsedIpLoadFromFile();
                var fresh = others.Where(r => !used.Contains(r.Ip)).ToList();
                if (fresh.Count == 0)
                {
                    used.Clear();
                    UsedIpSaveToFile(used);
                    fresh = others;
                }
                // The picked IP is not recorded here; RequestUseIP adds it to the file.
                return fresh[svpn_random.Next(fresh.Count)];
            }

            // 사용중 행이 없으면 cur는 -1이라 첫 행
            int cur = list.FindIndex(r => r.Status == "사용중");
            // Example: checked rows at list positions 1, 3 and 6. If position 3 is in use, the row
            // at 6 is returned. If 6 is in use, no row comes after it, so the result wraps to the
            // row at 1.
            return rows.FirstOrDefault(r => list.IndexOf(r) > cur) ?? rows[0];
        }

        public void RequestUseIP(string ip)
        {
            // Text that is not an IP address is ignored: nothing is recorded and nothing is sent.
            if (IPAddress.TryParse(ip, out var address))
            {
                // The IP is recorded as used before the request, whatever the server answers.
                var used = UsedIpLoadFromFile();
                used.Add(ip);
                UsedIpSaveToFile(used);

                // IpList.SetCheckedProcess와 같은 값(주소 바이트를 그대로 읽은 uint)
                SvpnUseIp(svpn_client, BitConverter.ToUInt32(address.GetAddressBytes(), 0));
            }
        }

        /// <summary>
        /// Passed straight to the native client with the current handle.
        /// </summary>
        public void SaveIPMemo(int port, string memo)
        {
            SvpnSetIpMemo(svpn_client, port, memo);
        }

        public void SaveIDMemo(string conn_id, string memo)
        {
            SvpnSetIdMemo(svpn_client, conn_id, memo);
        }

        // 파일 ------------------------------------------------------------
        public void CheckedIpSaveToFile()
        {
            // Writes the set as a JSON array of numbers. A null set is written as JSON null, which
            // CheckedIpLoadFromFile turns back into an empty set.
            File.WriteAllText(Global.CHECKED_IP_FILE, JsonConvert.SerializeObject(checked_ip_list));
        }

        internal void CheckedIpLoadFromFile()
        {
            // After this the set is never null: a missing file or JSON null gives an empty set.
            checked_ip_list = null;
            if (File.Exists(Global.CHECKED_IP_FILE))
            {
                checked_ip_list = JsonConvert.DeserializeObject<HashSet<uint>>(File.ReadAllText(Global.CHECKED_IP_FILE));
            }
            if (checked_ip_list == null)
            {
                checked_ip_list = new HashSet<uint>();
            }
        }

        /// <summary>
        /// Holds Ip strings exactly as they appear in rows. A missing file or JSON null gives an
        /// empty set.
        /// </summary>
        private static HashSet<string> UsedIpLoadFromFile()
        {
            HashSet<string> used = null;
            if (File.Exists(Global.USED_IP_FILE))
            {
                used = JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(Global.USED_IP_FILE));
            }
            return used ?? new HashSet<string>();
        }

        private static void UsedIpSaveToFile(HashSet<string> used)
        {
            // Overwrites the whole file with the given set.
            File.WriteAllText(Global.USED_IP_FILE, JsonConvert.SerializeObject(used));
        }

        // 클라이언트 ------------------------------------------------------
        public void SvpnClientInit()
        {
            // Loaded before the client exists, so the first IP list callback can already mark
            // Selected.
            CheckedIpLoadFromFile();

            // 네이티브 쪽이 부르는 동안 수거되지 않게 static 필드에 둔다
            svpn_recv_handler = new SvpnCallbackDelegate(this.SvpnRecvHandler);
            // ConnId, ServerIp and TunnelIP must be set before this call.
            svpn_client = SvpnInitializeClient(ConnId, ServerIp, TunnelIP, svpn_recv_handler);
        }

        public void SvpnProcessStart()
        {
            // SvpnStart blocks, so it runs on its own background thread. Any exception is
            // swallowed and the thread just ends.
            svpn_process = new Thread(new ThreadStart(delegate
            {
                try
                {
                    // 세션이 끝날 때까지 돌아오지 않는다
                    SvpnStart(this.svpn_client);
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (Exception)
                {
                }
            }
            ))
            { IsBackground = true };
            svpn_process.Start();

            // This and SetVPNAutoChangeProcess are the places that start the timer.
            if (VPNAutoChange)
            {
                AutoChangeThreadStart();
            }
        }

        public void DisconnectSvpnProcess()
        {
            if (svpn_process != null)
            {
                try
                {
                    // Stop is asked for first. A failure is only logged, and Abort is still called
                    // and the field cleared either way.
                    SvpnStop(this.svpn_client);
                }
                catch (Exception e1)
                {
                    Global.log.Information(e1.ToString());
                }
                svpn_process.Abort();
                svpn_process = null;
            }
        }

        // 응답받은 Data 처리
        public void SvpnRecvHandler(IntPtr data, UIntPtr size)
        {
            // The native bytes are copied into a managed array, then decoded as UTF-8 JSON.
            var dataSize = (int)(uint)size;
            var byteArray = new byte[dataSize];
            Marshal.Copy(data, byteArray, 0, dataSize);

            var res = JObject.Parse(System.Text.Encoding.UTF8.GetString(byteArray));

            JToken val;
            // A missing "cmd" becomes 0, CLIENT_CMD_NONE. No case matches it or any unknown
            // number, so such messages are dropped.
            SvpnCmd cmd = (SvpnCmd)(res.TryGetValue("cmd", out val) ? val.ToObject<int>() : 0);
            switch (cmd)
            {
                case SvpnCmd.CLIENT_CMD_SET_IP_LIST:
                    {
                        // A message without "ip_list" changes nothing.
                        var ip_list = res.TryGetValue("ip_list", out val) ? val.ToObject<JArray>() : null;
                        if (ip_list is not null)
                        {
                            // Parsing runs on the callback thread; only the collection swap goes
                            // through the dispatcher.
                            SvpnIpListUpdate(SvpnIpListParse(ip_list));
                        }
                        break;
                    }
                case SvpnCmd.CLIENT_CMD_USE_IP_RESULT:
                    {
                        // 성공하면 서버가 새 IP 리스트를 보낸다
                        var message = res.TryGetValue("message", out val) ? val.ToString() : "";
                        // An empty or missing message is not logged.
                        if (message.Length > 0)
                        {
                            Global.log.Information(message);
                        }
                        break;
                    }
                case SvpnCmd.CLIENT_CMD_SET_MEMO_LIST:
                    {
                        var memo_list = res.TryGetValue("memo_list", out val) ? val.ToObject<JArray>() : null;
                        if (memo_list is not null)
                        {
                            foreach (var item in memo_list)
                            {
                                // Each memo entry is cast to an object. A missing conn_id or memo
                                // becomes an empty string.
                                var value = (JObject)item;
                                var conn_id = value.TryGetValue("conn_id", out val) ? val.ToString() : "";
                                var memo = value.TryGetValue("memo", out val) ? val.ToString() : "";
                                SvpnMemoUpdate(conn_id, memo);
                            }
                        }
                        break;
                    }
                // 서버 강제종료 -----------------------------------------
                case SvpnCmd.CLIENT_CMD_SERVER_KILL:
                    {
                        var message = res.TryGetValue("message", out val) ? val.ToString() : "서버에서 접속을 끊었습니다.";
                        // 콜백 스레드는 연결 해제 중에 멈추므로 다른 스레드에서 끊는다
                        new Thread(new ThreadStart(delegate
                        {
                            try
                            {
                                // DisconnectVPNProcess is async void, so this try only covers its
                                // synchronous start.
                                this.DisconnectVPNProcess(message);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        ))
                        { IsBackground = true }.Start();
                        break;
                    }
                case SvpnCmd.CLIENT_CMD_DISCONNECTED:
                    {
                        // An empty or missing message is not logged.
                        var message = res.TryGetValue("message", out val) ? val.ToString() : "";
                        if (message.Length > 0)
                        {
                            Global.log.Information(message);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// 서버의 "ip"는 주소 바이트를 그대로 읽은 uint라 checked_ip_list의 값과 같다.
        /// </summary>
        private List<IpList> SvpnIpListParse(JArray ip_list)
        {
            var rows = new List<IpList>();
            foreach (var item in ip_list)
            {
                var value = (JObject)item;
                JToken val;
                UInt32 ip = value.TryGetValue("ip", out val) ? val.ToObject<UInt32>() : 0;

                // Every missing text field becomes an empty string. Selected is true only when the
                // raw uint is in checked_ip_list.
                rows.Add(new IpList()
                {
                    ProductType = this.ProductType,
                    Ip = new IPAddress(ip).ToString(),
                    ConnId = value.TryGetValue("conn_id", out val) ? val.ToString() : "",
                    Remain = value.TryGetValue("remain", out val) ? val.ToString() : "",
                    UsedTime = value.TryGetValue("used_time", out val) ? val.ToString() : "",
                    Status = value.TryGetValue("status", out val) ? val.ToString() : "",
                    Computer = value.TryGetValue("computer", out val) ? val.ToString() : "",
                    Memo = value.TryGetValue("memo", out val) ? val.ToString() : "",
                    Selected = checked_ip_list != null && checked_ip_list.Contains(ip)
                });
            }
            return rows;
        }

        private void SvpnIpListUpdate(List<IpList> rows)
        {
            // Invoke blocks the callback thread until the UI thread has applied the list.
            MainWindow._Dispatcher.Invoke(() =>
            {
                SvpnIpList = new ObservableCollection<IpList>(rows);
                // The server's order is not kept and the saved sort is applied; "랜덤" reshuffles on
                // every list that arrives.
                SortSvpnIpList();

                // 사용중 IP가 바뀌었을 때만 그 행으로 스크롤
                var used = SvpnIpList.Where(r => r.Status == "사용중").FirstOrDefault();
                // Comparing with svpn_used_ip stops each refresh from scrolling again to the same
                // row.
                if (used is not null && used.Ip != svpn_used_ip)
                {
                    svpn_used_ip = used.Ip;
                    IpListScrollIntoViewRequested?.Invoke(this, used);
                }
            });
        }

        private void SvpnMemoUpdate(string conn_id, string memo)
        {
            MainWindow._Dispatcher.Invoke(() =>
            {
                // Updates the first row with that ConnId; an unknown id is ignored. An empty
                // conn_id matches a row whose ConnId was missing in the list.
                var row = SvpnIpList.Where(r => r.ConnId == conn_id).FirstOrDefault();
                if (row is not null)
                {
                    row.Memo = memo;
                }
            });
        }

        /// <summary>
        /// The handle this returns is what every other entry point takes.
        /// </summary>
        [DllImport("SvpnConnect.dll", EntryPoint = "InitializeClient", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SvpnInitializeClient(String id, String server_ip, String tunnel_ip, SvpnCallbackDelegate callback);

        [DllImport("SvpnConnect.dll", EntryPoint = "ProcessStart", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SvpnStart(IntPtr client);

        [DllImport("SvpnConnect.dll", EntryPoint = "ProcessStop", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SvpnStop(IntPtr client);

        [DllImport("SvpnConnect.dll", EntryPoint = "UseIp", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SvpnUseIp(IntPtr client, uint ip);

        /// <summary>
        /// The memo is keyed by a port number here, and by a connection id in SetIdMemo.
        /// </summary>
        [DllImport("SvpnConnect.dll", EntryPoint = "SetIpMemo", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SvpnSetIpMemo(IntPtr client, int port, string memo);

        [DllImport("SvpnConnect.dll", EntryPoint = "SetIdMemo", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SvpnSetIdMemo(IntPtr client, string conn_id, string memo);

        /// <summary>
        /// Signature the native client calls back with, a pointer and a byte count, using Cdecl
        /// like the imports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SvpnCallbackDelegate(IntPtr data, UIntPtr size);
        /// <summary>
        /// 네이티브 클라이언트에 넘긴 델리게이트가 수거되지 않게 잡아 둔다.
        /// </summary>
        public static SvpnCallbackDelegate svpn_recv_handler = null;
    }
}
