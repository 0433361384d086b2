using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Panel;
using MelviRix.TestServer;

namespace MelviRix.DAQTest
{
    /// <summary>
    /// What the panels read of the server (IServerDataModel): its lists, loaded after login by
    /// Load through TestServiceExecutor, the logged-in user and the client's own settings.
    /// </summary>
    public class ServerDataModel : IServerDataModel
    {
        private readonly ClientSession session;

        public ServerDataModel(ClientSession session)
        {
            this.session = session;
            HostName = new Uri(session.ServiceUri).Host;
            SvrInfo = session.ServerInfo;
            ProductMode = ConfigurationManager.AppSettings["ProductMode"] ?? "";
            WorkFolder = Path.Combine(Path.GetTempPath(), "DAQTest");
            Directory.CreateDirectory(WorkFolder);
        }

        public string SelectedNodeName { get; set; }
        public string SelectedParentNodeName { get; set; }

        public string HostName { get; set; }

        /// <summary>
        /// The server runs on this computer, so the panels open its data files in place
        /// </summary>
        public bool IsLocalAccess
        {
            get
            {
                IPAddress address;
                return string.Equals(HostName, "localhost", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(HostName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                    || (IPAddress.TryParse(HostName, out address) && IPAddress.IsLoopback(address));
            }
        }

        public bool IsDemoMode { get; set; }
        /// <summary>
        /// The local folder of the files the panels download and keep (display settings...)
        /// </summary>
        public string WorkFolder { get; set; }
        /// <summary>
        /// Values (data points times channels) the data viewers read from the server at a time
        /// </summary>
        public int DataBlockSize { get; set; } = 1000000;
        public SystemSetting SystemSetting { get; set; }
        public AppSetting AppSetting { get; set; } = new AppSetting();
        public ObservableCollection<ConditionSetting> ConditionList { get; set; }
        public ObservableCollection<ModbusDeviceInfo> ModbusDevList { get; set; }
        public ObservableCollection<BenchSetting> BencheList { get; set; }
        public ObservableCollection<DeviceSetting> DeviceList { get; set; }
        public ObservableCollection<DeviceSetting> OsciloscopeDeviceList { get; set; }
        public ObservableCollection<User> UserList { get; set; }
        public ObservableCollection<Role> RoleList { get; set; }
        public User CurrentUser { get; set; }
        public List<StringRes> StringList { get; set; }

        public string OfflineTestDataPath { get; set; }
        public TestSetting OfflineTestSetting { get; set; }
        public ServerInfo SvrInfo { get; set; }
        public string ProductMode { get; set; }

        /// <summary>
        /// Loads the server's lists; the first call that fails gives its code
        /// </summary>
        public ErrorCode Load()
        {
            ObservableCollection<ConditionSetting> conditions = null;
            ObservableCollection<ModbusDeviceInfo> modbusDevices = null;
            ObservableCollection<BenchSetting> benches = null;
            ObservableCollection<DeviceSetting> devices = null;
            ObservableCollection<User> users = null;
            ObservableCollection<Role> roles = null;
            List<StringRes> strings = null;
            SystemSetting setting = null;
            ErrorCode result = TestServiceExecutor.Execute(c =>
            {
                // The calls with a code stop at the first that fails; Execute gives the last one's code.
                c.GetConditionList(out conditions);
                c.GetBenchList(out benches);
                c.GetDeviceList(out devices);
                if (c.GetSystemSetting(out setting) == ErrorCode.NoError
                    && c.GetUserList(out users) == ErrorCode.NoError
                    && c.GetRoleList(out roles, SystemSetting.Setting.GetSystemLCID()) == ErrorCode.NoError
                    && c.GetStringRes(out strings) == ErrorCode.NoError)
                {
                    c.GetSupportedModbusDevList(out modbusDevices);
                }
            });
            if (result != ErrorCode.NoError)
            {
                return result;
            }
            // The panels read the static SystemSetting.Setting: it takes the server's values and is the one kept here.
            SystemSetting = SystemSetting.Setting;
            SystemSetting.ID = setting.ID;
            SystemSetting.ChIdentifier = setting.ChIdentifier;
            SystemSetting.DefaultBaseTemperature = setting.DefaultBaseTemperature;
            SystemSetting.DefaultInterval = setting.DefaultInterval;
            SystemSetting.TimeMode = setting.TimeMode;
            SystemSetting.DataFolder = setting.DataFolder;
            ConditionList = conditions ?? new ObservableCollection<ConditionSetting>();
            ModbusDevList = modbusDevices ?? new ObservableCollection<ModbusDeviceInfo>();
            BencheList = benches ?? new ObservableCollection<BenchSetting>();
            DeviceList = devices ?? new ObservableCollection<DeviceSetting>();
            OsciloscopeDeviceList = new ObservableCollection<DeviceSetting>(DeviceList.Where(d =>
            {
                int type;
                return int.TryParse(d.DeviceType, out type) && DeviceHelper.IsOscilloscopeDevice(type);
            }));
            UserList = users;
            RoleList = roles;
            StringList = strings;
            CurrentUser = UserList.FirstOrDefault(u => u.Name == session.UserName);
            return ErrorCode.NoError;
        }

        public string GetStringRes(int id, int lcid = 2052)
        {
            StringRes res = StringList?.FirstOrDefault(s => s.ID == id && s.LCID == lcid);
            return res != null ? res.Text : "";
        }

        public string GetUserName(long id)
        {
            User user = UserList?.FirstOrDefault(u => u.ID == id);
            return user != null ? user.Name : "";
        }

        /// <summary>
        /// The logged-in user's own password: the old one must be the one logged in with
        /// </summary>
        public ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword)
        {
            if (newPassword != confirmNewPassword)
            {
                return ErrorCode.NotEqualWithConfirmPassword;
            }
            if (!ClientSession.Hash(oldPassword).SequenceEqual(session.PasswordHash))
            {
                return ErrorCode.PasswordError;
            }
            byte[] hash = ClientSession.Hash(newPassword);
            ErrorCode result = TestServiceExecutor.Execute(c => c.ChangePassword(new User() { ID = CurrentUser.ID, Name = CurrentUser.Name, Password = hash }));
            if (result == ErrorCode.NoError)
            {
                session.PasswordHash = hash;
            }
            return result;
        }

        /// <summary>
        /// Sets the user's password to the empty one (a new user has none that logs in)
        /// </summary>
        public ErrorCode ResetPassword(User u)
        {
            return TestServiceExecutor.Execute(c => c.ChangePassword(new User() { ID = u.ID, Name = u.Name, Password = ClientSession.Hash("") }));
        }

        /// <summary>
        /// The work folder with a closing separator: the panels append file names to it
        /// </summary>
        public string GetWorkDataFolder()
        {
            return WorkFolder + Path.DirectorySeparatorChar;
        }
    }
}
