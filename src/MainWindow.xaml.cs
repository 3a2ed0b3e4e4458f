/*
 * Main window that prepares logging, the config file, the shared view model, an app id and
 * certificates when constructed. On load it checks for updates, applies server init data, shows
 * any notice, then restores a saved session or shows the login screen. LoginOK and Logout swap the
 * main content between the product and login screens and keep IsLoggedIn in step. View model
 * changes drive tray balloons and, after a -bootstart restore, a single reconnect to the last
 * product once the product list has loaded. Closing only hides the window to the tray; the exit
 * menu disconnects and shuts down.
 */
using ZenteTia.DialogControls;
using ZenteTia.Util;
using ZenteTia.ViewModel;
using H.NotifyIcon.Core;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZenteTia
{
    /// <summary>
    /// 프로그램의 시작 창. 각 부분을 만들고 시작하고 서로 잇는다.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static handles so other classes can reach this window and its dispatcher; they are
        /// assigned in the constructor.
        /// </summary>
        public static MainWindow _MainWindow = null;
        public static Dispatcher _Dispatcher = null;

        // 연결 화면 (ProductItem 이 연결할 때 만든다)
        public static MultiVPNControl multiVpnControl = null;
        public static SingleVPNControl singleVpnControl = null;
        public static ForeignVPNControl foreignVpnControl = null;
        public static ProxyControl proxyControl = null;

        // 종료 메뉴로 닫을 때만 true (그 외 닫기는 트레이로 숨김)
        private bool _IsExit = false;
        // -bootstart 로 저장된 세션을 살렸을 때, 상품 목록이 오면 마지막 상품을 연결한다
        private bool _BootStartPending = false;

        public MainWindow()
        {
            InitializeComponent();

            // Published before anything else runs, so code started later, such as Logout's
            // dispatcher call, can use them.
            _MainWindow = this;
            _Dispatcher = Dispatcher;

            Global.LogInit();

            // The config directory and a default INI file are created on first run, so a config
            // file exists before the view model and other parts are built.
            string ini_dir = Path.GetDirectoryName(Global.INIFILE);
            if (!Directory.Exists(ini_dir))
            {
                Directory.CreateDirectory(ini_dir);
            }
            if (!File.Exists(Global.INIFILE))
            {
                Global.WriteDefaultConfig();
            }

            // Subscribed at once, so MainViewModel_PropertyChanged sees every change from the
            // start, including the LoadingProductListCompleted change that boot start waits for.
            Global.mainViewModel = new MainViewModel();
            DataContext = Global.mainViewModel;
            Global.mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;

            Global.appGuid = Global.getGuid();
            Global.CertInstall();

            BannerImage.Source = new BitmapImage(new Uri(Global.BOTTOM_BANNER_IMAGE_URL));
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The update check is awaited first, so init data and session restore wait for it.
            await Global.ChkProgramUpdate();

            // Init data is optional: when getInit returns null, product info and the server lists
            // keep their current values.
            JObject init = await Global.restApi.getInit();
            if (init != null)
            {
                // A missing field or a field of the wrong JSON type becomes null through "as", and
                // ?? then keeps the old value.
                Global.PRODUCT_INFO = init["product_info"] as JObject ?? Global.PRODUCT_INFO;
                Global.STATIC_SERVER_LIST = init["static_server_list"] as JArray ?? Global.STATIC_SERVER_LIST;
                Global.PREMIUM_SERVER_LIST = init["premium_server_list"] as JArray ?? Global.PREMIUM_SERVER_LIST;
                Global.FOREIGN_SERVER_LIST = init["foreign_server_list"] as JArray ?? Global.FOREIGN_SERVER_LIST;

                string notice = init["notice"]?.ToString();
                if (!string.IsNullOrEmpty(notice))
                {
                    // Awaited, so session restore below waits until the notice dialog is closed.
                    await DialogHost.Show(new NoticeControl("공지사항", notice), "MainWindow");
                }
            }

            // 저장된 세션 (RestApiClient.Login 이 저장)
            string access_token = Global.CONFIG["Entry"]["AccessToken"].ToString();
            string refresh_token = Global.CONFIG["Entry"]["RefreshToken"].ToString();
            // Both tokens must be present. A key that was never saved reads as null, and
            // IsNullOrEmpty treats that like an empty string, which sends the user to login.
            if (!string.IsNullOrEmpty(access_token) && !string.IsNullOrEmpty(refresh_token))
            {
                Global.restApi.setToken(access_token, refresh_token);
                // The management socket is connected before the product screen is shown.
                await Global.manageSocket.Connect();
                // Only a restored session can set this flag, so a manual login never triggers the
                // automatic reconnect.
                _BootStartPending = Environment.GetCommandLineArgs().Contains("-bootstart");
                LoginOK();
            }
            else
            {
                Content_Main.Content = new LoginControl();
            }
        }

        public void LoginOK()
        {
            // ProductControl 이 사용자 정보를 새로 받는다
            Content_Main.Content = new ProductControl();
            // Content_View is hidden both here and on logout.
            Content_View.Visibility = Visibility.Collapsed;
            Global.mainViewModel.IsLoggedIn = true;
        }

        /// <summary>
        /// expired 가 true 면 세션이 이미 끝난 것: 서버 로그아웃을 부르면 다시 여기로 오므로 부르지 않는다.
        /// </summary>
        public async void Logout(string message, bool expired)
        {
            if (!expired)
            {
                await Global.restApi.Logout();
            }

            // The saved tokens are blanked and written at once, so the next start shows the login
            // screen instead of restoring this session.
            Global.CONFIG["Entry"]["AccessToken"] = "";
            Global.CONFIG["Entry"]["RefreshToken"] = "";
            Global.SaveConfig();

            // The socket is closed before the UI switches to the login screen.
            await Global.manageSocket.Disconnect();

            // UI changes go through the dispatcher, so this works whichever thread Logout runs on.
            _Dispatcher.Invoke(async () =>
            {
                Content_View.Visibility = Visibility.Collapsed;
                Content_Main.Content = new LoginControl();
                Global.mainViewModel.IsLoggedIn = false;

                if (!string.IsNullOrEmpty(message))
                {
                    // Any open dialog on the MainWindow host is closed first, because the host
                    // cannot show a second dialog while one is open.
                    if (DialogHost.IsDialogOpen("MainWindow"))
                    {
                        DialogHost.CloseDialogCommand.Execute(null, null);
                    }
                    await DialogHost.Show(new AlertMessage(message, "알림"), "MainWindow");
                }
            });
        }

        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var vm = Global.mainViewModel;
            // The flag is cleared before BootStartConnect, so a later reload of the product list
            // does not reconnect again.
            if (e.PropertyName == nameof(MainViewModel.LoadingProductListCompleted) && vm.LoadingProductListCompleted && _BootStartPending)
            {
                _BootStartPending = false;
                BootStartConnect();
            }
            else if (e.PropertyName == nameof(MainViewModel.IsVPNConnected) && !vm.HideAlertTray)
            {
                // Only one branch runs per change. Connect and disconnect balloons are skipped
                // while HideAlertTray is set.
                ShowBalloon(vm.IsVPNConnected ? "VPN이 연결되었습니다." : "VPN 연결이 종료되었습니다.");
            }
            else if (e.PropertyName == nameof(MainViewModel.IsProxyConnected) && !vm.HideAlertTray)
            {
                ShowBalloon(vm.IsProxyConnected ? "프록시가 연결되었습니다." : "프록시 연결이 종료되었습니다.");
            }
        }

        private void ShowBalloon(string message)
        {
            // Raised on the UI thread, because IsVPNConnected is also set from the OpenVPN
            // connection thread.
            _Dispatcher.Invoke(() =>
            {
                TrayIcon.ShowNotification("ZENTETIA", message, NotificationIcon.Info);
            });
        }

        // 마지막으로 연결한 상품과 서버를 다시 연결 (ProductItem 이 연결 전에 저장한 값)
        private void BootStartConnect()
        {
            string type = Global.CONFIG["Entry"]["LastProductType"].ToString();
            string conn_user_id = Global.CONFIG["Entry"]["LastConnectUserID"].ToString();
            // These values were saved by the last connect. Missing keys read as null, and only the
            // product key is turned into an empty string.
            string product_key = Global.CONFIG["Entry"]["LastDynamicProductKey"].ToString() ?? "";
            string server_ip = Global.CONFIG["Entry"]["LastServer"].ToString();
            bool is_multi = Global.CONFIG["Option"]["IsMulti"].ToBool();

            // ProductItem 과 같은 규칙으로 접속 아이디를 만들어 비교
            var item = Global.mainViewModel.ProductList.FirstOrDefault(p =>
            {
                // The id is rebuilt as HostKey@Userid plus a suffix from PRODUCT_INFO. Premium
                // gets its suffix only outside multi mode, and foreign always gets one. Example: a
                // premium product with IsMulti false and Userid u1 gives HostKey@u1 followed by
                // the premium suffix, which must equal LastConnectUserID.
                string id = $"{Global.HostKey}@{p.Userid}";
                if (p.ProductType == "premium" && !is_multi)
                    id += Global.PRODUCT_INFO["PREMIUM"]?["suffix"]?.ToString();
                else if (p.ProductType == "foreign")
                    id += Global.PRODUCT_INFO["FOREIGN"]?["suffix"]?.ToString();
                // A match needs the same type, the same product key (null counts as empty) and the
                // same built id; the first match wins.
                return p.ProductType == type && (p.DynamicProductKey ?? "") == product_key && id == conn_user_id;
            });
            if (item == null)
            {
                // If the saved product is no longer listed, nothing is connected.
                return;
            }

            if (item.ProductType == "foreign")
            {
                // A foreign product connects with a server object looked up by IP in its own list,
                // and nothing happens if that IP is gone. Other types are given the IP string
                // itself.
                var server = item.ForeignServerList?.FirstOrDefault(s => s.Ip == server_ip);
                if (server != null)
                {
                    item.VPNConnectBtn.Execute(server);
                }
            }
            else
            {
                item.VPNConnectBtn.Execute(server_ip);
            }
        }

        private async void SetupBtn_Click(object sender, RoutedEventArgs e)
        {
            await DialogHost.Show(new SetupControl(), "MainWindow");
        }

        private async void ChatBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without the WebView2 runtime, chat opens only if ChkWebViewRuntimeDownload returns
            // true and the installer then runs to completion off the UI thread.
            if (!Global.CheckInstallWebview2Runtime())
            {
                if (!await Global.ChkWebViewRuntimeDownload(Global.WEBVIEW_INSTALL_FILE))
                {
                    return;
                }
                // 받은 설치 파일을 실행하고 끝날 때까지 기다린다
                await Task.Run(() =>
                {
                    using (Process process = Process.Start(Global.WEBVIEW_INSTALL_FILE))
                    {
                        process.WaitForExit();
                    }
                });
            }

            new ChatWindow().Show();
        }

        private void PayBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opened in the default browser with no query arguments.
            BrowserRequest.GET(Global.PAY_ACTION_URL, null);
        }

        private void RemoteBtn_Click(object sender, RoutedEventArgs e)
        {
            BrowserRequest.GET(Global.REMOTE_365_ACTION_URL, null);
        }

        private void BannerImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BrowserRequest.GET(Global.BOTTOM_BANNER_ACTION_URL, null);
        }

        // 닫기는 트레이로 숨김
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Any close that does not come from the exit menu is cancelled and the window hidden,
            // so the program keeps running in the tray.
            if (!_IsExit)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void ShowFromTray()
        {
            Show();
            // Setting WindowState undoes a minimise before Activate brings the window to the
            // front.
            WindowState = WindowState.Normal;
            Activate();
        }

        private void TrayIcon_TrayLeftMouseUp(object sender, RoutedEventArgs e)
        {
            ShowFromTray();
        }

        private void ShowMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowFromTray();
        }

        // 종료: 연결된 VPN/프록시를 끊고 소켓을 닫은 뒤 끝낸다
        private async void ExitMenu_Click(object sender, RoutedEventArgs e)
        {
            // The VPN and the proxy are torn down only when connected. The VPN disconnect is
            // awaited; the proxy call is synchronous.
            if (Global.vpn != null && Global.vpn.GetVpnStatus())
            {
                await Global.vpn.DisConn();
            }
            if (Global.sproxy != null && Global.sproxy.IsProxyConnected)
            {
                Global.sproxy.Disconn();
            }
            await Global.manageSocket.Shutdown();

            // Set before Shutdown so that Window_Closing lets the close through instead of hiding
            // the window.
            _IsExit = true;
            TrayIcon.Dispose();
            Application.Current.Shutdown();
        }
    }
}
