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

        // 콤보 선택은 사용자가 바꿀 때만 명령으로 보낸다 (처음 바인딩될 때는 아직 Loaded 전)
        private void ViewProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            if (combo.IsLoaded)
            {
                Global.mainViewModel.ViewProductChanged.Execute(combo.SelectedItem);
            }
        }

        private void VpnMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            if (combo.IsLoaded)
            {
                Global.mainViewModel.VpnMethodChanged.Execute(combo.SelectedItem);
            }
        }
    }
}
