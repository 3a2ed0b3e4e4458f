/*
 * Multi-server VPN panel bound to the shared Global.vpn object. It subscribes to that object's
 * scroll request so the list view can bring a requested entry into view. The test button scrolls
 * to the first entry with status 사용중, and changing the sort choice asks Global.vpn to re-sort.
 */
using ZenteTia.VPNTool;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    public partial class MultiVPNControl : UserControl
    {        

        public MultiVPNControl()
        {
            InitializeComponent();            
            VpnGrid.DataContext = Global.vpn;
            Global.vpn.IpListScrollIntoViewRequested += ScrollUsed;
        }
        
        private void TestBtn_Click(object sender, RoutedEventArgs e)
        {
            // FirstOrDefault gives null when no entry matches, and that null is passed straight to
            // ScrollUsed.
            IpList best_ip = Global.vpn.SvpnIpList.Where(dt => dt.Status == "사용중").FirstOrDefault();
            ScrollUsed(null, best_ip);
        }

        // 정렬 방법을 고르면 리스트를 다시 정렬
        private void SortMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Global.vpn?.SortList.Execute(null);
        }

        //리스트뷰 스크롤 해당된 내용으로 이동
        public void ScrollUsed(object sender, IpList e)
        {
            IpListView.ScrollIntoView(e);
        }
    }
}
