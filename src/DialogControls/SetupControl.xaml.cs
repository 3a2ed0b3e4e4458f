/*
 * Settings panel that binds to itself and mirrors each option into the Option section of
 * Global.CONFIG, saving the configuration on every change. The constructor loads stored values
 * straight into the backing fields, so opening the panel neither rewrites the file nor touches the
 * task scheduler. Turning BootStart on registers a logon task that launches the installed
 * executable with -bootstart, and turning it off deletes that task. Hotkey settings re-register
 * the VPN hotkey through Global.vpn, and the TAP reinstall command runs removal and then install
 * off the UI thread.
 */
using ZenteTia.Util.Ini;
using ZenteTia.ViewModel;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{    
    public partial class SetupControl : UserControl, INotifyPropertyChanged
    {
        
        private bool _BootStart;
        /// <summary>
        /// The setter has no equality check, so every assignment saves the config and redoes the
        /// scheduler work, even when the value is unchanged.
        /// </summary>
        public bool BootStart
        {
            get { return _BootStart; }
            set
            {
                _BootStart = value;
                OnPropertyChanged("BootStart");                
                Global.CONFIG["Option"]["BootStart"] = BootStart;
                Global.SaveConfig();

                // The task targets the fixed Program Files install location rather than the
                // running executable, e.g. C:\Program Files\ZenteTia\ZenteTia.exe on a typical
                // system.
                string appPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\ZenteTia\ZenteTia.exe";
                if (BootStart)
                {
                    // Quick registration of a logon task with the -bootstart argument; the fuller
                    // definition built below is then registered under the same Global.TASK_NAME.
                    TaskService.Instance.AddTask(
                        Global.TASK_NAME,
                        QuickTriggerType.Logon,
                        appPath,
                        "-bootstart"
                    );

                    using (TaskService ts = new TaskService())
                    {
                        TaskDefinition td = ts.NewTask();
                        td.RegistrationInfo.Author = "ZenteTia";
                        td.RegistrationInfo.Description = "ZenteTia LOGON START";

                        td.Principal.RunLevel = TaskRunLevel.Highest; // Admin Only

                        // Starts the run one minute after logon and limits each triggered run to
                        // five minutes; StartBoundary is the moment the option was switched on.
                        LogonTrigger logonTrigger = new LogonTrigger
                        {
                            Enabled = true,
                            Delay = TimeSpan.FromMinutes(1),
                            StartBoundary = DateTime.Now,
                            ExecutionTimeLimit = TimeSpan.FromMinutes(5),
                        };
                        td.Triggers.Add(logonTrigger);

                        td.Actions.Add(new ExecAction
                        {
                            Path = appPath,
                            Arguments = "-bootstart"
                        });

                        td.Settings.DisallowStartIfOnBatteries = false; // 배터리 사용 중이면 연결 해제를 방지
                        td.Settings.StopIfGoingOnBatteries = false; // 배터리 사용으로 전환되면 작업을 중지합니다.
                        td.Settings.RunOnlyIfIdle = false; // 사용 가능한 유휴 리소스가 없는 경우 작업이 실행되지 않음
                        td.Settings.StartWhenAvailable = true; // 예약된 시간에 작업을 시작할 수 없는 경우 작업을 즉시 시작
                        td.Settings.WakeToRun = true; // 시스템 절전 모드, 대기 모드에서 예약시 CPU 활성화
                        td.Settings.AllowHardTerminate = false; // 원치않는 작업 종료 방지

                        ts.RootFolder.RegisterTaskDefinition(Global.TASK_NAME, td);

                        Global.log.Information("윈도우 시작시 VPN 연결");
                    }
                }
                else
                {
                    // Deletes the task only when one with that name exists, so switching the
                    // option off again does nothing further.
                    using (TaskService ts = new TaskService())
                    {
                        Microsoft.Win32.TaskScheduler.Task t = ts.GetTask(Global.TASK_NAME);
                        if (t != null)
                        {
                            ts.RootFolder.DeleteTask(Global.TASK_NAME);
                            Global.log.Information("윈도우 시작시 VPN 연결 해제");
                        }
                    }
                }
            }
        }

        private bool _CustomDNS;
        public bool CustomDNS
        {
            get { return _CustomDNS; }
            set
            {
                _CustomDNS = value;
                OnPropertyChanged("CustomDNS");                
                Global.CONFIG["Option"]["CustomDNS"] = CustomDNS;
                Global.SaveConfig();
            }
        }

        /// <summary>
        /// Stored as entered with no format check; each assignment saves the whole configuration.
        /// </summary>
        private string _DNS1;
        public string DNS1
        {
            get { return _DNS1; }
            set
            {
                _DNS1 = value;
                OnPropertyChanged("DNS1");                
                Global.CONFIG["Option"]["DNS1"] = DNS1;
                Global.SaveConfig();
            }
        }

        private string _DNS2;
        public string DNS2
        {
            get { return _DNS2; }
            set
            {
                _DNS2 = value;
                OnPropertyChanged("DNS2");                
                Global.CONFIG["Option"]["DNS2"] = DNS2;
                Global.SaveConfig();
            }
        }

        /// <summary>
        /// Fixed choices for the hotkey letter, filled with A through Z in the constructor.
        /// </summary>
        private ObservableCollection<string> _IpChangeHotKeyList;
        public ObservableCollection<string> IpChangeHotKeyList { get { return _IpChangeHotKeyList; } }

        private bool _UseIpChangeHotKey;
        public bool UseIpChangeHotKey
        {
            get { return _UseIpChangeHotKey; }
            set
            {
                _UseIpChangeHotKey = value;
                OnPropertyChanged("UseIpChangeHotKey");                
                Global.CONFIG["Option"]["UseIpChangeHotKey"] = UseIpChangeHotKey;
                Global.SaveConfig();
                // Global.vpn can be null, in which case only the config is updated.
                if (Global.vpn != null)
                {
                    Global.vpn.RegisterVPNHotKey();
                }
            }
        }

        private string _IpChangeHotKey;
        public string IpChangeHotKey
        {
            get { return _IpChangeHotKey; }
            set
            {
                _IpChangeHotKey = value;
                OnPropertyChanged("IpChangeHotKey");                
                Global.CONFIG["Option"]["IpChangeHotKey"] = IpChangeHotKey;
                Global.SaveConfig();
                if (Global.vpn != null)
                {
                    Global.vpn.RegisterVPNHotKey();
                }
            }
        }

        /// <summary>
        /// Busy flag for bindings, true only while TapAdapterReinstallProcess is running its worker
        /// task.
        /// </summary>
        private bool _TapReinstalling;
        public bool TapReinstalling
        {
            get { return _TapReinstalling; }
            set
            {
                _TapReinstalling = value;
                OnPropertyChanged("TapReinstalling");
            }
        }

        private ICommand _TapAdapterReinstall;
        public ICommand TapAdapterReinstall
        {
            get
            {
                // Created once on first access; the predicate always returns true, so the command
                // never disables its button.
                return _TapAdapterReinstall ?? (_TapAdapterReinstall = new RelayCommand<object>(TapAdapterReinstallProcess, x => true));
            }
        }

        public async void TapAdapterReinstallProcess(object obj)
        {
            // Refuses only while connected with the OpenVPN method; a disconnected state or any
            // other method proceeds.
            if(Global.mainViewModel.IsVPNConnected && Global.mainViewModel.VpnMethod == "OpenVPN")
            {
                MessageBox.Show("VPN접속을 해제한 후 설치하세요.");
                return;
            }            

            TapReinstalling = true;
            // Removal runs before install on a worker thread so the UI stays responsive, and
            // TapReinstalling reports the busy state to bindings.
            await System.Threading.Tasks.Task.Run(() =>
            {
                Global.TapRemove();
                Global.TapDevInstall();
            });

            // Runs back on the UI thread after the await and clears the busy flag.
            TapReinstalling = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass their names explicitly; CallerMemberName supplies the name only when no
        /// argument is given.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public SetupControl()
        {
            // Backing fields are assigned directly so loading does not run the setters, which
            // would save the config and register or delete the boot task.
            _BootStart = Global.CONFIG["Option"]["BootStart"].ToBool(false);
            _CustomDNS = Global.CONFIG["Option"]["CustomDNS"].ToBool(false);
            _DNS1 = Global.CONFIG["Option"]["DNS1"].ToString();
            _DNS2 = Global.CONFIG["Option"]["DNS2"].ToString();
            _UseIpChangeHotKey = Global.CONFIG["Option"]["UseIpChangeHotKey"].ToBool(false);
            _IpChangeHotKeyList = new ObservableCollection<string>();
            // Builds 26 entries, A through Z.
            for (char c= 'A'; c<= 'Z'; c++)
            {
                _IpChangeHotKeyList.Add($"{c}");
            }
            _IpChangeHotKey = Global.CONFIG["Option"]["IpChangeHotKey"].ToString();
            // Falls back to C when nothing is stored; the fallback sets only the field and is not
            // saved until the user changes the hotkey.
            if(_IpChangeHotKey == null || _IpChangeHotKey.Length == 0)
            {
                _IpChangeHotKey = "C";
            }
            _TapReinstalling = false;            
            // DataContext is set before InitializeComponent so XAML bindings resolve against this
            // control's properties as soon as they are created.
            this.DataContext = this;
            InitializeComponent();
        }
    }
}
