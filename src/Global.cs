using ZenteTia.Util;
using ZenteTia.Util.Ini;
using ZenteTia.ViewModel;
using ZenteTia.VPNTool;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using System.Reflection;
using ZenteTia.DialogControls;

namespace ZenteTia
{
    /// <summary>
    /// Process-wide state: file paths, service URLs, config, shared clients and helpers. All fields
    /// are static and mutable. log and mainViewModel start null and must be set before members that
    /// use them are called.
    /// </summary>
    public class Global
    {
        public static string TASK_NAME = "ZenteTia_Logon_START";
        /// <summary>
        /// These files live under Program Files, so writing them needs write access there.
        /// </summary>
        public static string INIFILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\ZenteTia.ini";
        public static string CHECKED_IP_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\CheckedIpList.json";
        public static string USED_IP_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\UsedIpList.json";
        public static string WEBVIEW_INSTALL_FILE = Path.GetTempPath() + "MicrosoftEdgeWebview2Setup.exe";

        // Page Link
        public static string WEBSITE = "https://www.ipchange.example";
        public static string PAY_ACTION_URL = WEBSITE + "/service/myip/pay_gate.php";
        public static string CHAT_ACTION_URL = WEBSITE + "/cs_webview/hotline.php";
        public static string JOIN_ACTION_URL = WEBSITE + "/service/myip/myip_register.php";
        public static string FINDPASS_ACTION_URL = WEBSITE + "/service/myip/myip_password_lost.php";
        public static string REMOTE_365_ACTION_URL = "https://367.co.kr/velneto";
        public static string BOTTOM_BANNER_IMAGE_URL = "pack://application:,,,/ZenteTia;component/Resources/cs_banner.png";
        public static string BOTTOM_BANNER_ACTION_URL = "https://www.ipchange.example";

        public static JObject PRODUCT_INFO = new JObject();
        public static JArray STATIC_SERVER_LIST = new JArray();
        public static JArray PREMIUM_SERVER_LIST = new JArray();
        public static JArray FOREIGN_SERVER_LIST = new JArray();

        public static IniFile CONFIG = new IniFile();
        public static string HostKey = "ZENTETIA";
        public static VPN vpn = null;
        public static SproxyConnect sproxy = null;

        public static string appGuid = "";
        public static Serilog.Core.Logger log = null;
        public static RestApiClient restApi = new RestApiClient();
        public static ManageSocketIO manageSocket = new ManageSocketIO();
        public static MainViewModel mainViewModel = null;

        /// <summary>
        /// Resets every key to its default and overwrites the INI file, since FileMode.Create
        /// truncates it. Saved tokens and credentials are discarded.
        /// </summary>
        public static void WriteDefaultConfig()
        {
            Global.CONFIG["Entry"]["AccessToken"] = "";
            Global.CONFIG["Entry"]["RefreshToken"] = "";
            Global.CONFIG["Entry"]["Userid"] = "";
            Global.CONFIG["Entry"]["Password"] = "";

            Global.CONFIG["Option"]["IdPwSave"] = false;
            Global.CONFIG["Option"]["VPN"] = "OpenVPN";
            Global.CONFIG["Option"]["IsMulti"] = false;

            Global.CONFIG["Option"]["ProxySortMethod"] = "랜덤";
            Global.CONFIG["Option"]["VPNSortMethod"] = "랜덤";
            Global.CONFIG["Option"]["VPNAutoChange"] = false;
            Global.CONFIG["Option"]["VPNAutoChangeMin"] = 1;

            Global.CONFIG["Option"]["BootStart"] = false;

            Global.CONFIG["Option"]["UseIpChangeHotKey"] = false;
            Global.CONFIG["Option"]["IpChangeHotKey"] = "C";

            Global.CONFIG.Save(Global.INIFILE, FileMode.Create);
        }

        public static void ReadConfig()
        {
            Global.CONFIG.Load(Global.INIFILE, false);
        }

        public static void SaveConfig()
        {
            Global.CONFIG.Save(Global.INIFILE, FileMode.Create);
        }

        /// <summary>
        /// Returns true only when the runtime was missing and the download dialog closed with true.
        /// An already installed runtime also yields false.
        /// </summary>
        public static async Task<bool> ChkWebViewRuntimeDownload(string file_path)
        {
            bool bResult = false;
            if (!CheckInstallWebview2Runtime())
            {
                Global.log.Information("웹뷰 런타임 다운로드 및 설치 시작");
                // Invoke with an async lambda returns its Task. Awaiting that Task keeps bResult
                // from being read before the dialog closes.
                await MainWindow._Dispatcher.Invoke(async () =>
                {
                    // Show the dialog
                    var result = await DialogHost.Show(new WebViewDownloadControl("웹뷰 런타임 다운로드", file_path), "MainWindow");

                    //check the result...
                    if (result != null)
                    {
                        bResult = (bool)result;
                    }
                });
            }

            return bResult;
        }

        /// <summary>
        /// Treats the WebView2 runtime as installed when its HKLM key has a "pv" value. Any
        /// non-null value counts, and non-Windows platforms always report false.
        /// </summary>
        public static bool CheckInstallWebview2Runtime()
        {
            bool is_installed = false;

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return is_installed;
            }

            var subKey = "";
            // On 64-bit Windows the key sits under WOW6432Node, read through the 64-bit view. On
            // 32-bit Windows it is at the plain path.
            if (Environment.Is64BitOperatingSystem)
            {
                subKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        if (key.GetValue("pv") != null)
                        {
                            is_installed = true;
                        }
                    }
                }
            }
            else
            {
                subKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        if (key.GetValue("pv") != null)
                        {
                            is_installed = true;
                        }
                    }
                }
            }

            return is_installed;
        }

        /// <summary>
        /// Adds the embedded certificate to the machine-wide trusted root store. This needs
        /// administrator rights; any failure is logged and returns false.
        /// </summary>
        public static bool CertInstall()
        {
            string content = "-----BEGIN CERTIFICATE-----\n" +
                            "MIIDKjCCAhKgAwIBAgIIeVixNeiE+WEwDQYJKoZIhvcNAQELBQAwMzELMAkGA1UE\n" +
                            "BhMCS1IxDjAMBgNVBAoTBWhhaWlwMRQwEgYDVQQDEwtoYWlvbm5ldCBDQTAeFw0x\n" +
                            "ODEwMTIwMTQxNDlaFw0zODEwMDcwMTQxNDlaMDMxCzAJBgNVBAYTAktSMQ4wDAYD\n" +
                            "VQQKEwVoYWlpcDEUMBIGA1UEAxMLaGFpb25uZXQgQ0EwggEiMA0GCSqGSIb3DQEB\n" +
                            "AQUAA4IBDwAwggEKAoIBAQCrlivsmmGWli+Tnsl7GpFrxEpi2QhIZAvA1ANhuPi2\n" +
                            "jzBjed3qHP5PSo9/Jwfhz4FERI6i/I9Pvc+gM4iJVdUNKWrQqyO2YxpIpo5QMCSQ\n" +
                            "pZebgEEMk8GvMDLFI1l1Fd/H7I9vp/mKVLWVmN47SZOQ8KmdWuXVx9BLE9AzBZOn\n" +
                            "1ndZ2uJpUF6TSrzA9pLPx7voC9i1prI0QBNbXZ1q/hLi2gP9IcFboHMR2ynkmo5I\n" +
                            "YXMzkuGffkJJP0gQZ8jz/FNJYr5Y0LGriI7uy2BFEs1E+7QbZHYlXftm4NA/pRZz\n" +
                            "falvMZ4umo9eKiXqqIxbXr6pTLHj2TKBRmv2ovoPn/WFAgMBAAGjQjBAMA8GA1Ud\n" +
                            "EwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMB0GA1UdDgQWBBT4TILACXPlh9Qb\n" +
                            "10D2M3gQnTyjqDANBgkqhkiG9w0BAQsFAAOCAQEAIXHO0/hbjcSvlyMioZ0MLfhZ\n" +
                            "GB6tPc9YIMxvpR5KwLU61HSAgrF7S3/fw1bCxHcuKILOjrhyFLv1vWVlv+Ok+CgO\n" +
                            "RD18ZbgDb4+sOwQfu7mz5XSNHMMbLbzmxpwgCrqOAcVoH/JRt/rDXWwj7VQJxw/Q\n" +
                            "ButdeimmXhKD4gdXI3MDBmE7tmpZjkbNLuGXGqSCs8S5vhkCIt7nSRz1xeVVFOBX\n" +
                            "QpKr1BlelcbYMX4a6xZ8f36HHcOxzoFwwKH6PMruHNsacpYGI48ZgB8xQKUPk6My\n" +
                            "0YJeOGKw+jhfluVcGTV4vHSmubQJYeI8dLnuCNPEx2he0rIeJMDXg0IImCQ/iQ==\n" +
                            "-----END CERTIFICATE-----\n";

            try
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);

                X509Certificate2 certificate = new X509Certificate2(Encoding.UTF8.GetBytes(content));
                store.Add(certificate);
            }
            catch(Exception e)
            {
                Global.log.Information(e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns "" when the key is missing or on any error, including a non-string value failing
        /// the cast. Returns null when the key exists but the value does not.
        /// </summary>
        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if(rk == null)
                    {
                        return "";
                    }

                    return (string)rk.GetValue(key);
                }
            }
            catch
            {
                return "";
            }
        }

        public static string FriendlyName()
        {
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            if (ProductName != "")
            {
                return ProductName;
            }
            return "";
        }

        /// <summary>
        /// True only means tapinstall started and exited; its exit code is not read. WaitForExit
        /// blocks the caller until then.
        /// </summary>
        public static bool TapRemove()
        {
            bool bResult = false;

            string proc_path = "";
            string arg = "";
            if (Environment.Is64BitOperatingSystem)
            {
                // The paths are quoted because Program Files contains spaces.
                proc_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn64\\tapinstall.exe\"";
                arg = "remove";
                arg += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn64\\OemVista.inf\"";
                arg += " tap0901";
                Console.WriteLine(proc_path + " " + arg);
            }
            else
            {
                proc_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn32\\tapinstall.exe\"";
                arg = "remove";
                arg += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn32\\OemVista.inf\"";
                arg += " tap0901";
            }

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = proc_path.Replace("\\", "\\\\"),
                        Arguments = arg.Replace("\\", "\\\\"),
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    process.Start();
                    process.WaitForExit();

                    bResult = true;
                }
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Same contract as TapRemove, running tapinstall with install instead of remove.
        /// </summary>
        public static bool TapDevInstall()
        {
            bool bResult = false;

            string proc_path = "";
            string arg = "";
            if (Environment.Is64BitOperatingSystem)
            {
                proc_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn64\\tapinstall.exe\"";
                arg = "install";
                arg += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn64\\OemVista.inf\"";
                arg += " tap0901";
                Console.WriteLine(proc_path + " " + arg);
            }
            else
            {
                proc_path = "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn32\\tapinstall.exe\"";
                arg = "install";
                arg += " \"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\openvpn32\\OemVista.inf\"";
                arg += " tap0901";
            }

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = proc_path.Replace("\\", "\\\\"),
                        Arguments = arg.Replace("\\", "\\\\"),
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    process.Start();
                    process.WaitForExit();

                    bResult = true;
                }
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Ensures a working TAP adapter. It installs one when none matches, removes and reinstalls
        /// when any match reports a device error, and returns false if the WMI query throws.
        /// </summary>
        public static bool TapInstall()
        {
            bool bExistAdapter = false;
            bool bExistErr = false;

            try
            {
                // The trailing % also matches numbered instances of the adapter.
                string query = "SELECT * FROM Win32_PnPEntity WHERE Caption LIKE 'TAP-Windows Adapter V9%'";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                foreach (ManagementObject mo in searcher.Get())
                {
                    bExistAdapter = true;

                    // A non-zero ConfigManagerErrorCode marks a device problem. One faulty adapter
                    // is enough to stop scanning.
                    if ((uint)mo["ConfigManagerErrorCode"] != 0)
                    {
                        bExistErr = true;
                        break;
                    }
                }

                if (!bExistAdapter)
                {
                    //TAP 설치 필요함
                    return TapDevInstall();
                }

                if (bExistErr)
                {
                    //TAP 삭제 후 설치 필요함
                    TapRemove();
                    // The remove result is ignored; only the install result decides the return
                    // value.
                    return TapDevInstall();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TAP 체크 중 오류 발생: " + ex.Message);
                Global.log.Information("TAP 체크 중 오류 발생: " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters; "abc" gives
        /// "ba7816bf…".
        /// </summary>
        public static string SHA256Hash(string data)
        {
            SHA256Managed crypt = new SHA256Managed();
            byte[] hashBytes = crypt.ComputeHash(Encoding.UTF8.GetBytes(data));
            StringBuilder r = new StringBuilder();
            foreach (byte b in hashBytes)
            {
                r.AppendFormat("{0:x2}", b);
            }
            return r.ToString();
        }

        public static string HumanReadableTraffic(long traffic)
        {
            int binarySize = 1024;
            // Scale is the power of 1024 at or below the value, clamped to 0..3. So 1536 gives
            // scale 1 and "1.5 KB", while 5 TB still shows as "5,120.0 GB". Digit grouping follows
            // the current culture.
            int scale = Math.Max(0, Math.Min((int)(Math.Log(traffic) / Math.Log(binarySize)), 3));
            double normalized = (float)(traffic / Math.Pow(binarySize, scale));
            switch (scale)
            {
                case 0:
                    {
                        return String.Format("{0:N0} B", normalized);
                    }
                case 1:
                    {
                        return String.Format("{0:N1} KB", normalized);
                    }
                case 2:
                    {
                        return String.Format("{0:N1} MB", normalized);
                    }
                case 3:
                default:
                    {
                        return String.Format("{0:N1} GB", normalized);
                    }
            }
        }
        /// <summary>
        /// Writes daily log files and also rolls when a file reaches 1 GiB (1073741824 = 1024³
        /// bytes). Only the newest 31 files are kept.
        /// </summary>
        public static void LogInit()
        {
            Global.log = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(                
                path: Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\ZenteTia\\logs\\log.txt",
                fileSizeLimitBytes: 1073741824,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", 
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31
                )
                .CreateLogger();
        }
        public static string getRegistryString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null)
                    {
                        return "";
                    }

                    return (string)rk.GetValue(key);
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Creates the key if absent. Failures are logged, not thrown, so callers cannot tell
        /// whether the write happened.
        /// </summary>
        public static void setRegistryString(string path, string key, string val)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    rk.SetValue(key, val, RegistryValueKind.String);
                }
            }

            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }
        /// <summary>
        /// Per-machine id stored in HKLM and generated on first use. If the write fails, the new id
        /// is still returned, but a different one is made on the next call.
        /// </summary>
        public static string getGuid()
        {
            string guid = getRegistryString("SOFTWARE\\ZenteTia", "GUID");

            if (guid == null || guid.Length == 0)
            {
                try
                {
                    guid = Guid.NewGuid().ToString();
                    Global.setRegistryString("SOFTWARE\\ZenteTia", "GUID", guid);
                }
                catch (Exception e)
                {
                    Global.log.Information(e.ToString());
                }
            }
            return guid;
        }

        public static async Task ChkProgramUpdate()
        {
            try
            {
                JObject lastVersion = await Global.restApi.getLastVersion();
                if (lastVersion != null)
                {
                    JToken val;
                    var new_version = lastVersion.TryGetValue("version", out val) ? val.ToString() : "";
                    var download_url = lastVersion.TryGetValue("download_url", out val) ? val.ToString() : "https://www.ipchange.example/service/myip/ZenteTiaInstall.exe";
                    // new Version throws on a malformed string, and that lands in the catch.
                    // Missing parts compare low: "1.2" has Build -1, so it counts as older than an
                    // assembly version of 1.2.0.0.
                    Version current_version = Assembly.GetExecutingAssembly().GetName().Version;

                    // 버전은 글자가 아닌 숫자로 비교한다 (1.10 > 1.9)
                    if (new_version.Length > 0 && new Version(new_version).CompareTo(current_version) > 0)
                    {
                        Global.log.Information("프로그램 업데이트");
                        await MainWindow._Dispatcher.Invoke(async () =>
                        {
                            string[] arguments = Environment.GetCommandLineArgs();
                            string arg = "";

                            // 프로그램이 실행됐을때 실행 경로가 넘어오기 때문에 1번 인덱스 부터 반복문 실행
                            for (int i = 1; i < arguments.Length; i++)
                            {
                                // Arguments are joined with single spaces and not re-quoted, so
                                // one containing a space is passed on as two.
                                if (i > 1) arg += " ";
                                arg += arguments[i];
                            }

                            await DialogHost.Show(new UpdateDownloadControl("설치파일 다운로드", download_url, arg), "MainWindow");
                        });
                    }
                }
                else
                {
                    // A null reply from the server is treated as maintenance, and only an alert is
                    // shown.
                    await MainWindow._Dispatcher.Invoke(async () =>
                    {
                        await DialogHost.Show(new AlertMessage("시스템 점검중입니다. 잠시후 프로그램을 다시 실행해 주세요.", "에러"), "MainWindow");
                    });
                }
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        /// <summary>
        /// Latencies of 0..50 are GOOD, 51..150 WARN and above 150 BAD. A negative latency fails
        /// the first test and reports WARN.
        /// </summary>
        public static string getForeignStatus(int latency)
        {
            if (0 <= latency && latency <= 50)
            {
                return "GOOD";
            }
            else if (latency <= 150)
            {
                return "WARN";
            }
            else
            {
                return "BAD";
            }
        }
    }
}
