// Stand-in for the H.Socket.IO package, written for this program with only what the program calls
// (src/Util/ManageSocketIO.cs). The real work is handed on to the SocketIOClient package (3.0.6).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using SocketIOClient;

namespace H.Socket.IO
{
    // Connected, EventReceived, HandledEventReceived, UnhandledEventReceived
    public class SocketIoEventEventArgs : EventArgs
    {
        public string Value { get; }
        public string Namespace { get; }
        public bool IsHandled { get; }

        public SocketIoEventEventArgs(string value, string @namespace, bool isHandled)
        {
            Value = value;
            Namespace = @namespace;
            IsHandled = isHandled;
        }
    }

    public class SocketIoDisconnectedEventArgs : EventArgs
    {
        public string Reason { get; }
        // SocketIOClient reports only a reason text, so the status is whether it was our own disconnect
        public string Status { get; }

        public SocketIoDisconnectedEventArgs(string reason, string status)
        {
            Reason = reason;
            Status = status;
        }
    }

    public class SocketIoErrorEventArgs : EventArgs
    {
        public string Value { get; }

        public SocketIoErrorEventArgs(string value)
        {
            Value = value;
        }
    }

    public class SocketIoClient : IDisposable
    {
        private SocketIO _socket;
        private bool _closing;
        private readonly Dictionary<string, List<Action<string>>> _handlers = new Dictionary<string, List<Action<string>>>();

        public event EventHandler<SocketIoEventEventArgs> Connected;
        public event EventHandler<SocketIoDisconnectedEventArgs> Disconnected;
        public event EventHandler<SocketIoEventEventArgs> EventReceived;
        public event EventHandler<SocketIoEventEventArgs> HandledEventReceived;
        public event EventHandler<SocketIoEventEventArgs> UnhandledEventReceived;
        public event EventHandler<SocketIoErrorEventArgs> ErrorReceived;

        // 이벤트의 첫 번째 인자를 JSON 문자열로 넘긴다
        public void On(string eventName, Action<string> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list))
                {
                    list = new List<Action<string>>();
                    _handlers[eventName] = list;
                    _socket?.On(eventName, response => OnEvent(eventName, response));
                }
                list.Add(handler);
            }
        }

        public async Task ConnectAsync(Uri uri)
        {
            // A new SocketIOClient instance per connect, so a reconnect after DisconnectAsync starts clean
            var old = _socket;
            if (old != null)
            {
                _socket = null;
                old.Dispose();
            }

            // Without this SocketIOClient keeps retrying inside ConnectAsync while the server is down
            var socket = new SocketIO(uri, new SocketIOOptions { Reconnection = false });
            socket.OnConnected += (sender, e) =>
                Connected?.Invoke(this, new SocketIoEventEventArgs(socket.Id, socket.Namespace ?? "/", false));
            socket.OnDisconnected += (sender, reason) =>
                Disconnected?.Invoke(this, new SocketIoDisconnectedEventArgs(reason, _closing ? "Client" : "Server"));
            socket.OnError += (sender, error) =>
                ErrorReceived?.Invoke(this, new SocketIoErrorEventArgs(error));
            socket.OnAny((eventName, response) =>
            {
                bool handled;
                lock (_handlers)
                {
                    handled = _handlers.ContainsKey(eventName);
                }
                // Handled events are raised from OnEvent
                if (!handled)
                {
                    var args = new SocketIoEventEventArgs(FirstArgument(response), socket.Namespace ?? "/", false);
                    EventReceived?.Invoke(this, args);
                    UnhandledEventReceived?.Invoke(this, args);
                }
            });
            lock (_handlers)
            {
                foreach (var name in _handlers.Keys)
                {
                    string eventName = name;
                    socket.On(eventName, response => OnEvent(eventName, response));
                }
            }

            _closing = false;
            _socket = socket;
            await socket.ConnectAsync();
        }

        public async Task DisconnectAsync()
        {
            var socket = _socket;
            if (socket == null)
                return;
            _closing = true;
            await socket.DisconnectAsync();
        }

        // JObject 등 JToken 은 JSON 값 그대로 보낸다 (문자열로 감싸지 않음)
        public async Task Emit(string eventName, object value)
        {
            var socket = _socket;
            if (socket == null)
                throw new InvalidOperationException("Socket.IO is not connected.");

            if (value == null)
            {
                await socket.EmitAsync(eventName);
            }
            else if (value is JToken token)
            {
                using (var doc = JsonDocument.Parse(token.ToString(Newtonsoft.Json.Formatting.None)))
                {
                    await socket.EmitAsync(eventName, doc.RootElement.Clone());
                }
            }
            else
            {
                await socket.EmitAsync(eventName, value);
            }
        }

        public void Dispose()
        {
            var socket = _socket;
            _socket = null;
            socket?.Dispose();
        }

        private void OnEvent(string eventName, SocketIOResponse response)
        {
            string json = FirstArgument(response);
            var args = new SocketIoEventEventArgs(json, response.SocketIO?.Namespace ?? "/", true);
            EventReceived?.Invoke(this, args);
            HandledEventReceived?.Invoke(this, args);

            Action<string>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers[eventName].ToArray();
            }
            foreach (var handler in handlers)
            {
                handler(json);
            }
        }

        private static string FirstArgument(SocketIOResponse response)
        {
            return response.Count > 0 ? response.GetValue(0).GetRawText() : null;
        }
    }
}
