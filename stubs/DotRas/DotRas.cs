// Stand-in for the DotRas package, written for this program with only what the program calls
// (src/VPNTool/RasVpn.cs). Windows RAS does not exist in this build: no connection ever exists,
// the phone book lives in memory only, and every dial ends with an error.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasConnectionState
    {
        OpenPort,
        PortOpened,
        ConnectDevice,
        DeviceConnected,
        AllDevicesConnected,
        Authenticate,
        AuthNotify,
        AuthRetry,
        AuthCallback,
        AuthChangePassword,
        AuthProject,
        AuthLinkSpeed,
        AuthAck,
        ReAuthenticate,
        Authenticated,
        PrepareForCallback,
        WaitForModemReset,
        WaitForCallback,
        Projected,
        StartAuthentication,
        CallbackComplete,
        LogOnNetwork,
        SubEntryConnected,
        SubEntryDisconnected,
        ApplySettings,
        Interactive,
        RetryAuthentication,
        CallbackSetByCaller,
        PasswordExpired,
        Connected,
        Disconnected,
    }

    public enum RasVpnStrategy
    {
        Default,
        PptpOnly,
        L2tpOnly,
        IkeV2Only,
    }

    public enum RasProjectionType
    {
        IP,
    }

    public enum RasPreSharedKey
    {
        Client,
    }

    public enum RasEncryptionType
    {
        Optional,
    }

    public enum RasDeviceType
    {
        Vpn,
    }

    public class RasException : Exception
    {
        public RasException(string message) : base(message) { }
    }

    public class RasDialException : RasException
    {
        public RasDialException(string message) : base(message) { }
    }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice { Name = name, DeviceType = deviceType };
        }
    }

    public class RasEntryOptions
    {
        public bool RemoteDefaultGateway { get; set; }
        public bool RequireChap { get; set; }
        public bool RequireMSChap { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool SecureLocalFiles { get; set; }
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasDevice Device { get; set; }
        public RasEncryptionType EncryptionType { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            var entry = new RasEntry
            {
                Name = name,
                PhoneNumber = serverAddress,
                VpnStrategy = strategy,
                Device = device,
            };
            entry.Options.RemoteDefaultGateway = useRemoteDefaultGateway;
            return entry;
        }

        // RAS 가 없어 키는 어디에도 저장하지 않는다
        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            return true;
        }
    }

    public class RasPhoneBook : IDisposable
    {
        public string Path { get; private set; }
        public Collection<RasEntry> Entries { get; } = new Collection<RasEntry>();

        // 파일은 읽거나 쓰지 않는다
        public void Open(string phoneBookPath)
        {
            Path = phoneBookPath;
        }

        // 열어 둔 파일이 없으므로 놓을 것도 없다
        public void Dispose()
        {
        }
    }

    public class RasIPInfo
    {
        public IPAddress IPAddress { get; set; }
    }

    public class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; set; }
    }

    public class RasConnection
    {
        private RasConnection() { }

        public string EntryName { get; private set; }

        // RAS 가 없으므로 활성 연결은 항상 없다
        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            return new ReadOnlyCollection<RasConnection>(new RasConnection[0]);
        }

        public void HangUp()
        {
            // Real DotRas ends the connection here; this stub throws RasException instead.
            throw new RasException(RasDialer.NotAvailableMessage);
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            // Real DotRas returns the connection's current status here, and GetProjectionInfo
            // below returns projection data such as RasIPInfo for the IP type; both throw
            // RasException in this stub.
            throw new RasException(RasDialer.NotAvailableMessage);
        }

        public object GetProjectionInfo(RasProjectionType projectionType)
        {
            throw new RasException(RasDialer.NotAvailableMessage);
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public RasConnectionState State { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }

        public StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }

    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        public bool TimedOut { get; }
        public bool Connected { get; }

        public DialCompletedEventArgs(Exception error, bool cancelled, bool timedOut, bool connected)
            : base(error, cancelled, null)
        {
            TimedOut = timedOut;
            Connected = connected;
        }
    }

    public class RasDialer : IDisposable
    {
        internal const string NotAvailableMessage = "이 빌드에서는 Windows RAS 를 사용할 수 없습니다. (RAS is not available in this build)";

        private readonly object _sync = new object();
        private bool _disposed;

        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }
        public bool IsBusy { get; private set; }

        // RAS 가 없어 상태 변화는 생기지 않는다
        public event EventHandler<StateChangedEventArgs> StateChanged { add { } remove { } }
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public void Dial()
        {
            // Real DotRas dials synchronously and returns a RasHandle; this stub returns nothing
            // and always throws RasDialException.
            throw new RasDialException(NotAvailableMessage);
        }

        // 백그라운드에서 오류로 끝낸다
        public void DialAsync()
        {
            lock (_sync)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(RasDialer));
                IsBusy = true;
            }
            // Real DotRas starts dialing here; this stub dials nothing and raises DialCompleted
            // once from a Task.Run task, with a RasDialException as Error and Connected false.
            Task.Run(() => Complete(new DialCompletedEventArgs(new RasDialException(NotAvailableMessage), false, false, false)));
        }

        public void DialAsyncCancel()
        {
            Complete(new DialCompletedEventArgs(null, true, false, false));
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                IsBusy = false;
            }
        }

        // 다이얼 한 번에 DialCompleted 는 한 번만
        private void Complete(DialCompletedEventArgs e)
        {
            lock (_sync)
            {
                if (!IsBusy)
                    return;
                IsBusy = false;
            }
            DialCompleted?.Invoke(this, e);
        }
    }
}
