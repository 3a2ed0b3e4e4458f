using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    /// <summary>
    /// 확인 대화상자: 예는 true, 아니오는 false 를 결과로 닫는다.
    /// </summary>
    public partial class ConfirmMessage : UserControl
    {
        public ConfirmMessage(string message, string title)
        {
            InitializeComponent();

            Title.Text = title;
            Message.Text = message;
        }
    }
}
