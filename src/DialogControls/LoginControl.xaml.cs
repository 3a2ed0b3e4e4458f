/*
 * Runs the login dialog. The constructor restores a saved encrypted password when credential
 * saving is on. The login handler checks the inputs, calls the REST login and branches on its
 * result. On success it may store the encrypted credentials, then connects the socket and tells
 * the main window. On failure or error it sends an error log and shows an alert. Pressing Enter in
 * the password box runs the same handler.
 */
using ZenteTia.Util;
using ZenteTia.ViewModel;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;



namespace ZenteTia.DialogControls
{
    /// <summary>
    /// LoginControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginControl : UserControl
    {

        public LoginControl()
        {
            InitializeComponent();


            // Only the password is filled in here, decrypted from the config's Entry section.
            if (Global.mainViewModel.IdPwSave)
            {
                if (Global.CONFIG["Entry"]["Password"].ToString()?.Length > 0)
                {
                    string epw = Global.CONFIG["Entry"]["Password"].ToString();
                    this.password.Password = AES256.DecryptString(epw);
                }
            }
        }

        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empty inputs show an alert in the MainWindow dialog host and stop before any network
            // call.
            if (userid.Text == null || userid.Text.Length == 0)
            {
                await DialogHost.Show(
                    new AlertMessage("아이디를 넣어주세요", ""),
                    "MainWindow"
                );
                return;
            }
            if (password == null || string.IsNullOrWhiteSpace(password.Password))
            {
                await DialogHost.Show(
                    new AlertMessage("비밀번호를 넣어주세요", ""),
                    "MainWindow"
                );
                return;
            }

            // Shows the progress indicator while the login request is pending.
            loginBtnLoading.Visibility = Visibility.Visible;

            RestApiClient.LoginResult lr = await Global.restApi.Login(userid.Text, password.Password);

            if (lr == RestApiClient.LoginResult.SUCCESS)
            {

                // The task from the async lambda is awaited, so the progress bar stays until
                // Connect and LoginOK have finished.
                await Dispatcher.Invoke(async () =>
                {
                    // Credentials go into the config, with the password encrypted, only when
                    // saving is on; SaveConfig then persists them.
                    if (Global.mainViewModel.IdPwSave)
                    {
                        Global.CONFIG["Entry"]["Userid"] = userid.Text;
                        Global.CONFIG["Entry"]["Password"] = AES256.EncryptString(password.Password);

                        Global.SaveConfig();
                    }
                    await Global.manageSocket.Connect();
                    MainWindow._MainWindow.LoginOK();
                });
            } else if (lr == RestApiClient.LoginResult.FAIL)
            {
                Global.restApi.sendErrorLog(userid.Text, "0", "Login FAIL");

                // This Invoke is not awaited, so the spinner is hidden at the end of the method
                // while the alert is still open.
                Dispatcher.Invoke(async () =>
                {
                    await DialogHost.Show(
                        new AlertMessage("입력하신 아이디 혹은 패스워드가 틀렸습니다.\n다시 로그인 해 주십시오.", ""),
                        "MainWindow"
                    );
                });
            } else if (lr == RestApiClient.LoginResult.ERROR)
            {
                Global.restApi.sendErrorLog(userid.Text, "0", "Login ERROR");

                Dispatcher.Invoke(async () =>
                {
                    await DialogHost.Show(
                        new AlertMessage("서버에서 응답이 없습니다.", "에러"),
                        "MainWindow"
                    );
                });
            }
            // Reached after each of the three results; for SUCCESS this happens only after the
            // awaited block has finished.
            loginBtnLoading.Visibility = Visibility.Hidden;
        }

        private void joinBtn_Click(object sender, RoutedEventArgs e)
        {
            BrowserRequest.GET(Global.JOIN_ACTION_URL, null);
        }
        private void FindPassBtn_Click(object sender, RoutedEventArgs e)
        {
            BrowserRequest.GET(Global.FINDPASS_ACTION_URL, null);
        }

        private void password_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter calls the click handler directly; KeyEventArgs is a RoutedEventArgs, so it can
            // be passed as the event argument.
            if (e.Key == Key.Return)
            {
                this.LoginBtn_Click(sender, e);
            }
        }
    }
}
