using static ZenteTia.ViewModel.SproxyConnect;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    public partial class ProxyControl : UserControl
    {        

        public ProxyControl()
        {
            InitializeComponent();                  
            ProxyGrid.DataContext = Global.sproxy;
            Global.sproxy.IpListScrollIntoViewRequested += ScrollUsed;
        }

        // ProxyControl.ProxyTabControl.SelectionChange 이벤트 처리
        private void ProxyTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            // SelectionChanged also bubbles up from child selectors such as the list views, so
            // only the tab control's own event is handled.
            if (e.Source is TabControl)
            {
                int index = ((TabControl)sender).SelectedIndex;
                // Index 0 is the static tab and 1 is the dynamic tab. Any other index leaves the
                // panel as it is.
                switch (index)
                {   //스태틱 탭에서만 슬롯 토글버튼 표시
                    case 0:
                        ToggleStackPanel.Visibility = Visibility.Visible;                        
                        break;
                    case 1:
                        ToggleStackPanel.Visibility = Visibility.Hidden;
                        break;
                }
                //누가 대표탭인가 탭인덱스
                Global.sproxy.HighlightedTabIndex = index;
            }
        }

        // 정렬 방법을 고르면 두 리스트를 다시 정렬
        private void SortMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Global.sproxy?.SortList.Execute(null);
        }

        //http connect테스트 클릭 이벤트        
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {            
            // A double-click first copies the proxy as "Ip:Port" to the clipboard, then tests it
            // through curl.
            if (sender is ListViewItem listItem)
            {                
                IpList selectedItem = listItem.Content as IpList;
                string proxy = $"{selectedItem.Ip}:{selectedItem.Port}";
                Clipboard.SetText(proxy);
                try
                {                    
                    string filePath = "curl";
                    // Double quotes are stripped so the value cannot close the quoted -x argument
                    // early.
                    string safeProxy = proxy.Replace("\"", string.Empty);
                    // -m caps the whole test at 10 s, so a dead proxy does not freeze the window.
                    string Arguments = $"-m 10 -x \"http://{safeProxy}\" \"https://ip-check.example/ip/\"";                    
                    using (Process process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = filePath.Replace("\\", "\\\\"),
                            Arguments = Arguments.Replace("\\", "\\\\"),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            Verb = "runas"
                        };
                        process.Start();
                        // This handler runs on the UI thread, so the window waits until curl
                        // exits, at most for the -m time.
                        string output = process.StandardOutput.ReadToEnd();
                        string error = process.StandardError.ReadToEnd();
                        process.WaitForExit();
                        // The caption shows the command that was run, and the body shows curl's
                        // standard output, or its error output when the test failed.
                        MessageBox.Show(output.Length > 0 ? output : error, $"{filePath} {Arguments}");
                    }                 
                }
                catch (Exception ex)
                {
                    // Start failures, for example curl not being found, are only logged, and the
                    // user sees no message.
                    Global.log.Information(ex.ToString());
                }
            }         
        }
        
        //리스트뷰 스크롤 해당된 내용으로 이동
        public void ScrollUsed(object sender, IpList e)
        {
            // The list of the last highlighted tab is scrolled. Any index other than 0 goes to the
            // dynamic list.
            if (Global.sproxy.HighlightedTabIndex == 0)
            {
                StaticListView.ScrollIntoView(e);
            }
            else
            {
                DynamicListView.ScrollIntoView(e);
            }          
        }
    }
}
