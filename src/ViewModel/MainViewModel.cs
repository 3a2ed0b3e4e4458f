/*
 * Backs the main window's bindings. The constructor loads the saved configuration, fills the fixed
 * product-filter and VPN-method choices, sets up the Serilog file logger and restores options from
 * Global.CONFIG. refreshUserInfo fetches the account JSON through Global.restApi into userInfo.
 * setUserInfoToProductList then turns that JSON into ProductItem rows in ProductList, filtered by
 * ViewProduct and shaped by IsMulti. Each command wraps a *Process method; most write one option
 * into Global.CONFIG and call Global.SaveConfig, and the filter and multi commands also rebuild
 * the list, with LoadingProductListCompleted false while that runs.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using static System.Environment;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Reflection;

namespace ZenteTia.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Filter choices shown to the user. The same strings are compared against ViewProduct in
        /// setUserInfoToProductList and stored under Option/ViewProduct.
        /// </summary>
        private ObservableCollection<string> _ViewProductList;
        /// <summary>
        /// VPN methods offered. A saved Option/VPN value must match one of these four strings
        /// exactly, or the constructor's First() throws.
        /// </summary>
        private ObservableCollection<string> _VpnMethodList;
        /// <summary>
        /// Rows bound to the product view. Rebuilds clear and refill this same collection instead
        /// of replacing it, so bindings keep one instance.
        /// </summary>
        private ObservableCollection<ProductItem> _ProductList;
        /// <summary>
        /// Last account JSON returned by Global.restApi.getUserInfo. It is null before the first
        /// load and while a refresh is waiting on the server, and setUserInfoToProductList does
        /// nothing while it is null.
        /// </summary>
        public JObject userInfo = null;

        public MainViewModel()
        {
            {
                // Must run first, because every later step in the constructor reads Global.CONFIG.
                Global.ReadConfig();

                // Backing fields are assigned directly, so no property-change notifications are
                // raised during construction.
                _IsVPNConnected = false;
                _IsProxyConnected = false;
                _IsLoggedIn = false;

                _ViewProductList = new ObservableCollection<string>();
                // The first entry, "상품전체", lets every product group through in
                // setUserInfoToProductList and is the fallback when no filter is saved.
                _ViewProductList.Add("상품전체");
                _ViewProductList.Add("고정IP");
                _ViewProductList.Add("KT고정IP");
                _ViewProductList.Add("유동IP");
                _ViewProductList.Add("KT유동IP");
                _ViewProductList.Add("프록시");

                _VpnMethodList = new ObservableCollection<string>();
                _VpnMethodList.Add("OpenVPN");
                _VpnMethodList.Add("PPTP");
                _VpnMethodList.Add("L2TP/IPSec");
                _VpnMethodList.Add("WireGuard");

                _Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Replaces the global Serilog logger. Information and above go to log.txt under
                // Program Files\ZenteTia\logs, with a new file each day or when a file reaches
                // 1,073,741,824 bytes. At most 31 files are kept.
                Log
                    .Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.File(GetFolderPath(SpecialFolder.ProgramFiles) + "\\ZenteTia\\logs\\log.txt",
                        rollingInterval: Serilog.RollingInterval.Day,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024, //1024MB
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 31)
                    .CreateLogger();

                _ProductList = new ObservableCollection<ProductItem>();

                _IsMulti = Global.CONFIG["Option"]["IsMulti"].ToBool();

                // An empty saved filter falls back to the first entry. A non-empty value that
                // matches no entry leaves _ViewProduct null; then no product group in
                // setUserInfoToProductList matches and the list stays empty.
                var view_product = Global.CONFIG["Option"]["ViewProduct"].ToString();
                if (view_product != null && view_product.Length > 0)
                {
                    _ViewProduct = _ViewProductList.Where(o => o == view_product).FirstOrDefault();
                }
                else
                {
                    _ViewProduct = _ViewProductList.FirstOrDefault();
                }

                // Unlike the filter lookup this uses First(). A saved value outside _VpnMethodList
                // throws InvalidOperationException and the constructor fails; an empty value
                // selects "OpenVPN".
                var vpn_method = Global.CONFIG["Option"]["VPN"].ToString();
                if (vpn_method != null && vpn_method.Length > 0)
                {
                    _VpnMethod = _VpnMethodList.Where(o => o == vpn_method).First();
                }
                else
                {
                    _VpnMethod = _VpnMethodList.Where(o => o == "OpenVPN").First();
                }
            }

            // The remembered user id is loaded whatever IdPwSave holds. SaveIDPassChangedProcess
            // blanks it in the configuration when saving is turned off.
            _Userid = Global.CONFIG["Entry"]["Userid"].ToString();
            _IdPwSave = Global.CONFIG["Option"]["IdPwSave"].ToBool();
            _HideAlertTray = Global.CONFIG["Option"]["HideAlertTray"].ToBool();
        }

        private bool _HideAlertTray = false;
        /// <summary>
        /// Bound check-box value. The setter only raises a notification; persisting happens in
        /// HideAlertTrayChangedProcess.
        /// </summary>
        public bool HideAlertTray
        {
            get { return _HideAlertTray; }
            set { SetProperty(ref _HideAlertTray, value); }
        }
        private ICommand _HideAlertTrayChanged;
        public ICommand HideAlertTrayChanged
        {
            get
            {
                // Created on first read and cached, so every binding shares one command instance.
                // The CanExecute predicate always returns true; the other commands below follow
                // the same pattern.
                return _HideAlertTrayChanged ?? (_HideAlertTrayChanged = new RelayCommand<object>((x) =>
                {
                    HideAlertTrayChangedProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        public void HideAlertTrayChangedProcess(object obj)
        {
            // obj as bool? turns anything that is not a bool, including null, into false before it
            // is stored and saved.
            Global.CONFIG["Option"]["HideAlertTray"] = (obj as bool?).GetValueOrDefault();
            Global.SaveConfig();
        }

        private string _Userid = null;
        public string Userid
        {
            get { return _Userid; }
            set { SetProperty(ref _Userid, value); }
        }

        private bool _IdPwSave = false;
        public bool IdPwSave
        {
            get { return _IdPwSave; }
            set { SetProperty(ref _IdPwSave, value); }
        }
        private ICommand _SaveIDPassChanged;
        public ICommand SaveIDPassChanged
        {
            get
            {
                return _SaveIDPassChanged ?? (_SaveIDPassChanged = new RelayCommand<object>((x) =>
                {
                    SaveIDPassChangedProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        public void SaveIDPassChangedProcess(object obj)
        {
            // Same conversion as for HideAlertTray: a non-bool or null parameter counts as
            // unchecked.
            bool _IsSavePassword = (obj as bool?).GetValueOrDefault();
            Global.CONFIG["Option"]["IdPwSave"] = _IsSavePassword;
            // Turning saving off blanks the stored user id and password before the save. The
            // Userid property in memory keeps its current value.
            if (_IsSavePassword == false)
            {
                Global.CONFIG["Entry"]["Userid"] = "";
                Global.CONFIG["Entry"]["Password"] = "";
            }
            Global.SaveConfig();
        }
        public ObservableCollection<ProductItem> ProductList
        {
            get { return _ProductList; }
            set { SetProperty(ref _ProductList, value); }
        }

        /// <summary>
        /// Row count, set once after each rebuild and reset to 0 when a rebuild starts.
        /// </summary>
        private int _ProductListCount = 0;
        public int ProductListCount
        {
            get { return _ProductListCount; }
            set { SetProperty(ref _ProductListCount, value); }
        }

        /// <summary>
        /// When true, static and premium products collapse into one summary row each. Dynamic,
        /// proxy and foreign rows are built the same way either way.
        /// </summary>
        private bool _IsMulti = false;
        public bool IsMulti
        {
            get { return _IsMulti; }
            set { SetProperty(ref _IsMulti, value); }
        }
        private ICommand _SetMulti;
        public ICommand SetMulti
        {
            get
            {
                return _SetMulti ?? (_SetMulti = new RelayCommand<object>((x) =>
                {
                    SetMultiProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        public void SetMultiProcess(object obj)
        {
            // Hard cast: a null or non-bool parameter throws here, before anything is saved.
            IsMulti = (bool)obj;
            Global.CONFIG["Option"]["IsMulti"] = IsMulti;
            Global.SaveConfig();
            // Clears at once so the old layout disappears. refreshUserInfo then reloads from the
            // server instead of reusing userInfo. Because it is async void, this method returns
            // before the new rows exist.
            ProductList.Clear();
            refreshUserInfo();
        }

        /// <summary>
        /// Rebuilds ProductList from the cached userInfo with no network call. It builds the shared
        /// server-choice lists, clears the rows, then adds rows group by group (static, premium,
        /// dynamic, dynamic premium, proxy, foreign), each group gated by ViewProduct, and finally
        /// publishes the count.
        /// </summary>
        public void setUserInfoToProductList()
        {
            // Returns before clearing, so a null userInfo leaves ProductList exactly as it was.
            if (userInfo == null)
                return;

            // as JObject yields null when the key is missing or is not an object. The VPN groups
            // below are then skipped, and the foreign group reads through ?. for the same reason.
            JObject vpn_service_info = userInfo["vpn_service_info"] as JObject;
            JObject proxy_service_info = userInfo["proxy_service_info"] as JObject;

            // Server choices for static rows. Index 0 is "자동", followed by each entry of
            // Global.STATIC_SERVER_LIST cast to string. One instance is shared by every static row
            // built in this call.
            ObservableCollection<string> _StaticServerList = new ObservableCollection<string>();
            _StaticServerList.Add("자동");
            if (Global.STATIC_SERVER_LIST != null)
            {
                foreach (var s in Global.STATIC_SERVER_LIST)
                {
                    string _ip = (string)s;
                    _StaticServerList.Add(_ip);
                }
            }

            // Same layout for premium rows, taken from Global.PREMIUM_SERVER_LIST.
            ObservableCollection<string> _PremiumServerList = new ObservableCollection<string>();
            _PremiumServerList.Add("자동");
            if (Global.PREMIUM_SERVER_LIST != null)
            {
                foreach (var s in Global.PREMIUM_SERVER_LIST)
                {
                    string _ip = (string)s;
                    _PremiumServerList.Add(_ip);
                }
            }


            // Foreign servers have no "자동" entry, so index 0 is the first real server. Missing
            // keys become empty strings, and every entry starts with Status "unknown" until ping
            // results are applied further down.
            var _ForeignServerList = new ObservableCollection<ForeginServerInfo>();
            if (Global.FOREIGN_SERVER_LIST != null)
            {
                foreach (var s in Global.FOREIGN_SERVER_LIST)
                {
                    JObject _foreign = (JObject)s;
                    string Ip = _foreign.TryGetValue("ip", out var _ip) ? _ip.ToString() : "";
                    string FQDN = _foreign.TryGetValue("fqdn", out _ip) ? _ip.ToString() : "";
                    string Servername = _foreign.TryGetValue("servername", out _ip) ? _ip.ToString() : "";
                    string Country = _foreign.TryGetValue("country", out _ip) ? _ip.ToString() : "";
                    string Method = _foreign.TryGetValue("method", out _ip) ? _ip.ToString() : "";
                    _ForeignServerList.Add(new ForeginServerInfo()
                    {
                        Ip = Ip,
                        FQDN = FQDN,
                        Servername = Servername,
                        Country = Country,
                        Method = Method,
                        Status = "unknown"
                    });
                }
            }

            // Cleared after the server lists are built and before any row is added, so each call
            // yields only the rows for the current filter.
            ProductList.Clear();

            if (vpn_service_info != null)
            {
                // Each product group runs only when ViewProduct is "상품전체" or that group's own
                // entry.
                if (ViewProduct == "상품전체" || ViewProduct == "고정IP")
                {
                    JArray static_list = vpn_service_info["static"] as JArray;
                    if (static_list != null && static_list.Count > 0)
                    {
                        // IndexOf counts the "자동" slot. For STATIC_SERVER_LIST ["a", "b"] and
                        // LastServer "b" the index is 2; an empty or unknown LastServer keeps 0.
                        int _server_index = 0;//기본값 자동
                        var _server_ip = Global.CONFIG["Entry"]["LastServer"].ToString();
                        if (_server_ip != null && _server_ip.Length > 0 && _StaticServerList.IndexOf(_server_ip) > -1)
                        {
                            _server_index = _StaticServerList.IndexOf(_server_ip);
                        }

                        // Multi mode adds one summary row for all static items: Ip "전체", the
                        // account user id with no suffix, the latest end date, and Connected
                        // false.
                        if (IsMulti)
                        {
                            string _end_date_max = "";
                            string _ProductType = "static";
                            string _ProductName = Global.PRODUCT_INFO["STATIC"]["name"]?.ToString();
                            string _Userid = userInfo["userid"].ToString();
                            foreach (var item in static_list)
                            {
                                string _end_date = ((JObject)item).TryGetValue("end_date", out var _val) ? _val.ToString() : "";
                                // Ordinal string comparison only picks the latest date when every
                                // end_date has the same fixed-width format.
                                if (_end_date.Length > 0 && _end_date_max.CompareTo(_end_date) < 0)
                                    _end_date_max = _end_date;
                            }
                            // Substring(0, 10) keeps only the leading date part, so "2024-05-31
                            // 23:59:59" becomes "2024-05-31". If no item has an end_date,
                            // _end_date_max stays "" and Substring throws.
                            _end_date_max = _end_date_max.Substring(0, 10);

                            ProductList.Add(new ProductItem()
                            {
                                ProductName = _ProductName,
                                ProductType = _ProductType,
                                Userid = _Userid,
                                Ip = "전체",
                                EndDate = _end_date_max,
                                StaticServerList = _StaticServerList,
                                SelectedServerIndex = _server_index,
                                Connected = false
                            });

                        }
                        else
                        {
                            // Single mode adds one row per static item. Every row references the
                            // same _StaticServerList and starts on the same server index.
                            foreach (var item in static_list)
                            {
                                JObject static_item = (JObject)item;

                                string _Userid = null;
                                string _ProductType = "static";
                                string _ProductName = Global.PRODUCT_INFO["STATIC"]["name"]?.ToString();
                                string _IsFree = static_item.TryGetValue("isfree", out var _val) ? _val.ToString() : "";
                                int _id_num = static_item.TryGetValue("id_num", out _val) ? _val.ToObject<int>() : -1;
                                // Row id is the account userid plus "@" plus id_num. For example,
                                // userid "abc" with id_num 3 gives "abc@3", and a missing id_num
                                // gives "abc@-1".
                                _Userid = userInfo["userid"]?.ToString() + "@" + _id_num.ToString();
                                string _ip = static_item.TryGetValue("ip", out _val) ? _val.ToString() : "";
                                string _begin_date = static_item.TryGetValue("begin_date", out _val) ? _val.ToString() : "";
                                string _end_date = static_item.TryGetValue("end_date", out _val) ? _val.ToString() : "";
                                // Keeps the first 10 characters, the date part. An end_date
                                // shorter than 10 characters, including a missing one, throws
                                // ArgumentOutOfRangeException. The other groups trim their dates
                                // the same way.
                                _end_date = _end_date.Substring(0, 10);
                                // diff defaults to -1 when absent, and connected defaults to
                                // false.
                                long _diff = static_item.TryGetValue("diff", out _val) ? _val.ToObject<long>() : -1;
                                bool _connected = static_item.TryGetValue("connected", out _val) ? _val.ToObject<bool>() : false;

                                ProductList.Add(new ProductItem()
                                {
                                    ProductName = _ProductName,
                                    ProductType = _ProductType,
                                    IsFree = _IsFree,
                                    Userid = _Userid,
                                    Ip = _ip,
                                    BeginDate = _begin_date,
                                    EndDate = _end_date,
                                    Diff = _diff,
                                    StaticServerList = _StaticServerList,
                                    SelectedServerIndex = _server_index,//기본값 자동
                                    Connected = _connected
                                });
                            }
                        }
                    }
                }

                if (ViewProduct == "상품전체" || ViewProduct == "KT고정IP")
                {
                    // Same structure as the static group, read from the premium array and tagged
                    // "premium".
                    JArray premium_list = vpn_service_info["premium"] as JArray;
                    if (premium_list != null && premium_list.Count > 0)
                    {
                        int _server_index = 0;//기본값 자동
                        var _server_ip = Global.CONFIG["Entry"]["LastServer"].ToString();
                        // Same LastServer lookup as the static group, but against the premium
                        // list. One saved server can therefore select a real index in one list and
                        // 0 in the other.
                        if (_server_ip != null && _server_ip.Length > 0 && _PremiumServerList.IndexOf(_server_ip) > -1)
                        {
                            _server_index = _PremiumServerList.IndexOf(_server_ip);
                        }

                        if (IsMulti)
                        {
                            string _end_date_max = "";
                            string _ProductType = "premium";
                            string _ProductName = Global.PRODUCT_INFO["PREMIUM"]["name"]?.ToString();
                            string _Userid = userInfo["userid"].ToString();
                            foreach (var item in premium_list)
                            {
                                string _end_date = ((JObject)item).TryGetValue("end_date", out var _val) ? _val.ToString() : "";
                                // There is no length check here, yet an empty end_date never wins,
                                // because no string compares below "".
                                if (_end_date_max.CompareTo(_end_date) < 0)
                                    _end_date_max = _end_date;
                            }
                            _end_date_max = _end_date_max.Substring(0, 10);

                            ProductList.Add(new ProductItem()
                            {
                                ProductName = _ProductName,
                                ProductType = _ProductType,
                                Userid = userInfo["userid"].ToString(),
                                Ip = "전체",
                                EndDate = _end_date_max,
                                PremiumServerList = _PremiumServerList,
                                SelectedServerIndex = _server_index,
                                Connected = false
                            });
                        }
                        else
                        {
                            foreach (var item in premium_list)
                            {
                                JObject premium_item = (JObject)item;

                                string _ProductType = "premium";
                                string _ProductName = Global.PRODUCT_INFO["PREMIUM"]["name"]?.ToString();
                                // Premium rows take userid from the item itself instead of
                                // composing one from the account id and id_num.
                                string _Userid = premium_item.TryGetValue("userid", out var _val) ? _val.ToString() : "";
                                string _IsFree = premium_item.TryGetValue("isfree", out _val) ? _val.ToString() : "";
                                string _ip = premium_item.TryGetValue("ip", out _val) ? _val.ToString() : "";
                                string _begin_date = premium_item.TryGetValue("begin_date", out _val) ? _val.ToString() : "";
                                string _end_date = premium_item.TryGetValue("end_date", out _val) ? _val.ToString() : "";
                                _end_date = _end_date.Substring(0, 10);
                                long _diff = premium_item.TryGetValue("diff", out _val) ? _val.ToObject<long>() : -1;
                                bool _connected = premium_item.TryGetValue("connected", out _val) ? _val.ToObject<bool>() : false;

                                ProductList.Add(new ProductItem()
                                {
                                    ProductName = _ProductName,
                                    ProductType = _ProductType,
                                    Userid = _Userid,
                                    IsFree = _IsFree,
                                    Ip = _ip,
                                    BeginDate = _begin_date,
                                    EndDate = _end_date,
                                    Diff = _diff,
                                    PremiumServerList = _PremiumServerList,
                                    SelectedServerIndex = _server_index,//기본값 서버 첫번째 선택
                                    Connected = _connected
                                });
                            }
                        }
                    }
                }
                if (ViewProduct == "상품전체" || ViewProduct == "유동IP")
                {
                    // Dynamic items always get one row each, whatever IsMulti holds.
                    JArray dynamic_list = vpn_service_info["dynamic"] as JArray;
                    if (dynamic_list != null && dynamic_list.Count > 0)
                    {
                        foreach (var item in dynamic_list)
                        {
                            JObject dynamic_item = (JObject)item;

                            string _ProductType = "dynamic";
                            string _Userid = dynamic_item.TryGetValue("userid", out var _val) ? _val.ToString() : "";
                            string _ProductKey = dynamic_item.TryGetValue("dynamic_product_key", out _val) ? _val.ToString() : "";
                            // Display name is looked up in Global.PRODUCT_INFO under the item's
                            // own dynamic_product_key, so rows of different plans get different
                            // names. The key is also kept on the row.
                            string _ProductName = Global.PRODUCT_INFO[_ProductKey]["name"]?.ToString();
                            string _begin_date = dynamic_item.TryGetValue("begin_date", out _val) ? _val.ToString() : "";
                            string _end_date = dynamic_item.TryGetValue("end_date", out _val) ? _val.ToString() : "";
                            _end_date = _end_date.Substring(0, 10);
                            long _diff = dynamic_item.TryGetValue("diff", out _val) ? _val.ToObject<long>() : -1;
                            bool _connected = dynamic_item.TryGetValue("connected", out _val) ? _val.ToObject<bool>() : false;

                            // Dynamic rows carry no server list and no SelectedServerIndex.
                            ProductList.Add(new ProductItem()
                            {
                                ProductType = _ProductType,
                                ProductName = _ProductName,
                                Userid = _Userid,
                                DynamicProductKey = _ProductKey,
                                BeginDate = _begin_date,
                                EndDate = _end_date,
                                Diff = _diff,
                                Connected = _connected
                            });
                        }
                    }
                }
                if (ViewProduct == "상품전체" || ViewProduct == "KT유동IP")
                {
                    // Same shape as the dynamic group, read from the dynamic_premium array and
                    // tagged "dynamic_premium".
                    JArray dynamic_premium_list = vpn_service_info["dynamic_premium"] as JArray;
                    if (dynamic_premium_list != null && dynamic_premium_list.Count > 0)
                    {
                        foreach (var item in dynamic_premium_list)
                        {
                            JObject dynamic_premium_item = (JObject)item;

                            string _ProductType = "dynamic_premium";
                            string _Userid = dynamic_premium_item.TryGetValue("userid", out var _val) ? _val.ToString() : "";
                            string _ProductKey = dynamic_premium_item.TryGetValue("dynamic_product_key", out _val) ? _val.ToString() : "";
                            string _ProductName = Global.PRODUCT_INFO[_ProductKey]["name"]?.ToString();
                            string _begin_date = dynamic_premium_item.TryGetValue("begin_date", out _val) ? _val.ToString() : "";
                            string _end_date = dynamic_premium_item.TryGetValue("end_date", out _val) ? _val.ToString() : "";
                            _end_date = _end_date.Substring(0, 10);
                            long _diff = dynamic_premium_item.TryGetValue("diff", out _val) ? _val.ToObject<long>() : -1;
                            bool _connected = dynamic_premium_item.TryGetValue("connected", out _val) ? _val.ToObject<bool>() : false;

                            ProductList.Add(new ProductItem()
                            {
                                ProductType = _ProductType,
                                ProductName = _ProductName,
                                Userid = _Userid,
                                DynamicProductKey = _ProductKey,
                                BeginDate = _begin_date,
                                EndDate = _end_date,
                                Diff = _diff,
                                Connected = _connected
                            });
                        }
                    }
                }
            }

            if (ViewProduct == "상품전체" || ViewProduct == "프록시")
            {
                // Runs whether or not vpn_service_info exists. Each property of proxy_service_info
                // is named by a user id and becomes exactly one proxy row.
                if (proxy_service_info != null)
                {
                    foreach (var property in proxy_service_info.Properties())
                    {
                        var _userid = property.Name;
                        JObject _info = property.Value.ToObject<JObject>();

                        // Either part may be absent. Each part that is present adds to the summary
                        // text and contributes end-date candidates.
                        JObject _static_proxy = _info.TryGetValue("static", out var _val) ? _val.ToObject<JObject>() : null;
                        JArray _dynamic_proxy = _info.TryGetValue("dynamic", out _val) ? _val.ToObject<JArray>() : null;

                        string _ProductType = "proxy";
                        string _ProductName = "프록시";

                        string _ProxyInfo = "";
                        List<string> _EndDateCandidates = new List<string>();
                        ObservableCollection<KeyValuePair<string, string>> _ProxyDynamicProduct = new ObservableCollection<KeyValuePair<string, string>>();

                        if (_static_proxy != null)
                        {
                            // The static part comes first. For example, use_cnt 3 gives "<static
                            // proxy name> : 3개", and the static part's max_end_date becomes a
                            // candidate.
                            _ProxyInfo = $"{Global.PRODUCT_INFO["STATICPROXY"]["name"]?.ToString()} : {(int)_static_proxy["use_cnt"]}개";
                            _EndDateCandidates.Add(_static_proxy["max_end_date"].ToString());
                        }

                        if (_dynamic_proxy != null)
                        {
                            foreach (var item in _dynamic_proxy)
                            {
                                var _dynamic_proxy_item = (JObject)item;
                                // The separator goes only between entries, so a static part plus
                                // two dynamic plans reads "A : 3개, B, C".
                                if (_ProxyInfo.Length > 0)
                                    _ProxyInfo += ", ";
                                _ProxyInfo += $"{Global.PRODUCT_INFO[_dynamic_proxy_item["dynamic_product"].ToString()]["name"]?.ToString()}";
                                // Pairs each dynamic product key with its display name for the
                                // row.
                                _ProxyDynamicProduct.Add(new KeyValuePair<string, string>(_dynamic_proxy_item["dynamic_product"].ToString(), Global.PRODUCT_INFO[_dynamic_proxy_item["dynamic_product"].ToString()]["name"]?.ToString()));
                                _EndDateCandidates.Add(_dynamic_proxy_item["end_date"].ToString());
                            }
                        }

                        {
                            // Latest end date by string ordering across max_end_date and every
                            // dynamic end_date. An entry with neither part leaves the list empty,
                            // Max returns null, and Substring throws.
                            string _EndDate = _EndDateCandidates.Max();
                            _EndDate = _EndDate.Substring(0, 10);

                            ProductList.Add(new ProductItem()
                            {
                                ProductType = _ProductType,
                                ProductName = _ProductName,
                                Userid = _userid,
                                ProxyInfo = _ProxyInfo,
                                EndDate = _EndDate,
                                ProxyDynamicProduct = _ProxyDynamicProduct
                            });
                        }
                    }
                }
            }

            // Gated on "상품전체" or "글로벌VPN". vpn_service_info?[...] yields null instead of throwing
            // when the account has no VPN info.
            if (ViewProduct == "상품전체" || ViewProduct == "글로벌VPN")
            {
                JArray foreign_list = vpn_service_info?["foreign"] as JArray;
                if (foreign_list != null && foreign_list.Count > 0)
                {
                    int _server_index = 0;//기본값 자동

                    var _server_ip = Global.CONFIG["Entry"]["LastServer"].ToString();
                    if (_server_ip != null && _server_ip.Length > 0)
                    {
                        // Pairs each server with its position and takes the first whose Ip equals
                        // LastServer; no match gives 0 through ?? 0. Index 0 here is a real
                        // server, not "자동".
                        _server_index = _ForeignServerList.Select((item, i) => new { item, i }).FirstOrDefault(x => x.item.Ip == _server_ip)?.i ?? 0;
                    }
                    foreach (var item in foreign_list)
                    {
                        JObject foreign_item = (JObject)item;

                        string _ProductType = "foreign";
                        string _ProductName = Global.PRODUCT_INFO["FOREIGN"]["name"]?.ToString();
                        string _Userid = foreign_item.TryGetValue("userid", out var _val) ? _val.ToString() : "";
                        string _IsFree = foreign_item.TryGetValue("isfree", out _val) ? _val.ToString() : "";
                        string _speed = foreign_item.TryGetValue("speed", out _val) ? _val.ToString() : "";
                        string _begin_date = foreign_item.TryGetValue("begin_date", out _val) ? _val.ToString() : "";
                        string _end_date = foreign_item.TryGetValue("end_date", out _val) ? _val.ToString() : "";
                        _end_date = _end_date.Substring(0, 10);
                        long _diff = foreign_item.TryGetValue("diff", out _val) ? _val.ToObject<long>() : -1;
                        bool _connected = foreign_item.TryGetValue("connected", out _val) ? _val.ToObject<bool>() : false;

                        //Ping 정보를 가져옵니다.
                        if (File.Exists(GetFolderPath(SpecialFolder.ProgramFiles) + "\\ZenteTia\\server_ping_result.json"))
                        {
                            // The ping file is read again for every foreign item.
                            // _ForeignServerList is shared by all foreign rows, so each pass
                            // updates the same server objects, and all rows show the same latency
                            // and status. Servers whose Ip is absent from the file keep Status
                            // "unknown".
                            var _server_ping_result = File.ReadAllText(GetFolderPath(SpecialFolder.ProgramFiles) + "\\ZenteTia\\server_ping_result.json");
                            // Expects a JSON object mapping server IP to an integer latency. A
                            // file containing JSON null deserializes to null and is skipped.
                            var _ping_result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(_server_ping_result);
                            if (_ping_result != null)
                            {
                                foreach (var s in _ForeignServerList)
                                {
                                    if (_ping_result.TryGetValue(s.Ip, out int _val1))
                                    {
                                        s.Latency = _val1;
                                        s.Status = Global.getForeignStatus(_val1);
                                    }
                                }
                            }
                        }

                        ProductList.Add(new ProductItem()
                        {
                            ProductName = _ProductName,
                            ProductType = _ProductType,
                            Userid = _Userid,
                            IsFree = _IsFree,
                            Speed = _speed,
                            BeginDate = _begin_date,
                            EndDate = _end_date,
                            Diff = _diff,
                            ForeignServerList = _ForeignServerList,
                            SelectedServerIndex = _server_index,
                            Connected = _connected
                        });
                    }
                }
            }

            // Published once, after every group has been added.
            ProductListCount = ProductList.Count();
        }
        /// <summary>
        /// async void, so callers cannot await it and get control back at the first await;
        /// LoadingProductListCompleted is the only completion signal. userInfo is nulled before the
        /// request, so a rebuild started meanwhile returns without adding rows. An exception from
        /// getUserInfo leaves the flag false.
        /// </summary>
        public async void refreshUserInfo()
        {
            LoadingProductListCompleted = false;
            ProductList.Clear();
            ProductListCount = 0;
            userInfo = null;
            userInfo = await Global.restApi.getUserInfo();
            setUserInfoToProductList();
            LoadingProductListCompleted = true;
        }
        private ICommand _RefreshUserInfo;
        public ICommand RefreshUserInfo
        {
            get
            {
                return _RefreshUserInfo ?? (_RefreshUserInfo = new RelayCommand<object>((x) =>
                {
                    RefreshUserInfoProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        /// <summary>
        /// Ignores obj and starts a full server refresh.
        /// </summary>
        public void RefreshUserInfoProcess(object obj)
        {
            refreshUserInfo();
        }
        /// <summary>
        /// False while a rebuild or refresh is running, true once it finishes.
        /// </summary>
        private bool _LoadingProductListCompleted = false;
        public bool LoadingProductListCompleted
        {
            get { return _LoadingProductListCompleted; }
            set { SetProperty(ref _LoadingProductListCompleted, value); }
        }

        public ObservableCollection<string> ViewProductList
        {
            get { return _ViewProductList; }
            set { SetProperty(ref _ViewProductList, value); }
        }
        private string _ViewProduct = null;
        /// <summary>
        /// Filter read by setUserInfoToProductList. The setter neither rebuilds nor saves;
        /// ViewProductChangedProcess does both.
        /// </summary>
        public string ViewProduct
        {
            get { return _ViewProduct; }
            set { SetProperty(ref _ViewProduct, value); }
        }

        public ObservableCollection<string> VpnMethodList
        {
            get { return _VpnMethodList; }
            set { SetProperty(ref _VpnMethodList, value); }
        }
        private string _VpnMethod = null;
        /// <summary>
        /// Selected method for the binding. The constructor restores it, and
        /// VpnMethodChangedProcess saves a new choice without touching this field.
        /// </summary>
        public string VpnMethod
        {
            get { return _VpnMethod; }
            set { SetProperty(ref _VpnMethod, value); }
        }

        /// <summary>
        /// Nothing in this class changes this flag after the constructor sets it to false.
        /// IsProxyConnected and IsLoggedIn below follow the same pattern.
        /// </summary>
        private bool _IsVPNConnected = false;
        public bool IsVPNConnected
        {
            get { return _IsVPNConnected; }
            set
            {
                SetProperty(ref _IsVPNConnected, value);
            }
        }
        private bool _IsProxyConnected = false;
        public bool IsProxyConnected
        {
            get { return _IsProxyConnected; }
            set
            {
                SetProperty(ref _IsProxyConnected, value);
            }
        }
        private bool _IsLoggedIn = false;
        public bool IsLoggedIn
        {
            get { return _IsLoggedIn; }
            set
            {
                SetProperty(ref _IsLoggedIn, value);
            }
        }

        private string _Version = null;
        public string Version
        {
            get { return _Version; }
            set { SetProperty(ref _Version, value); }
        }

        private ICommand _VPNDisconnect;
        public ICommand VPNDisconnect
        {
            get
            {
                return _VPNDisconnect ?? (_VPNDisconnect = new RelayCommand<object>((x) =>
                {
                    VpnDisconnectProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        /// <summary>
        /// Passes null to Global.vpn.DisconnectVPNProcess. IsVPNConnected is not updated here.
        /// </summary>
        private void VpnDisconnectProcess(object obj)
        {
            Global.vpn.DisconnectVPNProcess(null);
        }

        private ICommand _ProxyDisconnect;
        public ICommand ProxyDisconnect
        {
            get
            {
                return _ProxyDisconnect ?? (_ProxyDisconnect = new RelayCommand<object>((x) =>
                {
                    ProxyDisconnectProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        /// <summary>
        /// Passes null to Global.sproxy.DisconnectProxyProcess. IsProxyConnected is not updated
        /// here.
        /// </summary>
        private void ProxyDisconnectProcess(object obj)
        {
            Global.sproxy.DisconnectProxyProcess(null);
        }

        private ICommand _ViewProductChanged;
        public ICommand ViewProductChanged
        {
            get
            {
                return _ViewProductChanged ?? (_ViewProductChanged = new RelayCommand<object>((x) =>
                {
                    ViewProductChangedProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        /// <summary>
        /// Rebuilds from the cached userInfo without a server call. The filter applied is the
        /// ViewProduct property, not obj, so the new choice shows only if the binding has already
        /// updated ViewProduct; obj is what gets saved. A null or empty obj does nothing.
        /// </summary>
        public void ViewProductChangedProcess(object obj)
        {
            string _ViewProduct = (obj as string) ?? "";
            if (_ViewProduct != null && _ViewProduct.Length > 0)
            {
                Global.CONFIG["Option"]["ViewProduct"] = _ViewProduct;
                Global.SaveConfig();
                // Runs synchronously, so the flag is false only for the length of this call. A
                // null userInfo leaves the list empty.
                LoadingProductListCompleted = false;
                ProductList.Clear();
                ProductListCount = 0;
                setUserInfoToProductList();
                LoadingProductListCompleted = true;
            }
        }

        private ICommand _VpnMethodChanged;
        public ICommand VpnMethodChanged
        {
            get
            {
                return _VpnMethodChanged ?? (_VpnMethodChanged = new RelayCommand<object>((x) =>
                {
                    VpnMethodChangedProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        /// <summary>
        /// Logs and saves a non-empty method. The VpnMethod property is not changed here, and null
        /// or empty input is ignored.
        /// </summary>
        public void VpnMethodChangedProcess(object obj)
        {
            string _vpn_method = (obj as string) ?? "";
            if (_vpn_method != null && _vpn_method.Length > 0)
            {
                Global.log.Information("VPN Method : {0}", _vpn_method);
                Global.CONFIG["Option"]["VPN"] = _vpn_method;
                Global.SaveConfig();
            }
        }

        private ICommand _AppLogout;
        public ICommand AppLogout
        {
            get
            {
                return _AppLogout ?? (_AppLogout = new RelayCommand<object>((x) =>
                {
                    AppLogoutProcess(x);
                }, (x) =>
                {
                    return true;
                }));
            }
        }
        /// <summary>
        /// Disconnects the VPN first, awaited, and only when Global.vpn exists and reports a
        /// connection. The proxy is then disconnected without awaiting, and the main window's
        /// Logout runs last. Being async void, the command gets control back at the first await.
        /// </summary>
        public async void AppLogoutProcess(object obj)
        {
            if (Global.vpn != null && Global.vpn.GetVpnStatus())
            {
                await Global.vpn.DisConn();
            }
            if (Global.sproxy != null && Global.sproxy.IsProxyConnected)
            {
                Global.sproxy.Disconn();
            }

            MainWindow._MainWindow.Logout(null, false);
        }
    }
}
