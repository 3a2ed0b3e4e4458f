using ZenteTia.ViewModel;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace ZenteTia
{    
    public partial class App : Application
    {
        private Mutex _mutex = null;

        /// <summary>
        /// Only one instance may run. The named mutex is keyed on the process name, so a renamed
        /// executable gets its own instance.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            String appName = Process.GetCurrentProcess().ProcessName;

            bool createNew;
            _mutex = new Mutex(true, appName, out createNew);

            try
            {
                _mutex = new Mutex(false, appName);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
                Current.Shutdown(); //Application.Current.Shutdown(); 사용안할시 WPF Application에서는 트레이영역에 Icon이 남아있게 됨
            }

            // A zero timeout makes this a non-blocking test. It fails only when another process
            // holds the mutex.
            if (!_mutex.WaitOne(0, false))
            {                
                MessageBox.Show("이미 실행중 입니다.\n화면 오른쪽 하단에 숨겨진 아이콘 표시를 확인해 주세요.", "ZENTETIA");

                Current.Shutdown();
                return;
            }

            MainWindow wnd = new MainWindow();
            wnd.Show();                        
        }
    }
}
