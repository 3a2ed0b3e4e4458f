/*
 * Represents one row of an IP list for data binding and exposes commands that act on that row
 * through the shared Global.vpn object. Toggling the check mark packs the row's address into a
 * 32-bit key, adds it to or removes it from the VPN's checked set, and saves that set. A second
 * command asks the VPN to use this row's IP. A third saves a memo, keyed either by a port taken
 * from ConnId or by the whole ConnId, depending on ProductType.
 */
using ZenteTia.ViewModel;
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Input;

namespace ZenteTia.VPNTool
{
    public class IpList : ViewModelBase
    {
        private bool _Finded;
        private bool _Selected;

        private string _UsedTime;
        private string _Status;
        private string _Computer;
        private ICommand _SetChecked;
        private ICommand _SetIpUse;

        public string ProductType { set; get; }
        public string Ip { set; get; }
        public string ConnId { set; get; }
        public string Remain { set; get; }
        public bool Finded { get { return _Finded; } set { SetProperty(ref _Finded, value); } }
        public bool Selected { get { return _Selected; } set { SetProperty(ref _Selected, value); } }

        public string UsedTime { get { return _UsedTime; } set { SetProperty(ref _UsedTime, value); } }
        public string Status { get { return _Status; } set { SetProperty(ref _Status, value); } }
        public string Computer { get { return _Computer; } set { SetProperty(ref _Computer, value); } }
        public ICommand SetChecked
        {
            get
            {
                // The command is created on first read and reused afterwards; it can always
                // execute.
                return _SetChecked ?? (_SetChecked = new RelayCommand<object>(SetCheckedProcess, x => true));
            }
        }

        /// <summary>
        /// Does nothing when Ip does not parse or no VPN object exists, so the checked set and its
        /// file stay untouched in those cases.
        /// </summary>
        private void SetCheckedProcess(object obj)
        {
            System.Net.IPAddress ipAddress;
            if (IPAddress.TryParse(this.Ip, out ipAddress))
            {
                uint ip_int = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
                if (Global.vpn != null)
                {
                    // The set is created lazily, so the first toggle works even if nothing was
                    // loaded before.
                    if(Global.vpn.checked_ip_list == null)
                    {
                        Global.vpn.checked_ip_list = new HashSet<uint>();
                    }

                    // Selected is read as the row's current state: true adds the key and false
                    // removes it. As a HashSet, a repeated add or a remove of an absent key leaves
                    // the set unchanged.
                    if (Selected)
                    {
                        Global.vpn.checked_ip_list.Add(ip_int);
                    }
                    else
                    {
                        Global.vpn.checked_ip_list.Remove(ip_int);
                    }

                    // The whole set is written out after every single toggle.
                    Global.vpn.CheckedIpSaveToFile();
                }
            }
        }

        public ICommand SetIpUse
        {
            get
            {
                return _SetIpUse ?? (_SetIpUse = new RelayCommand<object>(SetIpUseProcess, x => true));
            }
        }

        private void SetIpUseProcess(object obj)
        {
            // With no active VPN object the request is dropped, as in the other handlers.
            Global.vpn?.RequestUseIP(this.Ip);
        }

        private string _Memo;
        public string Memo { get { return _Memo; } set { SetProperty(ref _Memo, value); } }
        private ICommand _SaveMemo;
        public ICommand SaveMemo
        {
            get
            {
                return _SaveMemo ?? (_SaveMemo = new RelayCommand<object>(SaveMemoProcess, x => true));
            }
        }

        /// <summary>
        /// The command parameter carries the memo text; a non-string or null parameter is ignored.
        /// </summary>
        private void SaveMemoProcess(object obj)
        {
            string memo = obj as string;

            if (memo != null)
            {
                // For "static" rows ConnId must hold a port after '@', for example "name@1234"
                // gives port 1234. Rows without '@', with an empty or non-numeric part, or with
                // any other product type than the two handled, save nothing.
                if (this.ProductType == "static")
                {
                    if (!string.IsNullOrEmpty(this.ConnId))
                    {
                        string[] ports = this.ConnId.Split('@');
                        int port;
                        if (ports.Length > 1)
                        {
                            if (!string.IsNullOrEmpty(ports[1]))
                            {
                                if (int.TryParse(ports[1], out port))
                                {
                                    Global.vpn?.SaveIPMemo(port, memo);
                                }
                            }
                        }
                    }
                }
                else if (this.ProductType == "premium")
                {
                    // For "premium" rows the memo is keyed by the full ConnId, which may be null
                    // or empty here.
                    Global.vpn?.SaveIDMemo(this.ConnId, memo);
                }
            }
        }

    }
}
