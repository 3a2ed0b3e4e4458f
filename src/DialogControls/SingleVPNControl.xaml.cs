/*
 * VPN panel for a single server whose grid binds to the shared Global.vpn object, with no other
 * logic.
 */
using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    /// <summary>
    /// SingleVPNControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SingleVPNControl : UserControl
    {
        public SingleVPNControl()
        {
            InitializeComponent();
            VpnGrid.DataContext = Global.vpn;
        }
    }
}
