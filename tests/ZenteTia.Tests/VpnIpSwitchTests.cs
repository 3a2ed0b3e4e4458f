/*
 * Tests how a RasVpn picks the next server IP and records IP choices in the JSON files named in
 * Global. IpList commands act through Global.vpn, checked IPs are saved to a file and read back by
 * SvpnClientInit, ChooseNextIp walks the sorted list, and ChangeIpStep in random mode records used
 * IPs. These steps end in a native call, so the tests swallow only the missing-DLL error after the
 * managed work is done.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Xunit;
using ZenteTia.ViewModel;
using ZenteTia.VPNTool;

namespace ZenteTia.Tests
{
    [Collection("Global")]
    public class VpnIpSwitchTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly VPN vpn;

        public VpnIpSwitchTests()
        {
            Directory.CreateDirectory(dir);
            Global.INIFILE = Path.Combine(dir, "t.ini");
            Global.CHECKED_IP_FILE = Path.Combine(dir, "checked.json");
            // Both record files live in the per-test temp folder, so they start out absent.
            Global.USED_IP_FILE = Path.Combine(dir, "used.json");
            // RasVpn's constructor sets Global.mainViewModel.IsVPNConnected
            Global.mainViewModel ??= (MainViewModel)FormatterServices.GetUninitializedObject(typeof(MainViewModel));
            // mainViewModel is made without running its constructor, only so that RasVpn's
            // constructor has an object to set.
            vpn = new RasVpn();
            // IpList's commands act on Global.vpn, so this RasVpn must be registered there.
            Global.vpn = vpn;
        }

        public void Dispose() => Directory.Delete(dir, true);

        private void Fill(string inUse, params string[] ips) =>
            vpn.SvpnIpList = new ObservableCollection<IpList>(ips.Select(ip => new IpList { Ip = ip, Status = ip == inUse ? "사용중" : "" }));

        // SvpnConnect.dll is absent here, so the native call after the managed work throws
        private static void NoNative(Action a)
        {
            // Only a missing DLL is ignored; any other exception still fails the test.
            try { a(); } catch (DllNotFoundException) { }
        }

        /// <summary>
        /// Sorted so the check does not depend on the order in the file.
        /// </summary>
        private string[] Used() => JsonConvert.DeserializeObject<string[]>(File.ReadAllText(Global.USED_IP_FILE)).OrderBy(x => x).ToArray();

        [Fact]
        public void CheckedIps_SavedBySetChecked_ReadBackWhenClientStarts()
        {
            vpn.DisconnectSvpnProcess(); // nothing started: no native call
            var row = new IpList { Ip = "10.0.0.7", Selected = true };
            row.SetChecked.Execute(null);

            // Cleared so the next check proves SvpnClientInit reloads the list from the file.
            vpn.checked_ip_list = null;
            NoNative(vpn.SvpnClientInit);
            Assert.Equal(new[] { BitConverter.ToUInt32(IPAddress.Parse("10.0.0.7").GetAddressBytes(), 0) }, vpn.checked_ip_list);

            row.Selected = false;
            // Unselecting and running SetChecked again removes the IP from the saved list.
            row.SetChecked.Execute(null);
            NoNative(vpn.SvpnClientInit);
            Assert.Empty(vpn.checked_ip_list);

            // With no VPN object, checking or using a row does nothing
            Global.vpn = null;
            row.SetChecked.Execute(null);
            row.SetIpUse.Execute(null);
        }

        [Fact]
        public void ChangeStep_NextInListOrder_WrapsAndKeepsToCheckedRows()
        {
            // Ascending IP order, so "next" means the next row down.
            vpn.SortMethod = "아이피 ▲";
            Fill("10.0.0.2", "10.0.0.1", "10.0.0.2", "10.0.0.3");
            // .2 is in use, so the next row, .3, is chosen.
            Assert.Equal("10.0.0.3", vpn.ChooseNextIp().Ip);
            Fill("10.0.0.3", "10.0.0.1", "10.0.0.2", "10.0.0.3");
            // With the last row in use the choice wraps to the first.
            Assert.Equal("10.0.0.1", vpn.ChooseNextIp().Ip);

            // Checked .1 and .4; the row in use (.2) is not checked
            Fill("10.0.0.2", "10.0.0.1", "10.0.0.2", "10.0.0.3", "10.0.0.4");
            vpn.SvpnIpList[0].Selected = vpn.SvpnIpList[3].Selected = true;
            // Once any row is checked only checked rows are candidates, so from .2 the next is .4,
            // not .3.
            Assert.Equal("10.0.0.4", vpn.ChooseNextIp().Ip);
            vpn.SvpnIpList[1].Status = "";
            vpn.SvpnIpList[3].Status = "사용중";
            // From .4, the last row, the choice wraps to .1, the other checked row.
            Assert.Equal("10.0.0.1", vpn.ChooseNextIp().Ip);
        }

        [Fact]
        public void RandomStep_PrefersUnusedIps_ThenStartsOver()
        {
            vpn.SortMethod = "랜덤";
            Fill("10.0.0.1", "10.0.0.1", "10.0.0.2", "10.0.0.3");
            // .1 is in use and .2 is already recorded, so .3 is the only unused choice.
            File.WriteAllText(Global.USED_IP_FILE, "[\"10.0.0.2\"]");

            NoNative(vpn.ChangeIpStep);
            // The record keeps .2 and adds the new pick .3.
            Assert.Equal(new[] { "10.0.0.2", "10.0.0.3" }, Used());

            // Every other IP used: the record starts over with the new choice only
            NoNative(vpn.ChangeIpStep);
            var used = Used();
            Assert.Single(used);
            // After the reset only the new pick is recorded, and it is not the in-use .1.
            Assert.NotEqual("10.0.0.1", used[0]);
        }
    }
}
