/*
 * Describes one foreign VPN server: Ip, FQDN, Servername, Country and Method are plain
 * auto-properties, while Status and Latency are set only through the base class's SetProperty.
 */
namespace ZenteTia.ViewModel
{
    /// <summary>
    /// 해외 VPN 서버 한 대. 상태와 지연시간은 지연시간 점검 때 바뀐다.
    /// </summary>
    public class ForeginServerInfo : ViewModelBase
    {
        public string Ip { get; set; }
        public string FQDN { get; set; }
        public string Servername { get; set; }
        public string Country { get; set; }
        public string Method { get; set; }

        private string _Status;
        public string Status
        {
            get { return _Status; }
            set { SetProperty(ref _Status, value); }
        }

        /// <summary>
        /// Latency stays 0 until something assigns it.
        /// </summary>
        private int _Latency;
        public int Latency
        {
            get { return _Latency; }
            set { SetProperty(ref _Latency, value); }
        }
    }
}
