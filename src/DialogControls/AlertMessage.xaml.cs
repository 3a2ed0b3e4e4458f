/*
 * Alert dialog body: the constructor builds the XAML content, then puts the given title and
 * message into its two text elements.
 */
using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    /// <summary>
    /// 알림 대화상자: 메시지와 확인 버튼.
    /// </summary>
    public partial class AlertMessage : UserControl
    {
        public AlertMessage(string message, string title)
        {
            InitializeComponent();

            Title.Text = title;
            Message.Text = message;
        }
    }
}
