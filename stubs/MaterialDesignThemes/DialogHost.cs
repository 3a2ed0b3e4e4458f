// Stand-in for the MaterialDesignThemes package, written for this program: only what the program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

[assembly: System.Windows.Markup.XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    // 창 내용 위에 반투명 덮개와 함께 대화상자를 하나씩 띄우는 컨트롤
    public class DialogHost : ContentControl
    {
        // 파라미터가 닫기 결과값
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));
        // 파라미터가 대화상자 내용
        public static readonly RoutedCommand OpenDialogCommand = new RoutedCommand("OpenDialog", typeof(DialogHost));

        // Loaded 상태인 호스트 목록
        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        private ContentPresenter _ContentPart;
        private Grid _Overlay;
        private ContentControl _DialogPart;
        // 열려 있는 동안만 null 이 아님
        private TaskCompletionSource<object> _Result;

        public object Identifier { get; set; }

        public DialogHost()
        {
            Template = CreateTemplate();
            Loaded += (s, e) => { if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this); };
            Unloaded += (s, e) => LoadedHosts.Remove(this);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => Close(e.Parameter), (s, e) => e.CanExecute = _Result != null));
            CommandBindings.Add(new CommandBinding(OpenDialogCommand, OpenDialogExecuted, (s, e) => e.CanExecute = _Result == null));
        }

        // 내용 + 덮개(가운데에 대화상자)
        private static ControlTemplate CreateTemplate()
        {
            var overlayBrush = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            overlayBrush.Freeze();

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter), "PART_Content"));

            var overlay = new FrameworkElementFactory(typeof(Grid), "PART_Overlay");
            overlay.SetValue(Panel.BackgroundProperty, overlayBrush);
            overlay.SetValue(VisibilityProperty, Visibility.Collapsed);

            var box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(Border.BackgroundProperty, Brushes.White);
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var dialog = new FrameworkElementFactory(typeof(ContentControl), "PART_Dialog");
            dialog.SetValue(IsTabStopProperty, false);

            box.AppendChild(dialog);
            overlay.AppendChild(box);
            root.AppendChild(overlay);
            return new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _ContentPart = (ContentPresenter)GetTemplateChild("PART_Content");
            _Overlay = (Grid)GetTemplateChild("PART_Overlay");
            _DialogPart = (ContentControl)GetTemplateChild("PART_Dialog");
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            var host = FindHost(dialogIdentifier);
            if (host == null)
                throw new InvalidOperationException($"No loaded DialogHost with Identifier '{dialogIdentifier}'.");
            return host.ShowDialog(content);
        }

        public static bool IsDialogOpen(object dialogIdentifier)
        {
            var host = FindHost(dialogIdentifier);
            return host != null && host._Result != null;
        }

        private static DialogHost FindHost(object identifier)
        {
            // This stub takes the first loaded host whose Identifier matches, whereas
            // MaterialDesignThemes throws InvalidOperationException when more than one loaded host
            // matches.
            return LoadedHosts.FirstOrDefault(host => Equals(host.Identifier, identifier));
        }

        private Task<object> ShowDialog(object content)
        {
            if (_Result != null)
                throw new InvalidOperationException("DialogHost is already open.");
            ApplyTemplate();
            _Result = new TaskCompletionSource<object>();
            _DialogPart.Content = content;
            _ContentPart.IsEnabled = false;
            _Overlay.Visibility = Visibility.Visible;
            UpdateLayout();

            // 포커스를 대화상자 안으로 옮김 (코드에서 CloseDialogCommand.Execute(x, null) 이 여기로 오도록)
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(_DialogPart), _DialogPart);
            _DialogPart.Focus();
            _DialogPart.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            return _Result.Task;
        }

        private void Close(object result)
        {
            // 결과를 넘기기 전에 닫힌 상태로 (이어지는 코드가 바로 Show 할 수 있게)
            var tcs = _Result;
            _Result = null;
            _Overlay.Visibility = Visibility.Collapsed;
            _DialogPart.Content = null;
            _ContentPart.IsEnabled = true;
            tcs.SetResult(result);
        }

        // 명령을 보낸 요소의 DataContext 를 대화상자 내용에 넘겨줌
        private void OpenDialogExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is FrameworkElement element && e.OriginalSource is FrameworkElement source)
                element.DataContext = source.DataContext;
            ShowDialog(e.Parameter);
        }
    }
}
