/*
 * Checks how MainViewModel turns a cached user-info JSON into the rows of its product list, using
 * product names, server lists and a last-used server held in Global's static fields. The
 * constructor fills those fields and then the view model's user info, so every test starts from
 * the same data. setUserInfoToProductList must run before ProductList is read;
 * ViewProductChangedProcess rebuilds the list from the same cached info and saves the choice to
 * the config. Dispose removes the temp folder that holds the test's INI file.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenteTia.Util.Ini;
using ZenteTia.ViewModel;

namespace ZenteTia.Tests
{
    // The product list MainWindow shows, built by MainViewModel from the user info.
    [Collection("Global")]
    public class ProductListTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and INI file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly MainViewModel vm;

        public ProductListTests()
        {
            Directory.CreateDirectory(dir);
            // Points the config file into the temp folder so that saving the view choice never
            // touches a real INI.
            Global.INIFILE = Path.Combine(dir, "t.ini");
            Global.CONFIG = new IniFile();
            Global.WriteDefaultConfig();
            // Maps product keys to display names; the expected ProductName and ProxyInfo values
            // below are built from these names.
            Global.PRODUCT_INFO = JObject.Parse(@"{STATIC:{name:'고정IP'},PREMIUM:{name:'KT고정IP'},FOREIGN:{name:'글로벌VPN'},
                STATICPROXY:{name:'고정프록시'},DYN1:{name:'유동IP'},PDYN:{name:'프록시유동'}}");
            Global.STATIC_SERVER_LIST = new JArray("10.0.0.1", "10.0.0.2");
            Global.PREMIUM_SERVER_LIST = new JArray("20.0.0.1");
            Global.FOREIGN_SERVER_LIST = JArray.Parse("[{ip:'30.0.0.1',method:'openvpn'},{ip:'30.0.0.2',method:'openvpn'}]");
            vm = new MainViewModel();
            Global.CONFIG["Entry"]["LastServer"] = "10.0.0.2";
            vm.userInfo = JObject.Parse(@"{userid:'u1',
                vpn_service_info:{
                  static:[{id_num:1,ip:'1.1.1.1',end_date:'2025-01-31 23:59:59'},{id_num:2,ip:'1.1.1.2',end_date:'2025-03-31 23:59:59'}],
                  premium:[{userid:'u1p',ip:'2.2.2.2',end_date:'2025-02-28 00:00:00'}],
                  dynamic:[{userid:'u1d',dynamic_product_key:'DYN1',end_date:'2025-04-30 00:00:00'}],
                  foreign:[{userid:'u1f',end_date:'2025-05-31 00:00:00'}]},
                proxy_service_info:{px1:{static:{use_cnt:3,max_end_date:'2025-06-30 00:00:00'},
                  dynamic:[{dynamic_product:'PDYN',end_date:'2025-07-31 00:00:00'}]}}}");
        }

        public void Dispose() => Directory.Delete(dir, true);

        private string[] Types() => vm.ProductList.Select(p => p.ProductType).ToArray();

        [Fact]
        public void SingleModeRowsAndLastServer()
        {
            vm.setUserInfoToProductList();

            // In single mode each static entry gets its own row, so two static entries give two
            // rows ahead of premium, dynamic, proxy and foreign.
            Assert.Equal(new[] { "static", "static", "premium", "dynamic", "proxy", "foreign" }, Types());
            Assert.Equal(6, vm.ProductListCount);
            var st = vm.ProductList[1];
            // The second static entry gives Userid "u1@2" from the user id and its id_num, and its
            // end date keeps only the date part.
            Assert.Equal(("u1@2", "1.1.1.2", "2025-03-31", "고정IP"), (st.Userid, st.Ip, st.EndDate, st.ProductName));
            // LastServer picks its index where the list holds it: "자동" is 0, absent means 0
            Assert.Equal(2, st.SelectedServerIndex);
            var pr = vm.ProductList[2];
            Assert.Equal(new[] { "자동", "20.0.0.1" }, pr.PremiumServerList);
            Assert.Equal(("u1p", 0), (pr.Userid, pr.SelectedServerIndex));
            var dy = vm.ProductList[3];
            Assert.Equal(("u1d", "DYN1", "유동IP"), (dy.Userid, dy.DynamicProductKey, dy.ProductName));
            var px = vm.ProductList[4];
            // Static part reads as name plus use_cnt, "고정프록시 : 3개", then the dynamic product's
            // name. The row's date is the dynamic product's 2025-07-31, not the static part's
            // 2025-06-30.
            Assert.Equal(("px1", "고정프록시 : 3개, 프록시유동", "2025-07-31"), (px.Userid, px.ProxyInfo, px.EndDate));
            Assert.Equal("PDYN", px.ProxyDynamicProduct.Single().Key);
            var fo = vm.ProductList[5];
            // The foreign row lists both entries of FOREIGN_SERVER_LIST and starts at index 0.
            Assert.Equal(("u1f", 0, 2), (fo.Userid, fo.SelectedServerIndex, fo.ForeignServerList.Count));
        }

        [Fact]
        public void MultiModeCollapsesStaticAndPremiumToOneRow()
        {
            // IsMulti must be set before building, since the row layout is decided while the list
            // is made.
            vm.IsMulti = true;
            vm.setUserInfoToProductList();

            Assert.Equal(new[] { "static", "premium", "dynamic", "proxy", "foreign" }, Types());
            var st = vm.ProductList[0];
            // One static row for the whole account: plain user id, Ip "전체", the later end date of
            // the two entries, and LastServer's index 2 as before.
            Assert.Equal(("u1", "전체", "2025-03-31", 2), (st.Userid, st.Ip, st.EndDate, st.SelectedServerIndex));
            Assert.Equal(("u1", "전체"), (vm.ProductList[1].Userid, vm.ProductList[1].Ip));
        }

        [Fact]
        public void ViewProductFiltersAndIsSaved()
        {
            // The view's binding sets ViewProduct, then the command rebuilds from the cached info
            vm.ViewProduct = "프록시";
            // ViewProduct alone does not rebuild; the list changes only when the command runs with
            // the choice.
            vm.ViewProductChangedProcess("프록시");
            Assert.Equal(new[] { "proxy" }, Types());
            Assert.Equal("프록시", Global.CONFIG["Option"]["ViewProduct"].ToString());
            Assert.True(vm.LoadingProductListCompleted);

            vm.ViewProduct = "KT고정IP";
            vm.ViewProductChangedProcess("");
            // ViewProduct already holds "KT고정IP" here, yet the list is unchanged, so it is the
            // empty argument that leaves the rows as they were.
            Assert.Equal(new[] { "proxy" }, Types()); // an empty choice is ignored
            vm.ViewProductChangedProcess("KT고정IP");
            // "KT고정IP" is PREMIUM's display name, so only the premium row remains.
            Assert.Equal(new[] { "premium" }, Types());
        }
    }
}
