/*
 * Declares the shared model that panels read and write: host and access state, folders, settings,
 * observable lists of conditions, devices, benches, users and roles, the current user and string
 * resources. It also declares helpers for localized strings, user names and password changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Panel
{
    public interface IServerDataModel
    {
        string SelectedNodeName { get; set; }
        string SelectedParentNodeName { get; set; }

        string HostName { get; set; }
        /// <summary>
        /// Read-only, unlike HostName, so each implementer must work it out itself instead of
        /// taking it from callers.
        /// </summary>
        bool IsLocalAccess { get; }

        bool IsDemoMode { get; set; }
        string WorkFolder { get; set; }
        int DataBlockSize { get; set; }
        SystemSetting SystemSetting { get; set; }
        AppSetting AppSetting { get; set; }
        /// <summary>
        /// ObservableCollection raises change notifications on add and remove. Because the setter
        /// is public, a caller can also replace the whole collection, and a binding made to the old
        /// instance will not see the new one.
        /// </summary>
        ObservableCollection<ConditionSetting> ConditionList { get; set; }
        ObservableCollection<ModbusDeviceInfo> ModbusDevList { get; set; }
        ObservableCollection<BenchSetting> BencheList { get; set; }
        ObservableCollection<DeviceSetting> DeviceList { get; set; }
        ObservableCollection<DeviceSetting> OsciloscopeDeviceList { get; set; }
        ObservableCollection<User> UserList { get; set; }
        ObservableCollection<Role> RoleList { get; set; }
        User CurrentUser { get; set; }
        List<StringRes> StringList { get; set; }

        string OfflineTestDataPath {get;set;}
        TestSetting OfflineTestSetting {get;set;}
        ServerInfo SvrInfo { get; set; }
        string ProductMode {get;set;}

        /// <summary>
        /// lcid defaults to 2052, the Windows locale id for Simplified Chinese (PRC), so callers
        /// that pass only an id get that language.
        /// </summary>
        string GetStringRes(int id, int lcid = 2052);
        string GetUserName(long id);
        /// <summary>
        /// Failure is reported through the returned ErrorCode, so callers must check it.
        /// </summary>
        ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword);
        ErrorCode ResetPassword(User u);
        string GetWorkDataFolder();
    }
}
