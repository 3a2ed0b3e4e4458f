// Stand-in for the MaterialDesignThemes package, written for this program: only what the program calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    // 메시지가 있을 때만 보이는 알림 바. 메시지는 MessageQueue 로 넣음
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            "MessageQueue", typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((SnackbarMessageQueue)e.NewValue)?.Attach((Snackbar)d)));

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        private readonly ContentPresenter _Message = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        private readonly Button _Action = new Button { Margin = new Thickness(16, 0, 0, 0) };
        private Action _OnAction;

        public Snackbar()
        {
            DockPanel.SetDock(_Action, Dock.Right);
            _Action.Click += (s, e) => _OnAction?.Invoke();
            var panel = new DockPanel();
            panel.Children.Add(_Action);
            panel.Children.Add(_Message);
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)),
                Padding = new Thickness(16, 8, 16, 8),
                Child = panel
            };
            border.SetValue(TextElement.ForegroundProperty, Brushes.White);
            Content = border;
            Visibility = Visibility.Collapsed;
        }

        internal void ShowMessage(object content, object actionContent, Action onAction)
        {
            _Message.Content = content;
            _Action.Content = actionContent;
            _Action.Visibility = actionContent == null ? Visibility.Collapsed : Visibility.Visible;
            _OnAction = onAction;
            Visibility = Visibility.Visible;
        }

        internal void HideMessage()
        {
            Visibility = Visibility.Collapsed;
            _Message.Content = null;
            _Action.Content = null;
            _OnAction = null;
        }
    }

    // 붙어 있는 Snackbar 에 메시지를 하나씩 차례로 보여줌 (UI 스레드에서 호출)
    public class SnackbarMessageQueue
    {
        private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3);

        private class Message
        {
            public object Content;
            public object ActionContent;
            public Action<object> ActionHandler;
            public object ActionArgument;
            public TimeSpan Duration;
        }

        private readonly Queue<Message> _Messages = new Queue<Message>();
        private Snackbar _Snackbar;
        private bool _Running;

        internal void Attach(Snackbar snackbar)
        {
            _Snackbar = snackbar;
            Run();
        }

        // promote, neverConsiderToBeDuplicate 는 쓰지 않음 (모든 메시지를 들어온 순서대로 표시)
        public void Enqueue(object content, object actionContent, Action<object> actionHandler, object actionArgument, bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
        {
            // Unlike the library's queue, which can move a promoted message ahead and drop
            // duplicates, this stub shows every message in arrival order.
            _Messages.Enqueue(new Message
            {
                Content = content,
                ActionContent = actionContent,
                ActionHandler = actionHandler,
                ActionArgument = actionArgument,
                Duration = durationOverride ?? DefaultDuration
            });
            Run();
        }

        private async void Run()
        {
            if (_Running)
                return;
            _Running = true;
            while (_Snackbar != null && _Messages.Count > 0)
            {
                var message = _Messages.Dequeue();
                var snackbar = _Snackbar;
                // 액션 버튼을 누르면 핸들러 실행 후 바로 닫음
                var dismissed = new TaskCompletionSource<bool>();
                snackbar.ShowMessage(message.Content, message.ActionContent, () =>
                {
                    message.ActionHandler?.Invoke(message.ActionArgument);
                    dismissed.TrySetResult(true);
                });
                // A message closes when its duration ends or its action button is clicked; the
                // library's queue also holds the timer while the mouse is over the bar, and this
                // stub never pauses it.
                await Task.WhenAny(Task.Delay(message.Duration), dismissed.Task);
                snackbar.HideMessage();
            }
            _Running = false;
        }
    }
}
