using ZenteTia.Util;
using H.Socket.IO;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using static ZenteTia.MainWindow;

namespace ZenteTia.Util
{
    public class ManageSocketIO
    {
        private SocketIoClient socket;

        private bool connected = false;

        /// <summary>
        /// Read by both routing methods and by Connect, so changing it after construction leaves
        /// the route on the old host.
        /// </summary>
        public static String SOCKETIO_URL = "http://www.vpnservice.example:19193/";

        /// <summary>
        /// Empty until SetApiServerRouting runs, and null if DNS resolution failed.
        /// </summary>
        private String _server_ip = "";

        public ManageSocketIO()
        {
            SetApiServerRouting();
            init();
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread at an unspecified time, so route
        /// removal is not tied to Shutdown.
        /// </summary>
        ~ManageSocketIO()
        {
            DelApiServerRouting();
        }

        public string GetServerIpByURL(string uriString)
        {
            if (!uriString.Contains(Uri.SchemeDelimiter))
                uriString = Uri.UriSchemeHttp + Uri.SchemeDelimiter + uriString;

            var uri = new Uri(uriString);
            var host = uri.Host;

            try
            {
                var hostEntry = Dns.GetHostEntry(host);

                if (hostEntry.AddressList.Length > 0)
                {
                    return hostEntry.AddressList[0].ToString();
                }
            }
            catch (Exception) { }

            return null;
        }

        public void SetApiServerRouting()
        {
            _server_ip = GetServerIpByURL(SOCKETIO_URL);
            // Adds the route only when an address resolved and no route for it exists yet, so a
            // second instance does not add a duplicate.
            if (_server_ip != null && _server_ip.Length > 0 && !Ip4RouteTable.RouteExists(_server_ip))
            {
                // Looks up the default route, whose destination and mask are both 0.0.0.0. The
                // route is created with metric 1 on that route's first entry's interface index; if
                // no default route is found, no route is added.
                var defaultInfo = Ip4RouteTable.GetRouteEntry("0.0.0.0", "0.0.0.0");

                if (defaultInfo.Count() > 0)
                {
                    var gatewayInterfaceIndex = defaultInfo[0].InterfaceIndex;
                    Ip4RouteTable.CreateRoute(_server_ip, "255.255.255.255", gatewayInterfaceIndex, 1);
                }
            }
        }

        public void DelApiServerRouting()
        {
            // Resolves again when the stored address is empty or null, for example if the
            // constructor's lookup failed.
            if (string.IsNullOrEmpty(_server_ip))
                _server_ip = GetServerIpByURL(SOCKETIO_URL);

            if (_server_ip != null && _server_ip.Length > 0 && Ip4RouteTable.RouteExists(_server_ip))
            {
                Ip4RouteTable.DeleteRoute(_server_ip, "255.255.255.255");
            }
        }

        public void init()
        {
            // Connect does nothing while this field is null, so init must run first.
            socket = new SocketIoClient();
            // Runs on every connect and reconnect. It sends the login again and, if a VPN is
            // connected, re-sends that VPN's details.
            socket.Connected += async (sender, args) =>
            {
                connected = true;

                Console.WriteLine($"socket.io Connected : {args.IsHandled}, {args.Namespace}, {args.Value}");
                await userInfoUpdate();

                if (Global.mainViewModel.IsVPNConnected)
                {
                    await SetVPNInfo(Global.vpn.ProductType, Global.vpn.Method, Global.vpn.ConnId, Global.vpn.TunnelIP, Global.vpn.ServerIp);
                }
            };

            socket.Disconnected += (sender, args) =>
            {
                connected = false;

                Console.WriteLine($"socket.io Disconnected. Reason: {args.Reason}, Status: {args.Status}");
            };

            socket.EventReceived += (sender, args) =>
            {

            };

            socket.HandledEventReceived += (sender, args) =>
            {

            };

            socket.UnhandledEventReceived += (sender, args) =>
            {

            };

            socket.ErrorReceived += (sender, args) =>
            {

            };

            // The payload arrives as a JSON string. Dispatcher.Invoke runs the check and Logout on
            // the UI thread and blocks this callback until they finish. The logout is ignored
            // while a VPN or the proxy is connected.
            socket.On("logout", (string jo) => {

                JObject json = JObject.Parse(jo);

                MainWindow._MainWindow.Dispatcher.Invoke(() => {
                    if (Global.vpn != null && Global.vpn.GetVpnStatus())
                        return;
                    if (Global.sproxy != null && Global.sproxy.IsProxyConnected)
                        return;

                    string msg = json["message"].ToString();
                    MainWindow._MainWindow.Logout(msg, false);
                });
            });

            // The payload is not read; any use_info_refresh event triggers a refresh on the UI
            // thread.
            socket.On("use_info_refresh", (string jo) => {

                MainWindow._MainWindow.Dispatcher.Invoke(() => {
                    Global.mainViewModel.refreshUserInfo();
                });
            });

            // Unlike the other two handlers, this runs on the socket's callback thread without
            // going through the dispatcher.
            socket.On("vpn_disconnect", (string jo) => {

                Console.WriteLine("vpn_disconnect : " + jo);

                JObject json = JObject.Parse(jo);
                Global.vpn.DisconnectVPNProcess(json["message"].ToString());
            });
        }

        /// <summary>
        /// Sends the configured user id, the literal platform "windows" and the app GUID. The
        /// config lookups sit outside the try, so a missing Entry or Userid key throws to the
        /// caller, while a failed emit is dropped.
        /// </summary>
        public async Task userInfoUpdate()
        {
            JObject query = new JObject();

            query["myip_id"] = Global.CONFIG["Entry"]["Userid"].ToString();
            query["platform"] = "windows";
            query["guid"] = Global.appGuid;

            try
            {
                await socket.Emit("login", query);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Connection errors are swallowed. Check IsConnected afterward, which the Connected and
        /// Disconnected handlers maintain.
        /// </summary>
        public async Task Connect()
        {
            if (socket != null)
            {
                try
                {
                    await socket.ConnectAsync(new Uri(SOCKETIO_URL));
                }
                catch (Exception)
                {
                }
            }
        }

        public async Task Disconnect()
        {
            if (socket != null)
            {
                try
                {
                    await socket.DisconnectAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        public async Task Reconnect()
        {
            await Disconnect();
            await Connect();
        }

        /// <summary>
        /// Unlike Disconnect, this disposes the client and nulls it. After that, Connect and
        /// Reconnect do nothing, and the emit methods fail inside their try and return false.
        /// </summary>
        public async Task Shutdown()
        {
            if (socket != null)
            {
                try
                {
                    await socket.DisconnectAsync();
                }
                catch (Exception)
                {
                }
                finally
                {
                    // 끊기가 실패해도 연결 자원은 놓는다
                    socket.Dispose();
                    socket = null;
                }
            }
        }

        /// <summary>
        /// Reflects the last Connected or Disconnected event, not a live check of the link.
        /// </summary>
        public Boolean IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// True means only that the emit completed without throwing, not that the server accepted
        /// it.
        /// </summary>
        public async Task<Boolean> SetVPNInfo(String product_type, String vpn_type, String connid, String tunnel_ip, String server_ip)
        {
            bool res = false;
            try
            {
                JObject query = new JObject();

                query["product_type"] = product_type;
                query["vpn_type"] = vpn_type;
                query["connid"] = connid;
                query["tunnel_ip"] = tunnel_ip;
                query["server_ip"] = server_ip;

                await socket.Emit("set_vpn_connected", query);
                res = true;
            }
            catch (Exception)
            {

            }
            return res;
        }

        public async Task<Boolean> DelVPNInfo()
        {
            bool res = false;
            try
            {
                // Sends the event with no payload.
                await socket.Emit("set_vpn_disconnected", null);
                res = true;
            }
            catch (Exception)
            {
            }
            return res;
        }

        /// <summary>
        /// Emits vpn_disconnect, the same event name the server sends in init, carrying the
        /// session's identifiers. True means only that the emit did not throw.
        /// </summary>
        public async Task<Boolean> AnotherVPNDisconnect(String connid, String tunnel_ip, String server_ip)
        {
            bool res = false;
            try
            {
                JObject query = new JObject();

                query["connid"] = connid;
                query["tunnel_ip"] = tunnel_ip;
                query["server_ip"] = server_ip;

                await socket.Emit("vpn_disconnect", query);
                res = true;
            }
            catch (Exception)
            {
            }
            return res;
        }
    }
}
