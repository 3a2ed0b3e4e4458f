/*
 * Wraps the service's REST API in one RestSharp client that keeps a JWT access token and a refresh
 * token in memory. Login, setToken and a successful refresh install the bearer authenticator. Each
 * public call builds a request, and most of them run it through ExecuteAsyncWithTokenProcess
 * before parsing the JSON body into a JObject, tuple or flag. That helper handles a 401 in one of
 * two ways: it refreshes the access token once and retries, or it makes the main window log out.
 * New tokens are written into the Entry section of Global.CONFIG and saved, so they persist beyond
 * the client.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Net;
using System.Threading.Tasks;

namespace ZenteTia.Util
{
    public class RestApiClient
    {
        /// <summary>
        /// Error code the server puts in the error field of a 401 body when the access token has
        /// expired. Only this value leads to a refresh and retry in ExecuteAsyncWithTokenProcess.
        /// </summary>
        public static int ACCESS_TOKEN_EXPIRED = -1;
        /// <summary>
        /// Any 401 error code other than ACCESS_TOKEN_EXPIRED, this one included, goes straight to
        /// the forced logout in ExecuteAsyncWithTokenProcess.
        /// </summary>
        public static int ACCESS_TOKEN_INVALID = -2;
        /// <summary>
        /// Read only in the constructor, so changing it affects only clients created afterwards.
        /// </summary>
        public static string REST_URL = "https://api.vpnservice.example:19191";
        private readonly RestClient _client;
        /// <summary>
        /// Both tokens start empty and are filled by setToken, Login or a refresh.
        /// checkTokenRefresh clears both when the server does not answer OK to a refresh.
        /// </summary>
        private string access_token = "";
        private string refresh_token = "";

        /// <summary>
        /// ERROR means the HTTP call itself did not succeed; FAIL means the server answered but did
        /// not report OK.
        /// </summary>
        public enum LoginResult
        {
            SUCCESS,
            FAIL,
            ERROR
        }

        public RestApiClient()
        {
            // The timeout is in milliseconds, so each request gets 15 seconds.
            _client = new RestClient(REST_URL)
            {
                Timeout = 15000,
                ThrowOnAnyError = true
            };
        }

        /// <summary>
        /// Installs tokens obtained elsewhere without contacting the server. Token-protected calls
        /// need this or a successful Login first, because only these two and the refresh path set
        /// the bearer authenticator.
        /// </summary>
        public void setToken(string _access_token, string _refresh_token)
        {
            access_token = _access_token;
            refresh_token = _refresh_token;
            _client.Authenticator = new JwtAuthenticator(access_token);
        }

        /// <summary>
        /// Asks the server for a new access token using the stored refresh token and the app guid.
        /// It returns true only when the answer is OK and carries access_token. The refresh token
        /// itself is kept, and an unsuccessful HTTP call returns false without touching either
        /// token.
        /// </summary>
        private async Task<bool> checkTokenRefresh()
        {
            var request = new RestRequest("/api/v1/refresh", Method.POST);
            request.AddParameter("refresh_token", refresh_token);
            request.AddParameter("guid", Global.appGuid);

            var response = await _client.ExecuteAsync(request);
            if (response.IsSuccessful && response.Content != null)
            {
                var json = JObject.Parse(response.Content);

                if (json["result"].ToString() == "OK") {
                    if (json["access_token"] != null)
                    {
                        access_token = json["access_token"].ToString();
                        _client.Authenticator = new JwtAuthenticator(access_token);

                        // Saving the new access token keeps the stored configuration in step with
                        // the token now in use.
                        Global.CONFIG["Entry"]["AccessToken"] = access_token;
                        Global.SaveConfig();

                        return true;
                    }
                } else {                    
                    // refresh_token이 잘못된 경우
                    access_token = "";
                    refresh_token = "";
                    // Without an authenticator, later requests go out with no bearer header until
                    // setToken or Login runs again.
                    _client.Authenticator = null;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends its request without the token process, so a 401 here only yields null. A body that
        /// is not JSON makes JObject.Parse throw.
        /// </summary>
        public async Task<JObject> getInit()
        {
            var request = new RestRequest("/api/v1/init", Method.GET);
            var response = await _client.ExecuteAsync(request);
            if (response.IsSuccessful && response.Content != null)
            {
                return JObject.Parse(response.Content);
            }

            return null;
        }

        /// <summary>
        /// Follows the same pattern as getInit, querying the windows path of the version endpoint.
        /// </summary>
        public async Task<JObject> getLastVersion()
        {
            var request = new RestRequest("/api/v1/get_last_version/windows", Method.GET);
            var response = await _client.ExecuteAsync(request);
            if (response.IsSuccessful && response.Content != null)
            {
                return JObject.Parse(response.Content);
            }

            return null;
        }

        // Login EndPoint
        public async Task<LoginResult> Login(string userid, string password)
        {
            // Sends the credentials together with the app guid, the platform and the friendly OS
            // name. The user id travels as the myip_id parameter.
            var request = new RestRequest("/api/v1/login", Method.POST);
            request.AddParameter("myip_id", userid);
            request.AddParameter("password", password);
            request.AddParameter("guid", Global.appGuid);
            request.AddParameter("platform", "windows");
            request.AddParameter("os", Global.FriendlyName());

            var response = await _client.ExecuteAsync(request);
            // Only an unsuccessful HTTP call gives ERROR; any parsed answer other than OK ends as
            // FAIL.
            if (!response.IsSuccessful)
            {
                return LoginResult.ERROR;
            }

            var json = JObject.Parse(response.Content);

            if (json["result"].ToString() == "OK")
            {
                // Each token is replaced only if the response carries it, so a missing field keeps
                // the previous value. Both tokens are then saved to the INI file in one write.
                if (json["access_token"] != null)
                {
                    access_token = json["access_token"].ToString();
                    Global.CONFIG["Entry"]["AccessToken"] = access_token;
                }
                if (json["refresh_token"] != null)
                {
                    refresh_token = json["refresh_token"].ToString();
                    Global.CONFIG["Entry"]["RefreshToken"] = refresh_token;
                }

                Global.CONFIG.Save(Global.INIFILE);

                // Set even when no access_token came back; in that case it carries the token
                // already held.
                _client.Authenticator = new JwtAuthenticator(access_token);

                return LoginResult.SUCCESS;
            }
            else if (json.ToString() == "FAIL")
            {
                return LoginResult.FAIL;
            }

            return LoginResult.FAIL;
        }

         // Logout EndPoint
        public async Task<bool> Logout()
        {
            // Goes through the token process, so an expired token is refreshed first. The method
            // is false when the body's result is anything but OK.
            var request = new RestRequest("/api/v1/logout", Method.DELETE);
            var response = await ExecuteAsyncWithTokenProcess(request);

            if (response != null)
            {
                var json = JObject.Parse(response);

                if (json["result"].ToString() == "OK")
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a request and returns its body, or null. A success returns at once. A 401 whose
        /// error field equals ACCESS_TOKEN_EXPIRED triggers one refresh and one retry of the same
        /// request. For example, error -1 followed by a good refresh and a successful retry returns
        /// the retry's body, while a failed retry returns null without logging out. A failed
        /// refresh, any other error code, a missing error field or an empty 401 body all force the
        /// logout below. Failures other than 401 return null and leave the session alone.
        /// </summary>
        async Task<string> ExecuteAsyncWithTokenProcess(RestRequest request)
        {
            var response = await _client.ExecuteAsync(request);

            if (response.IsSuccessful)
            {
                return response.Content;
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (response.Content != null)
                {
                    var json = JObject.Parse(response.Content);
                    if (json["error"] != null)
                    {
                        var errcode = json["error"].ToObject<int>();

                        if (errcode == ACCESS_TOKEN_EXPIRED)
                        {
                            // Access Token이 만료된 경우
                            if (await checkTokenRefresh() == true)
                            {
                                var retry = await _client.ExecuteAsync(request);

                                if (retry.IsSuccessful)
                                {
                                    if (retry.Content != null)
                                    {
                                        return retry.Content;
                                    }
                                }
                                else
                                {
                                    // 연속해서 두개의 에러를 수신받은 경우의 처리
                                    return null;
                                }
                            }
                        }
                    }
                }

                // Reached for every 401 that the refresh and retry did not resolve, ending the
                // session in the main window before null is returned.
                MainWindow._MainWindow.Logout("세션이 만료되었습니다.", true);
            }

            return null;
        }

        public async Task<JObject> getUserInfo()
        {
            var request = new RestRequest("/api/v1/get_myinfo", Method.GET);
            var content = await ExecuteAsyncWithTokenProcess(request);
            if (content != null) {
                var json = JObject.Parse(content);

                // Only the nested info object is returned; any other result gives null.
                if (json["result"].ToString() == "OK") 
                {
                    return json["info"].ToObject<JObject>();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the password with OK, or null with CHANGED. Any other result string the server
        /// sent comes back with a null password, and ERROR comes back when the call produced no
        /// body. For example, a body whose result is DENIED gives (null, "DENIED").
        /// </summary>
        public async Task<(string password, string result)> getPassword()
        {
            var request = new RestRequest("/api/v1/get_password", Method.GET);
            var content = await ExecuteAsyncWithTokenProcess(request);

            if (content != null)
            {
                var json = JObject.Parse(content);
                // The null-conditional access lets a body without a result field fall through to
                // (null, null).
                var result = json["result"]?.ToString();

                if (result == "OK")
                {
                    return (json["password"]?.ToString(), "OK");
                }
                else if (result == "CHANGED")
                {
                    return (null, "CHANGED");
                }
                
                return (null, result);
            }

            return (null, "ERROR");
        }

        public async Task<JObject> AvailableChk(string userid, string product, string vpn_method, string dynamic_product, bool premium_multi = false)
        {
            var request = new RestRequest("/api/v1/available_chk", Method.GET);
            request.AddParameter("myip_id", userid);
            request.AddParameter("product", product);

            // Normalises the method name. Any value containing l2tp in any case, such as
            // L2TP/IPsec, becomes l2tp. Other values are sent lowercased, so WireGuard goes out as
            // wireguard. A null vpn_method throws here.
            if (vpn_method.ToLower().Contains("l2tp"))
            {
                vpn_method = "l2tp";
            }

            request.AddParameter("vpn", vpn_method.ToLower());

            request.AddParameter("dynamic_product", dynamic_product);

            // The premium_multi parameter is sent only when requested, with its own name as its
            // value.
            if (premium_multi)
            {
                request.AddParameter("premium_multi", "premium_multi");
            }

            var content = await ExecuteAsyncWithTokenProcess(request);

            if (content != null)
            {
                return JObject.Parse(content);
            }

            return null;
        }

        public async Task<bool> KillLoggedin(string radacctid, string server_ip, string username, string tunnel_ip)
        {
            var request = new RestRequest("/api/v1/kill_loggedin", Method.POST);
            request.AddParameter("radacctid", radacctid);
            request.AddParameter("server_ip", server_ip);
            request.AddParameter("username", username);
            request.AddParameter("tunnel_ip", tunnel_ip);

            // Stays false when the call returned no body.
            var result = false;
            var content = await ExecuteAsyncWithTokenProcess(request);

            if (content != null)
            {
                var json = JObject.Parse(content);

                // This endpoint reports success with SUCCESS rather than the OK used by the other
                // calls.
                if (json["result"].ToString() == "SUCCESS")
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        // 에러로그 EndPoint
        public async void sendErrorLog(string error_code, string message)
        {
            // Nothing awaits an async void, so an error is logged here instead of ending the app.
            try
            {
                var request = new RestRequest("/api/v1/error_log", Method.POST);
                // Takes the user id from the loaded user info; if that is missing, the resulting
                // exception is caught below and only logged.
                request.AddParameter("myip_id", Global.mainViewModel.userInfo["userid"].ToString());
                request.AddParameter("error_code", error_code);
                request.AddParameter("message", message);

                var response = await _client.ExecuteAsync(request);
                if (response.IsSuccessful && response.Content != null)
                {
                    var json = JObject.Parse(response.Content);
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        // 에러로그 EndPoint
        public async void sendErrorLog(string userid, string error_code, string message)
        {
            // Sends the same request as the other overload, but the caller supplies the user id,
            // so it does not depend on Global.mainViewModel's user info.
            try
            {
                var request = new RestRequest("/api/v1/error_log", Method.POST);
                request.AddParameter("myip_id", userid);
                request.AddParameter("error_code", error_code);
                request.AddParameter("message", message);

                var response = await _client.ExecuteAsync(request);
                if (response.IsSuccessful && response.Content != null)
                {
                    var json = JObject.Parse(response.Content);
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        public async Task<JObject> ProxyDynamicUpdateChk(string userid)
        {
            // The user id is appended to the URL path instead of being sent as a parameter.
            var request = new RestRequest("/api/v1/proxy_dynamic_chk/"+ userid, Method.GET);

            var content = await ExecuteAsyncWithTokenProcess(request);

            if (content != null)
            {
                return JObject.Parse(content);
            }

            return null;
        }

        public async Task<JObject> GetWgConfigs(string conn_id, string server_ip)
        {
            var request = new RestRequest("/api/v1/get_wg_configs", Method.GET);
            request.AddParameter("conn_id", conn_id);
            request.AddParameter("server_ip", server_ip);

            var content = await ExecuteAsyncWithTokenProcess(request);

            if (content != null)
            {
                return JObject.Parse(content);
            }

            return null;
        }

        /// <summary>
        /// The response body is ignored; only a 401 has an effect, through the refresh or forced
        /// logout in ExecuteAsyncWithTokenProcess.
        /// </summary>
        public async Task SetWgAcct(string conn_id, string server_ip, string pub_key, string tunnel_ip, string client_ip)
        {
            var request = new RestRequest("/api/v1/set_wg_acct", Method.POST);
            request.AddParameter("conn_id", conn_id);
            request.AddParameter("server_ip", server_ip);
            request.AddParameter("pub_key", pub_key);
            request.AddParameter("tunnel_ip", tunnel_ip);
            request.AddParameter("client_ip", client_ip);

            await ExecuteAsyncWithTokenProcess(request);
        }

        /// <summary>
        /// Sends the upload and dnload values as the upload and download parameters; like
        /// SetWgAcct, it ignores the answer.
        /// </summary>
        public async Task SetWgAcctDelete(string server_ip, string pub_key, long upload, long dnload)
        {
            var request = new RestRequest("/api/v1/set_wg_delete", Method.POST);
            request.AddParameter("server_ip", server_ip);
            request.AddParameter("pub_key", pub_key);
            request.AddParameter("upload", upload);
            request.AddParameter("download", dnload);

            await ExecuteAsyncWithTokenProcess(request);
        }
    }
}
