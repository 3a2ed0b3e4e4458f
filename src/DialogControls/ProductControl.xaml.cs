using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    /// <summary>
    /// ProductControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ProductControl : UserControl
    {
        public ProductControl()
        {
            InitializeComponent();
            // User info is refreshed every time this control is constructed.
            Global.mainViewModel.refreshUserInfo();
        }
    }
}
