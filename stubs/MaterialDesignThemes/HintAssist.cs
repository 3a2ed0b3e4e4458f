// Stand-in for the MaterialDesignThemes package, written for this program: only what the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    // TextBox / PasswordBox 가 비어 있을 때 배경에 회색 안내문을 보여줌
    public static class HintAssist
    {
        /// <summary>
        /// In MaterialDesignThemes the hint is only a value that the package's control templates
        /// display. This stub draws it itself by replacing the control's Background with a
        /// VisualBrush, so a Background set locally on the box is lost once the hint is updated.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, OnHintChanged));

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                textBox.TextChanged -= TextBox_TextChanged;
                textBox.TextChanged += TextBox_TextChanged;
                Update(textBox, textBox.Text.Length == 0);
            }
            else if (d is PasswordBox passwordBox)
            {
                passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
                passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
                Update(passwordBox, passwordBox.Password.Length == 0);
            }
        }

        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            Update(textBox, textBox.Text.Length == 0);
        }

        private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            Update(passwordBox, passwordBox.Password.Length == 0);
        }

        // 비어 있으면 안내문 브러시를 배경으로, 아니면 원래 배경으로
        private static void Update(Control box, bool empty)
        {
            var hint = GetHint(box);
            if (!empty || hint == null)
            {
                box.ClearValue(Control.BackgroundProperty);
                return;
            }
            var text = new TextBlock { Text = hint.ToString(), Foreground = Brushes.Gray };
            box.Background = new VisualBrush
            {
                Visual = new Border { Background = Brushes.Transparent, Padding = new Thickness(box.Padding.Left + 2, 0, 0, 0), Child = text },
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Center
            };
        }
    }
}
