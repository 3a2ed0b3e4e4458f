/*
 * Dialog body that shows the title and message passed to its constructor, set once after the XAML
 * loads.
 */
using System.Windows;
using System.Windows.Controls;


#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    public partial class NoticeControl : UserControl
    {
        public NoticeControl(string title, string notice)
        {
            InitializeComponent();
            
            Title.Text = title;
            Notice.Text = notice;
        }
    }
}
