/*
 * Permission names; User.IsPermitted looks each one up by its member name as text, so renaming a
 * member changes the lookup.
 */
namespace MelviRix.Test.Base
{
    public enum PermissionType
    {
        ManageDevice,
        ManageBench,
        ManageFolder,
        ManageProject,
        ManageTest,

        StartStop,
        ExportData,
        MakeStatistic,
        CreateReport,
        AddMark,
        AckAlarm,
        SearchData,

        ManageCondition,

        ManageSystemSetting,
        Backup,
        ManagePermission
    }
}
