using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    /// <summary>
    /// 해외 VPN 연결 화면. SingleVPNControl 과 같은 Global.vpn 을 보여준다.
    /// </summary>
    public partial class ForeignVPNControl : UserControl
    {
        public ForeignVPNControl()
        {
            InitializeComponent();
            VpnGrid.DataContext = Global.vpn;
        }
    }
}
