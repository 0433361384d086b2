/*
 * Holds the automatic-backup options (target folder, on/off flag, start time and interval) plus a
 * fixed cap of ten retained database backups. The constructor fills the defaults, and Clone copies
 * all four properties into a new instance.
 */
using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 自动备份设置
    /// </summary>
    public class BackupSetting
    {
        /// <summary>
        /// 备份数据库文件夹中最多保存的数据库文件个数
        /// </summary>
        public const int MaxDBBackupFileNum = 10;

        /// <summary>
        /// 获取或设置备份文件夹
        /// </summary>
        public string BackupFolder { get; set; }

        /// <summary>
        /// 获取或设置是否自动备份
        /// </summary>
        public bool AutoBackup { get; set; }

        /// <summary>
        /// 获取或设置开始备份时间
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// 获取或设置备份时间间隔
        /// </summary>
        public Int16 Interval { get; set; }

        /// <summary>
        /// 初始化
        /// </summary>
        public BackupSetting()
        {
            BackupFolder = "";
            AutoBackup = true;
            StartTime = DateTime.MinValue;
            Interval = 1;
        }

        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns></returns>
        public BackupSetting Clone()
        {
            // The copy is built through the parameterless constructor and then has every property
            // overwritten, so no default survives into the clone. All four values are value types
            // or an immutable string.
            BackupSetting cloneOne = new BackupSetting() 
            {
                BackupFolder = this.BackupFolder,
                AutoBackup = this.AutoBackup,
                StartTime = this.StartTime,
                Interval = this.Interval
            };
            return cloneOne;
        }
    }
}
