/*
 * Drives RestApiClient against a local HttpListener that answers exactly one request, so each test
 * sees both the client's outcome and the request text it sent. A successful login must leave both
 * tokens in the INI file on disk, a FAIL body maps to FAIL and an HTTP error to ERROR.
 * sendErrorLog is an async void call, so it runs under a SynchronizationContext that catches what
 * it throws and signals when it ends. REST_URL and Global.INIFILE are static, which is why these
 * tests share the "Global" collection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Xunit;
using ZenteTia.Util;
using ZenteTia.Util.Ini;
using static ZenteTia.Util.RestApiClient;

namespace ZenteTia.Tests
{
    [Collection("Global")]
    public class RestApiClientTests
    {
        // Answers one request on 127.0.0.1 and returns Login's result with the request seen.
        static async Task<(LoginResult result, string request)> Login(int status, string body)
        {
            // Port 0 lets the OS pick a free port; the probe is stopped right away so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                // Serves one request in the background and records method, path and form body,
                // e.g. "POST /api/v1/login myip_id=user1&...".
                var serve = Task.Run(async () =>
                {
                    var ctx = await listener.GetContextAsync();
                    string request = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " "
                        + new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    ctx.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it and ends the client's wait.
                    ctx.Response.Close();
                    return request;
                });

                // A fresh temp INI receives the tokens saved by a successful login.
                Global.INIFILE = Path.GetTempFileName();
                RestApiClient.REST_URL = $"http://127.0.0.1:{port}";
                var result = await new RestApiClient().Login("user1", "pw1");
                // The server task is awaited only after Login returns; the finally block closes
                // the listener even if Login throws.
                return (result, await serve);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public async Task Login_Ok_StoresBothTokensInConfigFile()
        {
            var (result, request) = await Login(200, "{\"result\":\"OK\",\"access_token\":\"AT1\",\"refresh_token\":\"RT1\"}");

            Assert.Equal(LoginResult.SUCCESS, result);
            Assert.StartsWith("POST /api/v1/login ", request);
            Assert.Contains("myip_id=user1", request);
            Assert.Contains("password=pw1", request);

            var saved = new IniFile();
            // Reading the file back proves the tokens were written to disk, not only held in
            // Global.CONFIG.
            saved.Load(Global.INIFILE, false);
            Assert.Equal("AT1", saved["Entry"]["AccessToken"].ToString());
            Assert.Equal("RT1", saved["Entry"]["RefreshToken"].ToString());
        }

        // Takes what an async void method throws, and tells when it has finished
        class Watch : SynchronizationContext
        {
            public Exception Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            /// <summary>
            /// Runs each posted callback at once on the posting thread; an exception from an async
            /// void method is posted to the captured context and stored in Error.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); } catch (Exception e) { Error = e; }
            }
            /// <summary>
            /// The async void machinery calls OperationCompleted when the method finishes, so Done
            /// marks its end.
            /// </summary>
            public override void OperationCompleted() => Done.Set();
        }

        static Exception Run(Action send)
        {
            var watch = new Watch();
            var before = SynchronizationContext.Current;
            // The context must be current when send starts, because the async void method captures
            // it at that moment; the previous context is restored even if send throws.
            SynchronizationContext.SetSynchronizationContext(watch);
            try { send(); } finally { SynchronizationContext.SetSynchronizationContext(before); }
            // Waits up to 30 s for the method to finish; a null return means it finished without
            // throwing.
            Assert.True(watch.Done.Wait(30000));
            return watch.Error;
        }

        [Fact]
        public async Task Login_FailResult_And_HttpError()
        {
            Assert.Equal(LoginResult.FAIL, (await Login(200, "{\"result\":\"FAIL\"}")).result);
            // A 500 status gives ERROR even though the body says OK.
            Assert.Equal(LoginResult.ERROR, (await Login(500, "{\"result\":\"OK\"}")).result);

            // A failure is then reported with an error log; before user info is loaded that must
            // not throw
            Global.log ??= new LoggerConfiguration().CreateLogger();
            // A null mainViewModel means user info is not loaded yet.
            Global.mainViewModel = null;
            Assert.Null(Run(() => new RestApiClient().sendErrorLog("0", "dial failed")));
        }
    }
}
