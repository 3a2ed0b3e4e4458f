/*
 * Dialog body that displays the subject text given to its constructor, set once after the XAML
 * loads.
 */
using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    public partial class OTPCredential : UserControl
    {
        public OTPCredential(string subject)
        {
            InitializeComponent();
            
            Subject.Text = subject;
        }
    }
}
