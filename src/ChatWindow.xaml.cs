using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Serilog;
using ZenteTia;

namespace ZenteTia
{
    public partial class ChatWindow : Window
    {
        public ChatWindow()
        {
            InitializeComponent();

            WebViewInit();
        }

        private void webView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                // Every page loaded in this view sees this mobile-style user agent.
                webView.CoreWebView2.Settings.UserAgent = "Mozilla/5.0 (iPhone; VelnetoAPP)";
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
            }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
        }

        /// <summary>
        /// Nothing can await an async void method, so the catch below is what keeps a failure here
        /// from reaching the dispatcher.
        /// </summary>
        private async void WebViewInit()
        {
            try
            {
                string _url = "";
                // 로그인 정보는 주소에 남지 않도록 POST 본문으로 보낸다
                string _post = null;
                if (Global.mainViewModel.IsLoggedIn)
                {
                    string userid = Global.mainViewModel.userInfo["userid"]?.ToString();
                    string password = "";
                    // An empty stored password is sent as an empty field rather than decrypted.
                    if (Global.CONFIG["Entry"]["Password"].ToString()?.Length > 0)
                    {
                        password = Util.AES256.DecryptString(Global.CONFIG["Entry"]["Password"].ToString());
                    }

                    _url = Global.CHAT_ACTION_URL;
                    // Both values are URL-encoded so an '&' or '=' in them cannot start a new
                    // field; "a&b" becomes "a%26b".
                    _post = string.Format("myip_id={0}&myip_password={1}", WebUtility.UrlEncode(userid), WebUtility.UrlEncode(password));
                }
                else
                {
                    _url = Global.CHAT_ACTION_URL;
                }

                // The browser profile lives under the user's roaming AppData, so cookies persist
                // between runs in a folder the user can write.
                string userDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ZenteTia";
                var env = await CoreWebView2Environment.CreateAsync(null, userDataDir);

                // CoreWebView2 is null until this completes, so navigation must come after it.
                await webView.EnsureCoreWebView2Async(env);

                if (_post == null)
                {
                    webView.CoreWebView2.Navigate(_url);
                }
                else
                {
                    webView.CoreWebView2.NavigateWithWebResourceRequest(env.CreateWebResourceRequest(_url, "POST",
                        new MemoryStream(Encoding.UTF8.GetBytes(_post)), "Content-Type: application/x-www-form-urlencoded"));
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }

        }

        /// <summary>
        /// 마우스를 끌어 Window 창 위치 옮김
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            DragMove();
        }

        /// <summary>
        /// 닫기 버튼 클릭 이벤트
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
