/*
 * Connects the WPF proxy screen to a native proxy client loaded through P/Invoke. Init creates a
 * native client handle and registers RecvHandler as its callback, and ProxyProcessStart runs the
 * native process loop on a background thread. The native side calls RecvHandler with UTF-8 JSON
 * replies, which are sorted by their "cmd" value into updates of the static and dynamic IP lists,
 * the expiry dates and memos, or a disconnect back to the login screen. After a successful login,
 * a shared watchdog thread pings every ten seconds and rebuilds the connection when a ping fails.
 * Commands bound to the view save, sort and search the lists and toggle IP memos.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System.IO;
using System.Windows.Input;
using ZenteTia.DialogControls;

namespace ZenteTia.ViewModel
{
    public class SproxyConnect : ViewModelBase
    {
        /// <summary>
        /// Each flag is set true only when the login reply reports state 0 for that service. An
        /// empty static list or a dynamic expiry notice later clears it.
        /// </summary>
        public bool StaticState = false;
        public bool DynamicState = false;
        /// <summary>
        /// Unix seconds. This comes from the login reply or a CLIENT_CMD_DEXPIRE_UPDATE message and
        /// serves as the expiry date of every dynamic row.
        /// </summary>
        public UInt64 DynamicEndDate = 0;
        /// <summary>
        /// Static, so one watchdog is shared by every instance. A non-null value means it is
        /// running, and DisconnectChecker_Start then does nothing.
        /// </summary>
        public static Thread disconnect_checker_thread = null;
        /// <summary>
        /// The thread running the native ProcessStart. Disconn and ReConn check it for null to
        /// decide whether there is a running process to stop.
        /// </summary>
        public Thread process = null;
        /// <summary>
        /// The native handle returned by InitializeClient. It stays zero until Init runs and is
        /// replaced on each ReConn.
        /// </summary>
        private IntPtr client = IntPtr.Zero;
        private ObservableCollection<IpList> _StaticList = null;
        private ObservableCollection<IpList> _DynamicList = null;
        private int _HighlightedTabIndex = 0;
        private bool _IsProxyConnected = false;
        private bool _IsIpMemoActivated = false;
        private String _ProxyConnectMessage = null;
        private String _DynamicProductName = "프록시 유동IP";

        /// <summary>
        /// Kept after Init so ReConn can create a new client with the same user id and product key.
        /// </summary>
        public String connect_userid = "";
        public String dynamic_product = "";
        public ObservableCollection<IpList> StaticList
        {
            get { return _StaticList; }
            set { SetProperty(ref _StaticList, value); }
        }
        public ObservableCollection<IpList> DynamicList
        {
            get { return _DynamicList; }
            set { SetProperty(ref _DynamicList, value); }
        }
        public int HighlightedTabIndex
        {
            get { return _HighlightedTabIndex; }
            set { SetProperty(ref _HighlightedTabIndex, value); }
        }
        public bool IsProxyConnected
        {
            get { return _IsProxyConnected; }
            set { SetProperty(ref _IsProxyConnected, value); }
        }
        public String ProxyConnectMessage
        {
            get { return _ProxyConnectMessage; }
            set { SetProperty(ref _ProxyConnectMessage, value); }
        }
        public String DynamicProductName
        {
            get { return _DynamicProductName; }
            set { SetProperty(ref _DynamicProductName, value); }
        }
        private ICommand _SaveIpList;
        public ICommand SaveIpList
        {
            get
            {
                return _SaveIpList ?? (_SaveIpList = new RelayCommand<object>(param => SaveIpListProcess(param), param => true));
            }
        }

        /// <summary>
        /// Writes the list on the selected tab to a text file, one "ip:port" per line. If the tab
        /// has no rows, or the tab index is neither 0 nor 1, no dialog is created and nothing
        /// happens.
        /// </summary>
        private void SaveIpListProcess(object obj)
        {
            SaveFileDialog save_dlg = null;
            String ip_list = "";

            // Tab 0 holds the static list and tab 1 the dynamic list. The same index mapping is
            // used by FindIpProcess and by the login handler.
            if (HighlightedTabIndex == 0 && StaticList.Count > 0)
            {
                save_dlg = new SaveFileDialog();
                save_dlg.FileName = "프록시고정_에이스넷.txt";
                save_dlg.Filter = "텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*";
                save_dlg.Title = "파일 저장";

                foreach (var ip in StaticList)
                {
                    ip_list += $"{ip.Ip}:{ip.Port}\r\n";
                }
            }
            else if (HighlightedTabIndex == 1 && DynamicList.Count > 0)
            {
                // The download time is saved to the config before the dialog opens, so it is
                // recorded even if the user cancels the save.
                var unixTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
                Global.CONFIG["Entry"]["ProxyDynamicLastDownload"] = $"{unixTimestamp}";
                Global.SaveConfig();

                save_dlg = new SaveFileDialog();
                save_dlg.FileName = "프록시유동_에이스넷.txt";
                save_dlg.Filter = "텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*";
                save_dlg.Title = "파일 저장";

                foreach (var ip in DynamicList)
                {
                    ip_list += $"{ip.Ip}:{ip.Port}\r\n";
                }
            }

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog writes nothing.
            if (save_dlg is not null && save_dlg.ShowDialog() == true)
            {
                File.WriteAllText(save_dlg.FileName, ip_list);
            }
        }

        public bool IsIpMemoActivated
        {
            get { return _IsIpMemoActivated; }
            set { SetProperty(ref _IsIpMemoActivated, value); }
        }
        private ICommand _SetIPMemoToggle;
        public ICommand SetIPMemoToggle
        {
            get
            {
                return _SetIPMemoToggle ?? (_SetIPMemoToggle = new RelayCommand<object>(param => SetIPMemoToggleProcess(param), param => true));
            }
        }

        /// <summary>
        /// Convert.ToBoolean turns a null parameter into false, and it also accepts "True"/"False"
        /// strings. Only turning memos on asks the server for them. The reply comes back later as
        /// CLIENT_CMD_SET_MEMO_LIST through RecvHandler.
        /// </summary>
        private void SetIPMemoToggleProcess(object obj)
        {
            var flag = Convert.ToBoolean(obj);
            IsIpMemoActivated = flag;
            if(flag)
            {
                SproxyConnect.SendGetMemo(client);
            }
        }

        private ObservableCollection<String> _SortMethodList = null;
        public ObservableCollection<String> SortMethodList
        {
            get
            {
                return _SortMethodList;
            }
            set
            {
                SetProperty(ref _SortMethodList, value);
            }
        }
        private String _SortMethod = null;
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
                return _SortList ?? (_SortList = new RelayCommand<object>(param => SortListProcess(param), param => true));
            }
        }

        /// <summary>
        /// Each branch replaces the whole collection instead of reordering it, so the property
        /// setter raises a change and the bound view reloads. A SortMethod that matches none of the
        /// labels, such as an unknown value read from config, leaves the order as it is.
        /// </summary>
        private void SortStaticList()
        {
            if (SortMethod == "랜덤")
            {
                StaticList = new ObservableCollection<IpList>(StaticList.OrderBy(v => Guid.NewGuid()));
            }
            else if (SortMethod == "아이피 ▼")
            {
                // Sorts by the reversed address bytes read as a native uint. On little-endian
                // hosts this key puts the first octet in the high bits, so it is address order.
                StaticList = new ObservableCollection<IpList>(StaticList.OrderByDescending(v => BitConverter.ToUInt32(Util.NetworkUtil.IPAddressToBigEndianBytes(v.Ip), 0)));
            }
            else if (SortMethod == "아이피 ▲")
            {
                StaticList = new ObservableCollection<IpList>(StaticList.OrderBy(v => BitConverter.ToUInt32(Util.NetworkUtil.IPAddressToBigEndianBytes(v.Ip), 0)));
            }
            else if (SortMethod == "만료일 ▼")
            {
                // ExpireDate is a "yyyy-MM-dd HH:mm:ss" string, so ordering by the string also
                // orders by time.
                StaticList = new ObservableCollection<IpList>(StaticList.OrderByDescending(v => v.ExpireDate));
            }
            else if (SortMethod == "만료일 ▲")
            {
                StaticList = new ObservableCollection<IpList>(StaticList.OrderBy(v => v.ExpireDate));
            }
        }

        /// <summary>
        /// Only the random and IP sorts apply here. Every dynamic row shares the expiry taken from
        /// DynamicEndDate, so the two expiry labels leave this list unchanged.
        /// </summary>
        private void SortDynamicList()
        {
            if (SortMethod == "랜덤")
            {
                DynamicList = new ObservableCollection<IpList>(DynamicList.OrderBy(v => Guid.NewGuid()));
            }
            else if (SortMethod == "아이피 ▼")
            {
                DynamicList = new ObservableCollection<IpList>(DynamicList.OrderByDescending(v => BitConverter.ToUInt32(Util.NetworkUtil.IPAddressToBigEndianBytes(v.Ip), 0)));
            }
            else if (SortMethod == "아이피 ▲")
            {
                DynamicList = new ObservableCollection<IpList>(DynamicList.OrderBy(v => BitConverter.ToUInt32(Util.NetworkUtil.IPAddressToBigEndianBytes(v.Ip), 0)));
            }
        }

        /// <summary>
        /// Sorts both lists with the current label and saves the label under
        /// Option/ProxySortMethod. The constructor reads it back on the next start.
        /// </summary>
        private void SortListProcess(object obj)
        {
            SortStaticList();
            SortDynamicList();

            Global.CONFIG["Option"]["ProxySortMethod"] = SortMethod;
            Global.SaveConfig();
        }

        private ICommand _DisconnectProxy;
        public ICommand DisconnectProxy
        {
            get
            {
                return _DisconnectProxy ?? (_DisconnectProxy = new RelayCommand<object>(param => DisconnectProxyProcess(param), param => true));
            }
        }
        /// <summary>
        /// Disconn runs on the caller's thread before any UI work. Because the async lambda is
        /// passed as an Action, Invoke returns at its first await, so the caller does not wait for
        /// the user to dismiss the alert.
        /// </summary>
        public void DisconnectProxyProcess(object obj)
        {
            this.Disconn();
            // 프록시 연결을 종료하고 로그인창으로 보낸다
            MainWindow._Dispatcher.Invoke(new Action(async () =>
            {
                MainWindow._MainWindow.LoginOK();

                if (obj != null)
                {
                    // Closes any dialog already open on the "MainWindow" host so that the alert
                    // below can be shown on that same host.
                    if (DialogHost.IsDialogOpen("MainWindow"))
                    {
                        DialogHost.CloseDialogCommand.Execute(null, null);
                    }

                    // A null obj means a silent disconnect, and an empty string also shows no
                    // alert. The login handler relies on this when the user declines the
                    // confirmation.
                    var message = obj as string;
                    if (message.Length > 0)
                    {
                        await DialogHost.Show(new AlertMessage(message, "알림"), "MainWindow");
                    }
                }
            })
            );
        }

        private ICommand _FindIp;
        public ICommand FindIp
        {
            get
            {
                return _FindIp ?? (_FindIp = new RelayCommand<object>(param => FindIpProcess(param), param => true));
            }
        }
        /// <summary>
        /// Closes the open dialog and clears the previous highlight in both lists. Then it
        /// highlights the first row on the current tab whose address contains the search text and
        /// asks the view to scroll to that row. An empty or null key only clears the highlight.
        /// </summary>
        public void FindIpProcess(object obj)
        {
            var find_key = obj as string;
            DialogHost.CloseDialogCommand.Execute(null, null);
            // This method sets at most one Finded row, so clearing the first one found in each
            // list removes every highlight.
            var ip = StaticList.Where(ip_list => ip_list.Finded).FirstOrDefault();
            if (ip is not null)
            {
                ip.Finded = false;
            }

            ip = DynamicList.Where(ip_list => ip_list.Finded).FirstOrDefault();
            if (ip is not null)
            {
                ip.Finded = false;
            }

            if (find_key is null || find_key.Length == 0)
            {
                return;
            }

            IpList findip = null;
            if (HighlightedTabIndex == 0)
            {
                findip = StaticList.Where(ip_list => ip_list.Ip.Contains(find_key)).FirstOrDefault();
            }
            else
            {
                findip = DynamicList.Where(ip_list => ip_list.Ip.Contains(find_key)).FirstOrDefault();
            }

            if (findip is not null)
            {
                MainWindow._Dispatcher.Invoke(async () =>
                {
                    findip.Finded = true;
                    // The scroll request is raised on the UI thread after a 10 ms delay that
                    // follows the highlight change.
                    await Task.Delay(10);
                    IpListScrollIntoViewRequested?.Invoke(this, findip);
                }
                );
            }
        }

        /// <summary>
        /// The view subscribes to this event. The argument is the row that the view should bring
        /// into sight.
        /// </summary>
        public event EventHandler<IpList> IpListScrollIntoViewRequested;

        /// <summary>
        /// Builds empty lists and the fixed sort labels, then restores the saved sort label. If the
        /// config returns null, it falls back to the first label.
        /// </summary>
        public SproxyConnect()
        {
            _IsProxyConnected = false;
            _IsIpMemoActivated = false;

            DynamicEndDate = 0;
            _DynamicProductName = "프록시 유동IP";
            _StaticList = new ObservableCollection<IpList>();
            _DynamicList = new ObservableCollection<IpList>();

            _SortMethodList = new ObservableCollection<String>()
            {
                "랜덤", "아이피 ▼", "아이피 ▲", "만료일 ▼", "만료일 ▲"
            };

            var sort_method = Global.CONFIG["Option"]["ProxySortMethod"].ToString();
            if (sort_method is not null)
            {
                _SortMethod = sort_method;
            }
            else
            {
                _SortMethod = _SortMethodList.FirstOrDefault();
            }
        }

        /// <summary>
        /// Stores the connection arguments and creates a new native client. The display name
        /// replaces the default only when it is non-empty. ReConn calls this again to rebuild the
        /// handle.
        /// </summary>
        public void Init(String userid, String _dynamic_product, String _dynamic_name)
        {
            connect_userid = userid;
            dynamic_product = _dynamic_product;
            if (_dynamic_name is not null && _dynamic_name.Length > 0)
            {
                _DynamicProductName = _dynamic_name;
            }

            // The delegate is stored in the static recv_handler field. A marshalled function
            // pointer does not keep its delegate alive, so without this field the delegate could
            // be collected while the native side still calls it.
            recv_handler = new CallbackDelegate(this.RecvHandler);
            this.client = InitializeClient(connect_userid, dynamic_product, recv_handler);
        }

        // 응답받은 Data 처리
        public void RecvHandler(IntPtr data, UIntPtr size)
        {
            // Copies size bytes from native memory into a managed array, then decodes them as
            // UTF-8 JSON.
            var dataSize = (int)(uint)size;
            var byteArray = new byte[dataSize];
            Marshal.Copy(data, byteArray, 0, dataSize);

            var res = JObject.Parse(System.Text.Encoding.UTF8.GetString(byteArray));

            JToken val;
            // A reply without "cmd" becomes 0. It matches a case only if some SproxyCmd member has
            // that value, and otherwise the reply is ignored.
            SproxyCmd cmd = (SproxyCmd)(res.TryGetValue("cmd", out val) ? val.ToObject<int>() : 0);
            switch (cmd)
            {
                // 로그인 응답 --------------------------------------------
                case SproxyCmd.CLIENT_CMD_LOGIN_OK:
                    {
                        // A state of 0 means that service can be used, and any other value means
                        // it cannot. Both states are read before the UI work is queued.
                        var static_state = res.TryGetValue("static_state", out val) ? val.ToObject<uint>() : 0;
                        var dynamic_state = res.TryGetValue("dynamic_state", out val) ? val.ToObject<uint>() : 0;

                        // Invoke returns when this async lambda reaches its first await. The
                        // native callback therefore is not held while the confirmation dialog
                        // waits for the user.
                        MainWindow._Dispatcher.Invoke(new Action(async () =>
                        {
                            this.StaticState = static_state == 0;
                            this.DynamicState = dynamic_state == 0;
                            this.DynamicEndDate = res.TryGetValue("dynamic_expire_time", out val) ? val.ToObject<UInt64>() : 0;

                            IsProxyConnected = true;
                            Global.mainViewModel.IsProxyConnected = true;
                            // 로그인되면 접속 끊김 검사 시작
                            DisconnectChecker_Start();

                            // The connection is dropped only when both services are unavailable.
                            // If both states are 1, the user is asked whether to end the other
                            // dynamic login. Any other pair, for example static 2 and dynamic 1,
                            // gets the no-service message. If the user declines, disconn_msg stays
                            // empty and the disconnect shows no alert.
                            if (static_state > 0 && dynamic_state > 0)
                            {
                                try
                                {
                                    var disconn_msg = "";
                                    if (static_state == 1 && dynamic_state == 1)
                                    {
                                        var response = await DialogHost.Show(new ConfirmMessage("프록시 유동IP가 다른 PC에서 로그인되어 있습니다.\n다른 PC를 로그아웃 하시겠습니까?", "알림"), "MainWindow");
                                        if (response is bool result && result)
                                        {
                                            SproxyConnect.SendKillAnotherDynamic(this.client);
                                            disconn_msg = "다시 접속해 주십시오.";
                                        }
                                    }
                                    else
                                    {
                                        disconn_msg = "현재 사용 가능한 프록시 서비스가 없습니다.\n결제후에 사용바랍니다."; // 접속가능 상품이 없다
                                    }

                                    MainWindow._Dispatcher.Invoke(() =>
                                    {
                                        this.DisconnectProxyProcess(disconn_msg);
                                    });
                                }
                                catch (Exception e)
                                {
                                    Global.log.Information(e.ToString());
                                }
                            }
                            else if (static_state == 1 && dynamic_state == 0 && MainWindow.proxyControl != null)
                            {
                                // Only the dynamic service is usable (static 1, dynamic 0), so the
                                // view switches to tab 1, the dynamic list.
                                MainWindow.proxyControl.ProxyTabControl.SelectedIndex = 1;
                            }
                        })
                        );
                        break;
                    }
                // The disconnect runs on a separate background thread that blocks on the
                // dispatcher, so the callback thread is not the one waiting. The fallback text is
                // used when the reply has no "message".
                case SproxyCmd.CLIENT_CMD_LOGIN_FAIL:
                    {
                        // 접속이 실패하였다, 메인화면으로 가고, 로그인화면을 보여준다
                        new Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                MainWindow._Dispatcher.Invoke(() =>
                                {
                                    var message = res.TryGetValue("message", out val) ? val.ToObject<string>() : "서버 접속에 실패하였습니다.";
                                    this.DisconnectProxyProcess(message);
                                });
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception)
                            {
                            }
                        }
                        ))
                        { IsBackground = true }.Start();
                        break;
                    }
                // 고정 프록시 리스트 ------------------------------------
                case SproxyCmd.CLIENT_CMD_SETSTATICIPLIST:
                    {
                        // The list is cleared, then rows are added one at a time on the UI thread
                        // while the JSON is read on the callback thread. A reply without
                        // "static_ip_list" leaves the current list untouched.
                        var ip_list = res.TryGetValue("static_ip_list", out val) ? val.ToObject<JArray>() : null;
                        if (ip_list is not null)
                        {
                            MainWindow._Dispatcher.Invoke(() =>
                            {
                                StaticList.Clear();
                            }
                            );
                            foreach (var item in ip_list)
                            {
                                var value = (JObject)item;

                                UInt32 ip = value.TryGetValue("ip", out val) ? val.ToObject<UInt32>() : 0;
                                UInt32 port = value.TryGetValue("port", out val) ? val.ToObject<UInt32>() : 0;
                                UInt64 expire_time = value.TryGetValue("expire_time", out val) ? val.ToObject<UInt64>() : 0;

                                IPAddress ipAddress = new IPAddress(ip);
                                var expire_datetime = DateTimeOffset.FromUnixTimeSeconds((long)expire_time).DateTime;

                                MainWindow._Dispatcher.Invoke(() =>
                                {
                                    StaticList.Add(new IpList()
                                    {
                                        Finded = false,
                                        Ip = ipAddress.ToString(),
                                        Port = port.ToString(),
                                        ExpireDate = expire_datetime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                                    });
                                }
                                );
                            }

                            // An empty list marks the static service as unavailable. A non-empty
                            // list is re-sorted with the current label, because rows arrive in
                            // server order.
                            if(StaticList.Count > 0)
                            {
                                this.SortStaticList();
                            }
                            else
                            {
                                this.StaticState = false;
                            }
                        }
                        break;
                    }
                // 유동 프록시 리스트 ------------------------------------
                case SproxyCmd.CLIENT_CMD_SETDYNAMICIPLIST:
                    {
                        // Works like the static case, except that expiry is not read per entry.
                        // The list is always re-sorted, even when empty.
                        var ip_list = res.TryGetValue("dynamic_ip_list", out val) ? val.ToObject<JArray>() : null;
                        if (ip_list is not null)
                        {
                            MainWindow._Dispatcher.Invoke(() =>
                            {
                                DynamicList.Clear();
                            }
                            );

                            foreach (var item in ip_list)
                            {
                                var value = (JObject)item;

                                UInt32 ip = value.TryGetValue("ip", out val) ? val.ToObject<UInt32>() : 0;
                                UInt32 port = value.TryGetValue("port", out val) ? val.ToObject<UInt32>() : 0;

                                IPAddress ipAddress = new IPAddress(ip);
                                // Every dynamic row gets the shared DynamicEndDate. If the login
                                // reply gave none, that value is 0 and the date shown is the Unix
                                // epoch.
                                var expire_datetime = DateTimeOffset.FromUnixTimeSeconds((long)DynamicEndDate).DateTime;

                                MainWindow._Dispatcher.Invoke(() =>
                                {
                                    DynamicList.Add(new IpList()
                                    {
                                        Finded = false,
                                        Ip = ipAddress.ToString(),
                                        Port = port.ToString(),
                                        ExpireDate = expire_datetime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                                    });
                                }
                                );
                            }
                            this.SortDynamicList();
                        }
                        break;
                    }
                // Clears the dynamic rows. If no static rows remain either, nothing usable is
                // left, so a background thread disconnects with the no-service message.
                case SproxyCmd.CLIENT_CMD_DYNAMIC_EXPIRE:
                    {
                        MainWindow._Dispatcher.Invoke(() =>
                        {
                            this.DynamicState = false;
                            DynamicList.Clear();
                            if (StaticList.Count == 0)
                            {
                                new Thread(new ThreadStart(delegate
                                {
                                    try
                                    {
                                        var message = "현재 사용 가능한 프록시 서비스가 없습니다. 결제후에 사용바랍니다.";
                                        this.DisconnectProxyProcess(message);
                                    }
                                    catch (ThreadInterruptedException)
                                    {
                                    }
                                    catch (Exception)
                                    {
                                    }
                                })
                                )
                                { IsBackground = true }.Start();
                            }
                        }
                        );
                        break;
                    }
                // Updates the shared end date and rewrites the date on every existing dynamic row.
                // ExpireDate raises a change, so the rows refresh in place. A reply without
                // "dynamic_end_date" sets 0, shown as the Unix epoch.
                case SproxyCmd.CLIENT_CMD_DEXPIRE_UPDATE:
                    {
                        MainWindow._Dispatcher.Invoke(() =>
                        {
                            // 프록시유동IP 만료일자
                            this.DynamicEndDate = res.TryGetValue("dynamic_end_date", out val) ? val.ToObject<UInt64>() : 0;
                            var expire_datetime = DateTimeOffset.FromUnixTimeSeconds((long)DynamicEndDate).DateTime;

                            foreach (var item in DynamicList)
                            {
                                item.ExpireDate = expire_datetime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        );
                        break;
                    }
                // 서버 강제종료 -----------------------------------------
                case SproxyCmd.CLIENT_CMD_SERVER_KILL:
                    {
                        // A server-initiated disconnect with fixed text. Like the login failure
                        // case, it runs on its own background thread through the dispatcher.
                        new Thread(new ThreadStart(delegate
                        {
                            try
                            {
                                MainWindow._Dispatcher.Invoke(() =>
                                {
                                    var message = "서버에서 접속을 끊었습니다.";
                                    this.DisconnectProxyProcess(message);
                                });
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception)
                            {
                            }
                        }
                        ))
                        { IsBackground = true }.Start();
                        break;
                    }
                case SproxyCmd.CLIENT_CMD_SERVER_KILL_MSG:
                    {
                        // The server supplies the alert text. An empty message disconnects without
                        // showing an alert.
                        var message = res.TryGetValue("message", out val) ? val.ToString() : "";
                        new Thread(new ThreadStart(delegate
                        {
                            try
                            {
                                MainWindow._Dispatcher.Invoke(() =>
                                {
                                    this.DisconnectProxyProcess(message);
                                });
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception)
                            {
                            }
                        }
                        ))
                        { IsBackground = true }.Start();
                        break;
                    }
                // Memos apply only to static rows and are matched by their dotted address string.
                // Entries whose address is not in StaticList are skipped.
                case SproxyCmd.CLIENT_CMD_SET_MEMO_LIST:
                    {
                        var memo_list = res.TryGetValue("memo_list", out val) ? val.ToObject<JArray>() : null;
                        if (memo_list is not null)
                        {
                            foreach (var item in memo_list)
                            {
                                var value = (JObject)item;
                                int ip = value.TryGetValue("ip", out val) ? (int)val.ToObject<UInt32>() : 0; // javascript 에 uint가 없어서 int 로 처리된다
                                var memo = value.TryGetValue("memo", out val) ? val.ToString() : "";
                                // Casting int to uint and then to long restores the original
                                // unsigned value, so the address is read the same way as in the IP
                                // list cases.
                                var ipAddress = new IPAddress((long)(uint)ip);
                                var ip_str = ipAddress.ToString();

                                MainWindow._Dispatcher.Invoke(() =>
                                {
                                    var ip = StaticList.Where(item => item.Ip == ip_str).FirstOrDefault();
                                    if (ip is not null)
                                    {
                                        ip.Memo = memo;
                                    }
                                }
                                );
                            }
                        }
                        break;
                    }
                // 기타 응답 -------------------------------------------
                case SproxyCmd.CLIENT_CMD_DISCONNECTED:
                    {
                        // Only this view model's connected flag and message change, and
                        // Global.mainViewModel is left alone. The handler does not reconnect;
                        // reconnection comes from the ping watchdog.
                        var message = res.TryGetValue("message", out val) ? val.ToString() : "";
                        IsProxyConnected = false;
                        ProxyConnectMessage = message;
                        if (message is not null && message.Length > 0)
                        {
                            Global.log.Information(message);
                        }
                        break;
                    }
                // Connection attempts and failures both show the server's message and mark the
                // proxy as not connected. Non-empty messages are logged.
                case SproxyCmd.CLIENT_CMD_TRY_CONNECT or SproxyCmd.CLIENT_CMD_FAIL_CONNECT:
                    {
                        var message = res.TryGetValue("message", out val) ? val.ToString() : "";
                        IsProxyConnected = false;
                        ProxyConnectMessage = message;
                        if (message is not null && message.Length > 0)
                        {
                            Global.log.Information(message);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Starts the ping loop once; later calls do nothing while the static thread exists. After
        /// ReConn, a new login reply calls this again, and the existing watchdog keeps running.
        /// </summary>
        public void DisconnectChecker_Start()
        {
            if(disconnect_checker_thread is not null)
            {
                return;
            }

            disconnect_checker_thread = new Thread(new ThreadStart(delegate
            {
                try
                {
                    while (true)
                    {
                        Thread.Sleep(10 * 1000);
                        if (!SproxyConnect.SendPing(this.client))
                        {
                            // ReConn runs on this watchdog thread. The loop reads this.client on
                            // each pass, so after Init replaces the handle, the next ping uses the
                            // new client.
                            this.ReConn();
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (Exception)
                {
                }
            })
            )
            { IsBackground = true };
            disconnect_checker_thread.Start();
        }

        /// <summary>
        /// Resetting the field to null allows a later login to start a new watchdog.
        /// </summary>
        public void DisconnectChecker_Stop()
        {
            if(disconnect_checker_thread is not null)
            {
                disconnect_checker_thread.Abort();
                disconnect_checker_thread = null;
            }
        }

        /// <summary>
        /// Runs the native ProcessStart on a background thread. The thread does not keep the
        /// application alive on exit, and exceptions from the native call are swallowed on that
        /// thread.
        /// </summary>
        public void ProxyProcessStart()
        {
            process = new Thread(new ThreadStart(delegate
            {
                try
                {
                    SproxyConnect.ProcessStart(this.client);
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
            process.Start();
        }

        // 절대 StaticState를 건드리면 안된다. 재접속하면 고정 아이피는 그대로 이어지게 해야한다
        public void Disconn()
        {
            // The watchdog is stopped first, so it cannot call ReConn and restart the process
            // being torn down here. The native ProcessStop is requested before the thread is
            // aborted.
            DisconnectChecker_Stop();
            if (process != null)
            {
                try
                {
                    SproxyConnect.ProcessStop(this.client);
                }
                catch (Exception e1)
                {
                    Global.log.Information(e1.ToString());
                }
                process.Abort();
                process = null;
            }

            // Clearing proxyControl keeps the login handler from switching tabs on a control that
            // is no longer shown.
            if (MainWindow.proxyControl != null)
            {
                MainWindow.proxyControl = null;
            }
            Global.mainViewModel.IsProxyConnected = false;
        }

        // 프록시 리프레쉬
        public void ReConn()
        {
            // Stops the running process the same way Disconn does but leaves the watchdog running,
            // because this method is called from the watchdog itself.
            if (process != null)
            {
                try
                {
                    SproxyConnect.ProcessStop(this.client);
                }
                catch (Exception e1)
                {
                    Global.log.Information(e1.ToString());
                }
                process.Abort();
                process = null;
            }

            // Creates a new native client and callback from the stored arguments before the
            // process is started again, so ProxyProcessStart uses the new handle.
            Init(connect_userid, dynamic_product, DynamicProductName);
            this.ProxyProcessStart();
        }

        public void SaveIpMemo(String ip, String memo)
        {
            if(IPAddress.TryParse(ip, out var value))
            {
                var ipBigEndianByte = BitConverter.ToUInt32(value.GetAddressBytes(), 0);
                SetIpMemo(client, ipBigEndianByte, memo);
            }
        }

        /// <summary>
        /// One row of either list. Finded marks the search hit, and ExpireDate and Memo can change
        /// after the row is created.
        /// </summary>
        public class IpList : ViewModelBase
        {
            private bool _Finded = false;
            private String _ExpireDate = null;
            private String _Memo = null;
            public bool Finded 
            {
                get { return _Finded; }
                set { SetProperty(ref _Finded, value); }
            }
            /// <summary>
            /// Ip and Port do not raise change notifications, so they are set only when the row is
            /// created. FindIpProcess, the memo matching and the file export all read Ip as a
            /// dotted string.
            /// </summary>
            public String Ip { get; set; }
            public String Port { get; set; }
            public String ExpireDate
            {
                get { return _ExpireDate; }
                set { SetProperty(ref _ExpireDate, value); }
            }
            public String Memo
            {
                get { return _Memo; }
                set { SetProperty(ref _Memo, value); }
            }
            private ICommand _SaveMemo;
            public ICommand SaveMemo
            {
                get
                {
                    return _SaveMemo ?? (_SaveMemo = new RelayCommand<object>(param => SaveMemoProcess(param), param => true));
                }
            }

            /// <summary>
            /// The command parameter is the memo text, and a non-string parameter is ignored. The
            /// save goes through Global.sproxy, so it uses that instance's client handle.
            /// </summary>
            private void SaveMemoProcess(object obj)
            {
                if (obj is String memo)
                {
                    MainWindow._Dispatcher.Invoke(() =>
                    {
                        Global.sproxy.SaveIpMemo(this.Ip, memo);
                    }
                    );
                }
            }
        }

        /// <summary>
        /// No CharSet is given, so the string arguments here and in SetIpMemo are marshalled with
        /// the DllImport default, ANSI.
        /// </summary>
        [DllImport("SproxyConnect.dll", EntryPoint = "InitializeClient", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr InitializeClient(String id, String dynamic_product_key, CallbackDelegate callback);

        [DllImport("SproxyConnect.dll", EntryPoint = "ProcessStart", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ProcessStart(IntPtr client);

        [DllImport("SproxyConnect.dll", EntryPoint = "ProcessStop", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ProcessStop(IntPtr client);

        [DllImport("SproxyConnect.dll", EntryPoint = "SendGetMemo", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendGetMemo(IntPtr client);

        /// <summary>
        /// With default marshalling, the bool return is read as a 4-byte Win32 BOOL. A false result
        /// makes the watchdog reconnect.
        /// </summary>
        [DllImport("SproxyConnect.dll", EntryPoint = "SendPing", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SendPing(IntPtr client);

        [DllImport("SproxyConnect.dll", EntryPoint = "SendKillAnotherDynamic", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendKillAnotherDynamic(IntPtr client);

        [DllImport("SproxyConnect.dll", EntryPoint = "SetIpMemo", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetIpMemo(IntPtr client, uint ip, string memo);

        /// <summary>
        /// The native client calls this with a pointer to a UTF-8 JSON reply and its length in
        /// bytes, using the Cdecl convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackDelegate(IntPtr data, UIntPtr size);
        /// <summary>
        /// Static, so the delegate set by the latest Init stays reachable for as long as the native
        /// client may call it.
        /// </summary>
        public static CallbackDelegate recv_handler = null;
    }

}
