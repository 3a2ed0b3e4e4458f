/*
 * Models one purchasable product row in the client and drives its connect actions. The VPN command
 * asks the REST API whether the product may connect, and each result code either stops with a
 * dialog or falls through to connecting. Connecting then fetches the password, builds the VPN
 * object for the chosen method, swaps the main window's content to a matching control, saves the
 * last connection to the config, and calls init and then Conn. The proxy command follows the same
 * check-then-start path for the proxy product. The latency command runs one ping thread per
 * foreign server under a coordinator thread, then stores the results and re-sorts the list. All of
 * these share static state in Global and MainWindow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ZenteTia.DialogControls;
using ZenteTia.Util;
using ZenteTia.VPNTool;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;

namespace ZenteTia.ViewModel
{
    /// <summary>
    /// Properties that have backing fields go through SetProperty from ViewModelBase. The plain
    /// auto-properties below do not.
    /// </summary>
    public class ProductItem : ViewModelBase
    {
        public string ProductName { get; set; }
        /// <summary>
        /// The values this class tests are "foreign", "premium", "dynamic" and "dynamic_premium".
        /// Any other value takes the plain branches: no suffix, and the single or multi control.
        /// </summary>
        public string ProductType { get; set; }
        public string Userid { get; set; }
        public string IsFree { get; set; }
        public string Ip { get; set; }
        public string Speed { get; set; }
        public string ProxyInfo { get; set; }
        public string DynamicProductKey { get; set; }
        public string BeginDate { get; set; }
        public string EndDate { get; set; }
        public long Diff { get; set; }
        
        /// <summary>
        /// A negative value means nothing is selected. The latency check tests for &gt;= 0 before
        /// it reads the selected server, and restores the selection by IP after it sorts the list.
        /// </summary>
        private int _SelectedServerIndex;
        public int SelectedServerIndex
        {
            get => _SelectedServerIndex;
            set => SetProperty(ref _SelectedServerIndex, value);
        }

        private bool _Connected;
        public bool Connected
        {
            get => _Connected;
            set => SetProperty(ref _Connected, value);
        }

        private ObservableCollection<string> _StaticServerList;
        public ObservableCollection<string> StaticServerList
        {
            get => _StaticServerList;
            set => SetProperty(ref _StaticServerList, value);
        }

        private ObservableCollection<string> _PremiumServerList;
        public ObservableCollection<string> PremiumServerList
        {
            get => _PremiumServerList;
            set => SetProperty(ref _PremiumServerList, value);
        }

        /// <summary>
        /// The latency check replaces this collection with a sorted copy instead of sorting it in
        /// place, so anything bound to the old instance has to follow the property.
        /// </summary>
        private ObservableCollection<ForeginServerInfo> _ForeignServerList;
        public ObservableCollection<ForeginServerInfo> ForeignServerList
        {
            get => _ForeignServerList;
            set => SetProperty(ref _ForeignServerList, value);
        }

        /// <summary>
        /// The pairs have the same shape as the parameter ProxyConnectProcess accepts: Key is the
        /// product id and Value is its display name.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, string>> _ProxyDynamicProduct;
        public ObservableCollection<KeyValuePair<string, string>> ProxyDynamicProduct
        {
            get => _ProxyDynamicProduct;
            set => SetProperty(ref _ProxyDynamicProduct, value);
        }

        private ICommand _VPNConnectBtn;
        /// <summary>
        /// The command is built on first access and can always execute. Its parameter is the
        /// selected server entry.
        /// </summary>
        public ICommand VPNConnectBtn => _VPNConnectBtn ?? (_VPNConnectBtn = new RelayCommand<object>(VPNConnectProcess, x => true));
        /// <summary>
        /// Runs as async void from the command, so nothing awaits it. Every early exit (null check
        /// result, a handled error code, a failed WireGuard config) simply returns. Dialogs are
        /// shown through Dispatcher.Invoke with async lambdas. Invoke returns at the lambda's first
        /// await, so this method does not wait for the user's answer.
        /// </summary>
        private async void VPNConnectProcess(object obj)
        {
            string server_ip = "";
            ForeginServerInfo fsi = null;
            // Foreign products pass a ForeginServerInfo. Every other type passes a plain server
            // string, which may be null or the auto-select entry handled below.
            if (ProductType == "foreign")
            {
                fsi = obj as ForeginServerInfo;
                server_ip = fsi.Ip;
            }
            else
            {
                server_ip = obj as string;
            }

            // May be empty here. It falls back to "OpenVPN" once the password check passes.
            string vpn_method = Global.CONFIG["Option"]["VPN"].ToString();

            // The connection login joins the host key and user id with "@". For example, HostKey
            // "h" and Userid "u" give "h@u". Premium without the multi option, and foreign, append
            // the suffix from PRODUCT_INFO. A missing suffix gives null through ?., which
            // interpolates as nothing.
            string conn_user_id = $"{Global.HostKey}@{Userid}";
            bool is_multi = Global.CONFIG["Option"]["IsMulti"].ToBool();
            if (ProductType == "premium" && !is_multi)
            {
                conn_user_id = $"{conn_user_id}{Global.PRODUCT_INFO["PREMIUM"]["suffix"]?.ToString()}";
            }
            else if (ProductType == "foreign")
            {
                conn_user_id = $"{conn_user_id}{Global.PRODUCT_INFO["FOREIGN"]["suffix"]?.ToString()}";
            }

            JToken tmp;
            JObject result_obj = null;
            // The two calls differ only in the last flag, which is true just for premium products
            // with the multi option on.
            if (ProductType == "premium" && is_multi)
            {
                result_obj = await Global.restApi.AvailableChk(Userid, ProductType, vpn_method, DynamicProductKey, true);
            }
            else
            {
                result_obj = await Global.restApi.AvailableChk(Userid, ProductType, vpn_method, DynamicProductKey, false);
            }
            if (result_obj != null)
            {
                string kill_radacctid, kill_server_ip, kill_tunnel_ip, kill_username, url;
                // Every non-OK result is reported with code "0" before the branches below handle
                // it.
                if (result_obj["result"].ToString() != "OK")
                {
                    Global.restApi.sendErrorLog(Userid, "0", result_obj["result"].ToString());
                }
                if (result_obj["result"].ToString() == "OK")
                {
                    // On OK, a null or auto-select server is replaced by the server's suggested
                    // "goodserver" when one is present. Otherwise the value stays as it was. A
                    // result string that matches none of these branches also falls through to the
                    // connection steps.
                    if (server_ip == null || server_ip == "자동")
                    {
                        string good_server = result_obj.TryGetValue("goodserver", out tmp) ? tmp.ToString() : "";
                        if (good_server.Length > 0) { server_ip = good_server; }
                    }
                }
                else if (result_obj["result"].ToString() == "NO_IP")
                {
                    // On NO_IP the connection stops. If the user confirms and a pay_url came back,
                    // the password is fetched again and posted with the user id and that URL to
                    // the site's page through BrowserRequest.POST. A password result other than
                    // "OK" posts nothing.
                    url = result_obj.TryGetValue("pay_url", out tmp) ? tmp.ToString() : "";
                    MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () =>
                    {
                        ConfirmMessage confirm = new ConfirmMessage("서비스 사용기간이 만료되었습니다. 연장 하시겠습니까?", "알림");
                        var result = await DialogHost.Show(confirm, "MainWindow");

                        if (result is bool clicked && clicked && url.Length > 0)
                        {
                            string user_id = Global.mainViewModel.userInfo["userid"]?.ToString();

                            var (user_pass, pass_error) = await Global.restApi.getPassword();
                            if (pass_error == "OK")
                            {
                                Dictionary<string, string> args = new Dictionary<string, string>
                                {
                                    { "content", "login" },
                                    { "myip_id", user_id },
                                    { "myip_password", user_pass },
                                    { "url", url }
                                };
                                BrowserRequest.POST($"{Global.WEBSITE}/service/myip/myip_cs_contents.php", args);
                            }
                        }
                    }));
                    return;
                }
                else if (result_obj["result"].ToString() == "ALEADY_LOGGED_IN")
                {
                    // Any field missing from the response becomes an empty string. Without a
                    // radacctid nothing is shown and the method returns. With one, Connected is
                    // set first, then the user is asked whether to end the existing session.
                    kill_radacctid = result_obj.TryGetValue("radacctid", out tmp) ? tmp.ToString() : "";
                    kill_server_ip = result_obj.TryGetValue("server_ip", out tmp) ? tmp.ToString() : "";
                    kill_tunnel_ip = result_obj.TryGetValue("tunnel_ip", out tmp) ? tmp.ToString() : "";
                    kill_username = result_obj.TryGetValue("username", out tmp) ? tmp.ToString() : "";
                    if (kill_radacctid.Length > 0)
                    {
                        Connected = true;
                        MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () =>
                        {
                            ConfirmMessage confirm = new ConfirmMessage("이미 연결되어 있거나 기존 연결이 종료되지 않았습니다. 강제종료 하시겠습니까?", "알림");
                            var result = await DialogHost.Show(confirm, "MainWindow");
                            if (result is bool clicked && clicked)
                            {
                                bool kill_result = false;
                                // Foreign sessions are ended through the management socket. All
                                // other types end them through the REST API. The notice is shown
                                // only if the kill request reports success.
                                if (ProductType == "foreign")
                                {
                                    kill_result = await Global.manageSocket.AnotherVPNDisconnect(kill_username, kill_tunnel_ip, kill_server_ip);
                                }
                                else {
                                    kill_result = await Global.restApi.KillLoggedin(kill_radacctid, kill_server_ip, kill_username, kill_tunnel_ip);
                                }
                                
                                if (kill_result)
                                {
                                    await DialogHost.Show(new AlertMessage("강제종료를 요청하였습니다. 새로고침을 눌러서 상태를 확인하세요.", "알림"), "MainWindow");
                                }
                            }
                        }));
                    }
                    return;
                }
                else if (result_obj["result"].ToString() == "ALEADY_USE_IP")
                {
                    // Marks the item as connected on the UI thread and only informs the user. No
                    // connection is attempted.
                    MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () => {
                        Connected = true;
                        await DialogHost.Show(new AlertMessage("현재 사용중인 아이피 입니다.", "알림"), "MainWindow");
                    }));
                    return;
                }
                else if (result_obj["result"].ToString() == "FAIL")
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () => {
                        await DialogHost.Show(new AlertMessage("VPN 접속을 준비하는데 오류가 있습니다.", "알림"), "MainWindow");
                    }));
                    return;
                }
                else if (result_obj["result"].ToString() == "NOVPN")
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () => {
                        await DialogHost.Show(new AlertMessage("서버에서 지원하지 않는 접속 방법입니다. 다른 방식을 선택해 주세요.", "알림"), "MainWindow");
                    }));
                    return;
                }
            }
            else
            {
                return;
            }
            // A second password request. "OK" with a non-empty password connects, "CHANGED" logs
            // the user out, and anything else shows a retry notice.
            var (pass, error) = await Global.restApi.getPassword();

            if (error == "OK" && pass.Length > 0)
            {
                if (Global.vpn != null)
                {
                    Global.vpn = null;
                }

                if (vpn_method == null || vpn_method.Length == 0) { vpn_method = "OpenVPN"; }
                // A foreign server's Method holds a comma-separated list of method names. If the
                // chosen method is not a substring of it, the first listed name is mapped to its
                // canonical spelling, then saved to the view model and the config. Example: Method
                // "wireguard,openvpn" with "PPTP" chosen gives "WireGuard". The first entry is
                // compared as-is against lowercased names, so it only matches when it is already
                // lowercase. No match leaves vpn_method unchanged.
                if (ProductType == "foreign" && fsi.Method.IndexOf(vpn_method.ToLower()) <= -1)
                {
                    string check_method = fsi.Method.Split(',')[0];
                    foreach (string supported_method in new string[] { "OpenVPN", "PPTP", "L2TP/IPSec", "WireGuard" })
                    {
                        if (supported_method.ToLower() == check_method)
                        {
                            vpn_method = supported_method;
                            Global.mainViewModel.VpnMethod = vpn_method;
                            Global.CONFIG["Option"]["VPN"] = vpn_method;
                            Global.SaveConfig();
                            break;
                        }
                    }
                }

                // PPTP, L2TP/IPSec and "ikev2" share the RAS-based implementation, OpenVPN has its
                // own, and WireGuard first needs a per-user config from the server.
                switch (vpn_method)
                {
                    case "PPTP":
                    case "L2TP/IPSec":
                    case "ikev2":
                        Global.vpn = new RasVpn();
                        break;
                    case "OpenVPN":
                        Global.vpn = new Ovpn();
                        break;
                    case "WireGuard":
                        // The config is requested for the full login id (with suffix) and the
                        // chosen server. It counts as usable only when "result" is true. Any key
                        // missing from it becomes an empty string passed to WG.
                        var wgconfigs = await Global.restApi.GetWgConfigs(conn_user_id, server_ip);
                        if (wgconfigs != null && wgconfigs.TryGetValue("result", out tmp) && tmp.ToObject<bool>())
                        {
                            string client_real_ip = wgconfigs.TryGetValue("client_real_ip", out tmp) ? tmp.ToString() : "";
                            string client_private_key = wgconfigs.TryGetValue("client_private_key", out tmp) ? tmp.ToString() : "";
                            string client_public_key = wgconfigs.TryGetValue("client_public_key", out tmp) ? tmp.ToString() : "";
                            string ip = wgconfigs.TryGetValue("ip", out tmp) ? tmp.ToString() : "";
                            string server_public_key = wgconfigs.TryGetValue("server_public_key", out tmp) ? tmp.ToString() : "";
                            Global.vpn = new WG(client_real_ip, client_private_key, client_public_key, ip ,server_public_key);
                        }
                        else
                        {
                            MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () => {
                                await DialogHost.Show(new AlertMessage("VPN 접속을 준비하는데 오류가 있습니다.", "알림"), "MainWindow");
                            }));
                            return;
                        }
                        break;
                }

                // Picks the status control. Dynamic types use the multi control, foreign uses its
                // own control, any other type uses the multi control when the multi option is on
                // and the single control otherwise. Each branch replaces the static control
                // instance and shows its Content on the UI thread.
                if (ProductType == "dynamic" || ProductType == "dynamic_premium")
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(() => {
                        if (MainWindow.multiVpnControl != null)
                        {
                            MainWindow.multiVpnControl = null;
                        }
                        MainWindow.multiVpnControl = new MultiVPNControl();
                        MainWindow._MainWindow.Content_View.Content = MainWindow.multiVpnControl.Content;
                        MainWindow._MainWindow.Content_View.Visibility = Visibility.Visible;
                    });
                }
                else if (ProductType == "foreign")
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(() => {
                        if (MainWindow.foreignVpnControl != null)
                        {
                            MainWindow.foreignVpnControl = null;
                        }
                        MainWindow.foreignVpnControl = new ForeignVPNControl();
                        MainWindow._MainWindow.Content_View.Content = MainWindow.foreignVpnControl.Content;
                        MainWindow._MainWindow.Content_View.Visibility = Visibility.Visible;
                    });
                }
                else if (is_multi)
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(() => {
                        if (MainWindow.multiVpnControl != null)
                        {
                            MainWindow.multiVpnControl = null;
                        }
                        MainWindow.multiVpnControl = new MultiVPNControl();
                        MainWindow._MainWindow.Content_View.Content = MainWindow.multiVpnControl.Content;
                        MainWindow._MainWindow.Content_View.Visibility = Visibility.Visible;
                    });
                }
                else
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(() => {
                        if (MainWindow.singleVpnControl != null)
                        {
                            MainWindow.singleVpnControl = null;
                        }
                        MainWindow.singleVpnControl = new SingleVPNControl();
                        MainWindow._MainWindow.Content_View.Content = MainWindow.singleVpnControl.Content;
                        MainWindow._MainWindow.Content_View.Visibility = Visibility.Visible;
                    });
                }

                // The last connection is saved before connecting, including the suffixed login id
                // and the server resolved above.
                Global.CONFIG["Entry"]["LastConnectUserID"] = conn_user_id;
                Global.CONFIG["Entry"]["LastServer"] = server_ip;
                Global.CONFIG["Entry"]["LastProductName"] = ProductName;
                Global.CONFIG["Entry"]["LastProductType"] = ProductType;
                Global.CONFIG["Entry"]["LastDynamicProductKey"] = DynamicProductKey;
                Global.CONFIG["Entry"]["LastSpeed"] = Speed;
                Global.SaveConfig();

                // init takes the multi option as 1 or 0. For non-foreign products fsi is still
                // null here.
                Global.vpn.init(vpn_method, conn_user_id, pass, server_ip, ProductName, ProductType, DynamicProductKey, is_multi ? 1 : 0, EndDate, Speed, fsi);
                Global.vpn.Conn();
            }
            else if (error == "CHANGED")
            {
                MainWindow._MainWindow.Logout("패스워드가 변경되었습니다. 다시 로그인해 주세요.", false);
            }
            else
            {
                MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () => {
                    await DialogHost.Show(new AlertMessage("서버에서 정보를 받아오지 못했습니다. 다시 시도해 주세요.", "알림"), "MainWindow");
                }));
            }
        }

        private ICommand _ProxyConnectBtn;
        /// <summary>
        /// The parameter is optional. Anything other than a string pair leaves the dynamic product
        /// id and name empty.
        /// </summary>
        public ICommand ProxyConnectBtn => _ProxyConnectBtn ?? (_ProxyConnectBtn = new RelayCommand<object>(ProxyConnectProcess, x => true));
        private async void ProxyConnectProcess(object obj)
        {
            string dynamic_product = "";
            string dynamic_product_name = "";

            if (obj is KeyValuePair<string, string> p)
            {
                dynamic_product = p.Key;
                dynamic_product_name = p.Value;
            }

            // The check uses product type "proxy" with no method or key. Only "OK" and
            // "NO_PROXY_IP" are acted on. Any other result, or a null one, does nothing.
            JObject result_obj = await Global.restApi.AvailableChk(Userid, "proxy", "", "", false);
            if (result_obj != null && result_obj["result"].ToString() == "OK")
            {
                if (Global.sproxy != null)
                {
                    Global.sproxy = null;
                }
                // Init has to run before ProxyProcessStart, because it hands the user and dynamic
                // product to the new connection object.
                Global.sproxy = new SproxyConnect();
                Global.sproxy.Init(Userid, dynamic_product, dynamic_product_name);
                Global.sproxy.ProxyProcessStart();

                if (MainWindow.proxyControl != null)
                {
                    MainWindow.proxyControl = null;
                }
                // Unlike the VPN path, the control is swapped on the calling thread, after the
                // await, rather than through the dispatcher.
                MainWindow.proxyControl = new ProxyControl();
                MainWindow._MainWindow.Content_View.Content = MainWindow.proxyControl.Content;
                MainWindow._MainWindow.Content_View.Visibility = Visibility.Visible;

                JObject proxy_chk = await Global.restApi.ProxyDynamicUpdateChk(Userid);
                if (proxy_chk != null)
                {
                    JToken tmp;
                    // Compares the server's "update" stamp with the one stored in the config at
                    // the last download. A missing stamp counts as 0. Only a newer stamp queues
                    // the five-second snackbar telling the user to save the IP again.
                    long last_download = Global.CONFIG["Entry"]["ProxyDynamicLastDownload"].ToInt();
                    long last_update = proxy_chk.TryGetValue("update", out tmp) ? tmp.ToObject<long>() : 0;
                    
                    if (last_update > last_download)
                    {
                        MainWindow._MainWindow.Dispatcher.Invoke(() => {
                            // A failure while queueing the notice is ignored, so it cannot break
                            // the proxy start that already happened.
                            try
                            {
                                if (MainWindow.proxyControl != null)
                                {
                                    MainWindow.proxyControl.ProxySnackBar.MessageQueue?.Enqueue("유동 IP 대역대가 갱신되었습니다. IP 저장을 다시 해서 사용해 주세요.", null, null, null, false, true, TimeSpan.FromSeconds(5));
                                }
                            }
                            catch (Exception) { }
                        });
                    }
                }
            }
            else if (result_obj != null && result_obj["result"].ToString() == "NO_PROXY_IP")
            {
                MainWindow._MainWindow.Dispatcher.Invoke(new Action(async () => {
                    await DialogHost.Show(new AlertMessage("사용 가능한 프록시 상품이 없습니다.", "알림"), "MainWindow");
                }));
            }
        }
        
        /// <summary>
        /// Decides what the latency command does: when true it stops a running check, when false it
        /// starts one. The start path sets it true after launching the coordinator. The coordinator
        /// sets it false when it finishes or when it catches any exception, including the abort
        /// from the stop path.
        /// </summary>
        private bool _IsForeignLatencyChecking;
        public bool IsForeignLatencyChecking
        {
            get => _IsForeignLatencyChecking;
            set => SetProperty(ref _IsForeignLatencyChecking, value);
        }

        /// <summary>
        /// Drives the button's progress: 0 when idle, 5 at start, then a step per finished server.
        /// </summary>
        private int _ForeignLatencyCheckBtnProgress;
        public int ForeignLatencyCheckBtnProgress
        {
            get => _ForeignLatencyCheckBtnProgress;
            set => SetProperty(ref _ForeignLatencyCheckBtnProgress, value);
        }

        /// <summary>
        /// Coordinator thread of the current check. It waits for all ping threads, then stores and
        /// sorts the results.
        /// </summary>
        private Thread ping_main_thread;
        
        private ICommand _ForeignLatencyCheckStart;
        public ICommand ForeignLatencyCheckStart => _ForeignLatencyCheckStart ?? (_ForeignLatencyCheckStart = new DelegateCommand(this.ForeignLatencyCheck));
        /// <summary>
        /// A toggle. Stopping aborts every ping thread still alive and the coordinator, then resets
        /// progress. Errors from aborting a single thread are ignored so the rest still get
        /// aborted.
        /// </summary>
        private void ForeignLatencyCheck()
        {
            if (IsForeignLatencyChecking)
            {
                foreach (Thread p in ping_thread)
                {
                    try
                    {
                        if (p != null && p.IsAlive)
                        {
                            p.Abort();
                        }
                    }
                    catch (Exception) { }
                }
                if (ping_main_thread != null && ping_main_thread.IsAlive)
                {
                    ping_main_thread.Abort();
                }
                ForeignLatencyCheckBtnProgress = 0;
            }
            else
            {
                ForeignLatencyCheckBtnProgress = 5;
                ping_main_thread = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        // One count per server. Each worker signals once when it finishes normally
                        // or is aborted, so Wait below returns after the last one. An empty list
                        // gives a count of 0, and Wait returns at once.
                        CountdownEvent totalCountEvent = new CountdownEvent(ForeignServerList.Count());
                        foreach (ForeginServerInfo server in ForeignServerList)
                        {
                            // The IP is copied into a local before the closure is built, so each
                            // worker pings its own server.
                            string ip = server.Ip;
                            Thread pt = new Thread(new ThreadStart(() =>
                            {
                                // Each worker runs a hidden cmd with redirected streams and sets
                                // console code page 437 before pinging. The parsing below looks
                                // for the English "Average = " text.
                                System.Diagnostics.ProcessStartInfo pstart = new System.Diagnostics.ProcessStartInfo();
                                System.Diagnostics.Process process = new System.Diagnostics.Process();
                                try
                                {
                                    pstart.FileName = "cmd";
                                    pstart.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                                    pstart.CreateNoWindow = true;
                                    pstart.UseShellExecute = false;
                                    pstart.RedirectStandardOutput = true;
                                    pstart.RedirectStandardInput = true;
                                    pstart.RedirectStandardError = true;
                                    process.StartInfo = pstart;
                                    process.StartInfo.Verb = "runas";
                                    process.Start();
                                    process.StandardInput.Write("chcp 437" + Environment.NewLine);
                                    // The ping runs only for a value that starts with a letter or
                                    // digit and then holds only letters, digits, dots, colons and
                                    // hyphens, so nothing else reaches the command line. A value
                                    // that fails the test produces no average, and the server is
                                    // marked BAD.
                                    if (Regex.IsMatch(ip ?? "", @"^[A-Za-z0-9][A-Za-z0-9.:\-]*$"))
                                    {
                                        process.StandardInput.Write("ping -n 5 -w 1000 " + ip + Environment.NewLine);
                                    }
                                    process.StandardInput.Close();
                                    string stdout = process.StandardOutput.ReadToEnd();
                                    if (stdout.Contains("Average = "))
                                    {
                                        // For output containing "Average = 42ms", the text from
                                        // the marker is split on "=". The second part, trimmed, is
                                        // "42ms...", and the part before "ms" gives "42". An
                                        // unparsable number is ignored and leaves the server's
                                        // values as they were.
                                        string average_text = stdout.Substring(stdout.IndexOf("Average = ")).Split(new string[] { "=" }, StringSplitOptions.None)[1].Trim();
                                        string average_ms = average_text.Substring(0, average_text.IndexOf("ms")).Trim();
                                        if (average_ms != null && average_ms.Length > 0)
                                        {
                                            try
                                            {
                                                int latency = int.Parse(average_ms);
                                                // Servers are matched by IP, so with duplicate IPs
                                                // only the first one gets the result.
                                                ForeginServerInfo fsi = ForeignServerList.Where(z => z.Ip == ip).FirstOrDefault();
                                                if (fsi != null)
                                                {
                                                    fsi.Latency = latency;
                                                    fsi.Status = Global.getForeignStatus(latency);
                                                }
                                            }
                                            catch (FormatException) { }
                                        }
                                    }
                                    else
                                    {
                                        ForeginServerInfo fsi = ForeignServerList.Where(z => z.Ip == ip).FirstOrDefault();
                                        if (fsi != null)
                                        {
                                            // A Latency of -1 marks an unreachable server. The
                                            // sort after the check puts these servers last.
                                            fsi.Latency = -1;
                                            fsi.Status = "BAD";
                                        }
                                    }

                                    // Each finished ping adds floor(100 / server count) on top of
                                    // the starting value of 5. With 3 servers that is 33 each, so
                                    // the bar reaches 5 + 99 = 104. With more than 100 servers the
                                    // step is 0 and the bar never moves past 5.
                                    // Workers may finish together, so they add one at a time.
                                    lock (totalCountEvent)
                                    {
                                        ForeignLatencyCheckBtnProgress += (int)Math.Floor((1d / ForeignServerList.Count()) * 100);
                                    }
                                    process.Close();
                                    totalCountEvent.Signal();
                                }
                                catch (ThreadAbortException)
                                {
                                    process.Close();
                                    totalCountEvent.Signal();
                                }
                            }));
                            pt.IsBackground = true;
                            pt.Start();
                            ping_thread.Add(pt);
                        }
                        // Blocks the coordinator until every worker has signalled.
                        totalCountEvent.Wait();

                        // The flag is cleared before the results are written, so the button
                        // returns to its start state even if the later steps throw.
                        IsForeignLatencyChecking = false;
                        JObject result_obj = new JObject();
                        foreach (ForeginServerInfo fsi in ForeignServerList)
                        {
                            // Builds a JSON object that maps each IP to its latency in ms, with -1
                            // for unreachable. Two servers with the same IP make Add throw. The
                            // outer catch then skips the file, the progress reset and the sort.
                            result_obj.Add(fsi.Ip, fsi.Latency);
                        }
                        // Written under the Program Files folder. If the write throws, the outer
                        // catch skips the progress reset and the sort.
                        File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\server_ping_result.json", result_obj.ToString());
                        ForeignLatencyCheckBtnProgress = 0;

                        string current_server_ip = "";
                        // The selected server's IP is remembered because sorting changes its
                        // index.
                        if (SelectedServerIndex >= 0)
                        {
                            current_server_ip = ForeignServerList[SelectedServerIndex].Ip;
                        }
                        // Reachable servers come first, since false sorts before true, and then
                        // everything is ordered by ascending latency. Example: latencies 120, -1
                        // and 35 become 35, 120, -1.
                        ForeignServerList = new ObservableCollection<ForeginServerInfo>(ForeignServerList.OrderBy(x => x.Latency < 0).ThenBy(x => x.Latency));
                        if (current_server_ip.Length > 0)
                        {
                            // The selection moves to the new position of the same IP, or to 0 if
                            // that IP is gone.
                            SelectedServerIndex = ForeignServerList.Select((item, i) => new { item, i }).Where(x => x.item.Ip == current_server_ip).FirstOrDefault()?.i ?? 0;
                        }
                    }
                    catch (Exception) { IsForeignLatencyChecking = false; }
                }));
                // Background threads do not keep the process alive when the application exits.
                ping_main_thread.IsBackground = true;
                ping_main_thread.Start();

                IsForeignLatencyChecking = true;
            }
        }
        /// <summary>
        /// Worker threads are added here by the coordinator while the stop path may enumerate the
        /// bag on the UI thread. The bag is only ever added to, so it also holds threads from
        /// earlier runs. The IsAlive check skips those.
        /// </summary>
        public ConcurrentBag<Thread> ping_thread = new ConcurrentBag<Thread>();
    }
}
