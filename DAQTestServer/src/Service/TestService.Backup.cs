/*
 * Stores the backup and mail alert settings, caches them in fields loaded from their JSON files on
 * first use, and runs both the on-demand and the timed database backups and the alert checks.
 * Every access in this file to the cached settings, lastAutoBackup, lastAlertCheck and
 * raisedAlerts happens under scheduleLock. The file copy and the mail sending run outside that
 * lock, either on the caller's thread or on thread-pool work items. backupRunning keeps two
 * backups from copying at the same time, whichever path starts them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using MelviRix.LibMailSender;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using Newtonsoft.Json;

namespace MelviRix.Server
{
    /// <summary>
    /// Backup of the database and mail alerts. Their settings are JSON files in the data folder
    /// (BackupSetting.json, MailAlert.json). CheckSchedules, called by the server every second,
    /// backs up from StartTime every Interval days while AutoBackup is on, and mails an alert when
    /// a check of the alert setting turns true.
    /// </summary>
    public partial class TestService
    {
        public const string BackupSettingFile = "BackupSetting.json";
        public const string MailAlertFile = "MailAlert.json";

        /// <summary>
        /// The mail alert configuration as it is stored
        /// </summary>
        private class MailAlertConfig
        {
            public EmailServer Server { get; set; }
            public string SendTo { get; set; }
            public MailAlertSetting Setting { get; set; }
        }

        /// <summary>
        /// CheckSchedules holds this lock for a whole check on the timer thread, so slow work is
        /// queued or run outside it.
        /// </summary>
        private readonly object scheduleLock = new object();
        private BackupSetting backupSetting;
        private MailAlertConfig mailAlert;
        /// <summary>
        /// Starts at the time the service is built, so backup slots that fell due before start-up
        /// are not caught up.
        /// </summary>
        private DateTime lastAutoBackup = DateTime.Now;
        /// <summary>
        /// MinValue makes the first CheckSchedules call check the alerts at once.
        /// </summary>
        private DateTime lastAlertCheck = DateTime.MinValue;
        /// <summary>
        /// Names of alerts that are true and have already been mailed; an alert is mailed again
        /// only after it has turned false in between.
        /// </summary>
        private readonly HashSet<string> raisedAlerts = new HashSet<string>();
        /// <summary>
        /// Holds 0 or 1 and is only flipped with Interlocked.Exchange.
        /// </summary>
        private int backupRunning;

        private T LoadSetting<T>(string fileName) where T : class
        {
            string path = Path.Combine(config.DataFolder, fileName);
            // A missing file gives null, which the properties below turn into default settings;
            // the file is read again only while the cached field is null.
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        private void SaveSetting(string fileName, object setting)
        {
            // Writes indented JSON and replaces the whole file.
            File.WriteAllText(Path.Combine(config.DataFolder, fileName), JsonConvert.SerializeObject(setting, Formatting.Indented));
        }

        private BackupSetting CurrentBackupSetting
        {
            // Loaded on first use and then cached; callers in this file read it only while holding
            // scheduleLock.
            get { return backupSetting ?? (backupSetting = LoadSetting<BackupSetting>(BackupSettingFile) ?? new BackupSetting()); }
        }

        private MailAlertConfig CurrentMailAlert
        {
            get { return mailAlert ?? (mailAlert = LoadSetting<MailAlertConfig>(MailAlertFile) ?? new MailAlertConfig() { Server = new EmailServer(), SendTo = "", Setting = new MailAlertSetting() }); }
        }

        public ErrorCode GetBackupSetting(Guid sessionID, out BackupSetting setting)
        {
            setting = null;
            Session session;
            // No permission is passed to CheckSession here, so any valid session may read the
            // backup setting.
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                lock (scheduleLock)
                {
                    // The caller gets a Clone, not the cached object itself.
                    setting = CurrentBackupSetting.Clone();
                }
            }
            return result;
        }

        public ErrorCode SetBackupSetting(Guid sessionID, BackupSetting setting)
        {
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.Backup);
            if (result == ErrorCode.NoError)
            {
                // A null setting is rejected only after the session and the Backup permission have
                // passed.
                if (setting == null)
                {
                    return ErrorCode.SettingInvalid;
                }
                lock (scheduleLock)
                {
                    // The file is written before the cache changes, so a failed write throws and
                    // leaves the old setting in force.
                    SaveSetting(BackupSettingFile, setting);
                    backupSetting = setting.Clone();
                    // Resetting to now means a slot that has already passed when the setting is
                    // saved starts no backup; the next slot does.
                    lastAutoBackup = DateTime.Now;
                }
            }
            return result;
        }

        public ErrorCode BackupImmediately(Guid sessionID)
        {
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.Backup);
            if (result == ErrorCode.NoError)
            {
                BackupSetting setting;
                lock (scheduleLock)
                {
                    // Only the copy is taken under the lock; Backup runs outside it, so a long
                    // copy does not hold up CheckSchedules on the timer thread.
                    setting = CurrentBackupSetting.Clone();
                }
                result = Backup(setting);
            }
            return result;
        }

        /// <summary>
        /// Copies the database into the setting's folder as &lt;name&gt;_&lt;time&gt;&lt;extension&gt;, keeping
        /// the newest MaxDBBackupFileNum copies
        /// </summary>
        private ErrorCode Backup(BackupSetting setting)
        {
            string folder = setting.BackupFolder;
            // The folder must already exist; Backup does not create it. This check runs before the
            // flag, so an invalid folder never sets it.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return ErrorCode.BackupDirInvalid;
            }
            // A second backup, manual or automatic, returns BackupIsRunning instead of waiting;
            // the flag is cleared in finally whatever ExecuteDB does.
            if (Interlocked.Exchange(ref backupRunning, 1) == 1)
            {
                return ErrorCode.BackupIsRunning;
            }
            try
            {
                // Under the database's lock, so no write goes on while the file is copied.
                return ExecuteDB(context =>
                {
                    string name = Path.GetFileNameWithoutExtension(context.DatabasePath) + "_";
                    string ext = Path.GetExtension(context.DatabasePath);
                    // Example: a database file named config.db is copied as config_ followed by
                    // the 17-digit yyyyMMddHHmmssfff time and then .db.
                    File.Copy(context.DatabasePath, Path.Combine(folder, name + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ext));
                    // The timestamp has a fixed width and runs from year to millisecond, so a
                    // descending sort by name puts the newest first. Every file after the first
                    // MaxDBBackupFileNum is deleted, with the new copy counted among them.
                    foreach (string old in Directory.GetFiles(folder, name + "*" + ext).OrderByDescending(f => f).Skip(BackupSetting.MaxDBBackupFileNum))
                    {
                        File.Delete(old);
                    }
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "The database was backed up to " + folder + ".");
                    return ErrorCode.NoError;
                });
            }
            finally
            {
                Interlocked.Exchange(ref backupRunning, 0);
            }
        }

        /// <summary>
        /// Tests a mail server: sends a mail to emailAddr through it; mailCode says how that went
        /// </summary>
        public ErrorCode SendTestMailMsg(Guid sessionID, string emailAddr, EmailServer emailServer, out EmailCode mailCode)
        {
            // mailCode stays InvalidAddress when the session check fails or emailServer is null;
            // in the latter case the result is still NoError.
            mailCode = EmailCode.InvalidAddress;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.ManageSystemSetting);
            if (result == ErrorCode.NoError && emailServer != null)
            {
                // The mail is sent on the calling thread, so this call returns only after
                // MailSender.Send does.
                mailCode = MailSender.Send(emailServer, emailAddr, "Test mail of the test server",
                    "This mail was sent by the test server on " + Environment.MachineName + " to test its mail settings.");
            }
            return result;
        }

        public ErrorCode GetEmailAlertConfig(Guid sessionID, out EmailServer server, out string sendTo, out MailAlertSetting alarmSetting)
        {
            server = null;
            sendTo = null;
            alarmSetting = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.ManageSystemSetting);
            if (result == ErrorCode.NoError)
            {
                lock (scheduleLock)
                {
                    MailAlertConfig alert = CurrentMailAlert;
                    // Server and SendTo are handed out as the cached values themselves; only the
                    // setting goes through Clone.
                    server = alert.Server;
                    sendTo = alert.SendTo;
                    alarmSetting = alert.Setting.Clone();
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the alert configuration; its checks are made at the next tick. KeyCheck is stored
        /// only: the server has no licence key to check.
        /// </summary>
        public ErrorCode SaveEmailAlertConfig(Guid sessionID, EmailServer server, string sendTo, MailAlertSetting alarmSetting)
        {
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.ManageSystemSetting);
            if (result == ErrorCode.NoError)
            {
                if (server == null || alarmSetting == null)
                {
                    return ErrorCode.SettingInvalid;
                }
                lock (scheduleLock)
                {
                    // A null sendTo is stored as "", which makes CheckMailAlerts return before any
                    // check.
                    mailAlert = new MailAlertConfig() { Server = server, SendTo = sendTo ?? "", Setting = alarmSetting.Clone() };
                    SaveSetting(MailAlertFile, mailAlert);
                    // Clearing raisedAlerts and lastAlertCheck lets the next tick check every
                    // alert again and mail those that are true, even if they were mailed before.
                    raisedAlerts.Clear();
                    lastAlertCheck = DateTime.MinValue;
                }
            }
            return result;
        }

        /// <summary>
        /// The automatic backup and, once a minute, the mail alerts
        /// </summary>
        public void CheckSchedules()
        {
            lock (scheduleLock)
            {
                BackupSetting setting = CurrentBackupSetting;
                DateTime now = DateTime.Now;
                // A backup is considered only with AutoBackup on, a positive Interval, a folder
                // set and a StartTime that has passed.
                if (setting.AutoBackup && setting.Interval > 0 && !string.IsNullOrEmpty(setting.BackupFolder) && now >= setting.StartTime)
                {
                    long interval = TimeSpan.FromDays(setting.Interval).Ticks;
                    // due is the last slot at or before now, found by cutting the elapsed ticks
                    // down to a whole number of intervals. Example: StartTime on day 1 at 01:00,
                    // Interval 2 and now on day 6 at 03:00 give 5 days 2 hours elapsed, which is 2
                    // whole intervals, so due is day 5 at 01:00.
                    DateTime due = setting.StartTime.AddTicks((now - setting.StartTime).Ticks / interval * interval);
                    // Each slot starts at most one backup: due is stored before the work is
                    // queued, so later ticks in the same slot see it equal to lastAutoBackup and
                    // skip it, even if that backup fails.
                    if (due > lastAutoBackup)
                    {
                        lastAutoBackup = due;
                        // The copy is taken under the lock and the backup runs on the thread pool,
                        // so neither the tick nor scheduleLock is held during the file copy.
                        BackupSetting copy = setting.Clone();
                        ThreadPool.QueueUserWorkItem(state =>
                        {
                            ErrorCode err = Backup(copy);
                            if (err != ErrorCode.NoError)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "The automatic backup failed: " + err + ".");
                            }
                        });
                    }
                }

                // Alerts are checked at most once a minute, however often CheckSchedules is
                // called.
                if (now - lastAlertCheck >= TimeSpan.FromMinutes(1))
                {
                    lastAlertCheck = now;
                    CheckMailAlerts();
                }
            }
        }

        /// <summary>
        /// Free space of the data folder below SpaceAlert (GB), ClientAlertCount clients online,
        /// TestAlertCount tests or device checks running: each is mailed once when it turns true.
        /// </summary>
        private void CheckMailAlerts()
        {
            MailAlertConfig alert = CurrentMailAlert;
            MailAlertSetting setting = alert.Setting;
            // Without a recipient no alert is checked at all, and raisedAlerts keeps its entries.
            if (string.IsNullOrEmpty(alert.SendTo))
            {
                return;
            }

            if (setting.DiskSpaceCheck)
            {
                try
                {
                    // Free space on the drive that holds the data folder, in GB; 5 368 709 120
                    // bytes give 5.00. A failure here is logged, and the other alerts are still
                    // checked.
                    double freeGB = new DriveInfo(Path.GetFullPath(config.DataFolder)).AvailableFreeSpace / (1024.0 * 1024 * 1024);
                    Alert(alert, "DiskSpace", freeGB < setting.SpaceAlert,
                        string.Format("The free space of the data folder is {0:F2} GB, less than {1} GB.", freeGB, setting.SpaceAlert));
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            // With ClientCheck off, raised is false, so this alert is re-armed rather than left
            // pending.
            Alert(alert, "Clients", setting.ClientCheck && sessions.Count >= setting.ClientAlertCount,
                string.Format("{0} clients are logged in (alert from {1}).", sessions.Count, setting.ClientAlertCount));
            int running, max;
            engine.GetTaskNumInfo(out running, out max);
            // The comparison is >=, so 5 running tasks against a TestAlertCount of 5 already raise
            // the alert.
            Alert(alert, "Tests", setting.TestCheck && running >= setting.TestAlertCount,
                string.Format("{0} tests are running (alert from {1}).", running, setting.TestAlertCount));
        }

        private void Alert(MailAlertConfig alert, string name, bool raised, string text)
        {
            if (!raised)
            {
                // A false check removes the name so the alert can be mailed again the next time it
                // turns true.
                raisedAlerts.Remove(name);
            }
            else if (raisedAlerts.Add(name))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, text);
                // The mail goes out on the thread pool so a slow mail server holds neither
                // scheduleLock nor the tick; a failed send is only logged, and the alert still
                // counts as raised.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    EmailCode code = MailSender.Send(alert.Server, alert.SendTo, "Alert of the test server on " + Environment.MachineName, text);
                    if (code != EmailCode.NoError)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "The alert mail was not sent: " + code + ".");
                    }
                });
            }
        }
    }
}
