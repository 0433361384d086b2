/*
 * Serves the session, server-status, configuration and instant-message operations of the test
 * service. A client logs in to get a session id from the in-memory session table and passes it
 * with each later call. CheckSession looks the id up and checks the permission, then Execute and
 * ExecuteDB run database work on the shared GlobalDBContext between AcquireLock and ReleaseLock,
 * turning any exception into DatabaseError. serverInfo gets the contract version at construction
 * and live counts on each GetServerInfo. Logins and logouts, including those of expired sessions,
 * are posted to MessageManager, which the message operations read back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;

using MelviRix.Data.Engine;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Server.LibPredictEngine;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;

namespace MelviRix.Server
{
    /// <summary>
    /// The test server's WCF service: one instance for all clients, called from many threads. Every
    /// operation but Login, KeepAlive and the few without a session checks the session first and
    /// answers NotLogin without one; operations that change records check the user's permission.
    /// Database work goes through the one shared context under its lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = false)]
    public partial class TestService : ITestService
    {
        /// <summary>
        /// The answer of operations this server does not serve yet
        /// </summary>
        public const ErrorCode NotServed = ErrorCode.E_API_UNEXEC;

        /// <summary>
        /// Read here only in GetServerInfo, for the count of running tasks.
        /// </summary>
        private readonly DataEngine engine;
        /// <summary>
        /// Supplies the session timeout and the data folder that is reported to clients and
        /// measured for free space.
        /// </summary>
        private readonly ServerConfig config;
        /// <summary>
        /// Not readonly: the constructor overwrites its version fields, and GetServerInfo answers
        /// with it.
        /// </summary>
        private ServerInfo serverInfo;
        private readonly SessionTable sessions;

        public TestService(DataEngine engine, ServerConfig config, ServerInfo serverInfo)
        {
            this.engine = engine;
            this.config = config;
            this.serverInfo = serverInfo;
            // The table is built with the configured session timeout, so how long an idle session
            // lasts is set by the config.
            this.sessions = new SessionTable(config.SessionTimeout);

            // Stamps the contract version into serverInfo; an assembly version of 3.2 gives
            // MajorVersion 3 and SubVersion 2.
            Version version = ServerVersion;
            this.serverInfo.MajorVersion = version.Major;
            this.serverInfo.SubVersion = version.Minor;
        }

        /// <summary>
        /// The version of the service contract; a client logs in only with the same major and
        /// minor version.
        /// </summary>
        public static Version ServerVersion
        {
            // The version comes from the assembly that declares ITestService, not from the
            // executing server assembly.
            get { return typeof(ITestService).Assembly.GetName().Version; }
        }

        #region Helpers

        /// <summary>
        /// NoError with the live session of that id, NotLogin without one, NotPermit when the
        /// session's user lacks the permission.
        /// </summary>
        private ErrorCode CheckSession(Guid sessionID, out Session session, PermissionType? permission = null)
        {
            session = sessions.Get(sessionID);
            if (session == null)
            {
                return ErrorCode.NotLogin;
            }
            // With no permission given, any logged-in user passes; NotLogin is checked before
            // NotPermit, so an unknown session never reports NotPermit.
            if (permission.HasValue && !session.User.IsPermitted(permission.Value))
            {
                return ErrorCode.NotPermit;
            }
            return ErrorCode.NoError;
        }

        /// <summary>
        /// Runs action on the shared context under its lock after the session (and permission)
        /// check. An exception is logged and answered with DatabaseError.
        /// </summary>
        private ErrorCode Execute(Guid sessionID, PermissionType? permission, Func<ConfigdataEntities, Session, ErrorCode> action)
        {
            Session session;
            // The session is checked before the lock is taken, so rejected calls never wait on the
            // database lock.
            ErrorCode result = CheckSession(sessionID, out session, permission);
            if (result != ErrorCode.NoError)
            {
                return result;
            }

            return ExecuteDB(context => action(context, session));
        }

        private ErrorCode ExecuteDB(Func<ConfigdataEntities, ErrorCode> action)
        {
            GlobalDBContext db = GlobalDBContext.Context;
            try
            {
                // AcquireLock sits inside the outer try, so a failure to acquire is logged and
                // answered with DatabaseError; ReleaseLock runs only after a successful acquire.
                db.AcquireLock();
                try
                {
                    // Every database call from every session is serialized on this one lock, so a
                    // slow action delays all other callers.
                    return action(db.DBContext);
                }
                finally
                {
                    db.ReleaseLock();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the action or from ReleaseLock end here; the client sees only
                // DatabaseError, and the details go to the log.
                LogWriter.Instance.WriteToLog(ex);
                return ErrorCode.DatabaseError;
            }
        }

        /// <summary>
        /// Maps a database call's bool to a code: Result(false) gives DatabaseError, while
        /// Result(false, ErrorCode.NotExist), as RecoverTest uses it, gives NotExist.
        /// </summary>
        private static ErrorCode Result(bool ok, ErrorCode failure = ErrorCode.DatabaseError)
        {
            return ok ? ErrorCode.NoError : failure;
        }

        public void RemoveExpiredSessions()
        {
            // Posts one logout message for each session that RemoveExpired hands back.
            foreach (Session session in sessions.RemoveExpired())
            {
                MessageManager.Manager.AppendMessage(InstantMessageCode.IMLogout, session.User.Name);
            }
        }

        #endregion

        #region Session and server

        public ErrorCode Login(Version version, DateTime loginTime, string userName, byte[] password,
            out Guid sessionID, out Version serverVersion, out TimeSpan serverDiffTime)
        {
            // The out values are set before any check, so every return fills them and a failed
            // login leaves sessionID as Guid.Empty. serverDiffTime is the server clock minus the
            // client's time: server 10:00:05 against client 10:00:00 gives five seconds.
            sessionID = Guid.Empty;
            serverVersion = ServerVersion;
            serverDiffTime = DateTime.Now - loginTime;

            // Only major and minor must match; build and revision are ignored, so a 3.2.7 client
            // logs into a 3.2.1 server.
            if (version == null || version.Major != serverVersion.Major || version.Minor != serverVersion.Minor)
            {
                return ErrorCode.VersionNotMatch;
            }

            User user;
            bool authenticated;
            try
            {
                // Called directly, not through ExecuteDB, so this method does not take the context
                // lock; a thrown exception is logged and answered with DatabaseError.
                authenticated = GlobalDBContext.Context.AuthenticateUser(userName, password, out user);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                return ErrorCode.DatabaseError;
            }

            // Both a false result and a null user count as a failed login.
            if (!authenticated || user == null)
            {
                return ErrorCode.LoginFailed;
            }

            Session session = new Session(user, version);
            // A new session is added on every successful login, so one user can hold several
            // sessions at once.
            sessions.Add(session);
            sessionID = session.ID;
            MessageManager.Manager.AppendMessage(InstantMessageCode.IMLogin, userName);
            return ErrorCode.NoError;
        }

        public ErrorCode Logout(Guid sessionID)
        {
            // Remove hands back the removed session, and null for an unknown id, which answers
            // NotLogin.
            Session session = sessions.Remove(sessionID);
            if (session == null)
            {
                return ErrorCode.NotLogin;
            }

            // CloseSessionTests runs on the removed session before the logout is announced.
            CloseSessionTests(session);
            MessageManager.Manager.AppendMessage(InstantMessageCode.IMLogout, session.User.Name);
            return ErrorCode.NoError;
        }

        public void KeepAlive(Guid sessionID)
        {
            // The result is discarded; the call does only what SessionTable.Get itself does.
            sessions.Get(sessionID);
        }

        public ErrorCode GetServerInfo(Guid sessionID, out ServerInfo info)
        {
            // Preset so a failed check still returns a non-null ServerInfo.
            info = new ServerInfo();
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                int running, max;
                engine.GetTaskNumInfo(out running, out max);
                // The stored serverInfo is answered with the online count from the session table
                // and the running-task count from the engine.
                info = serverInfo;
                info.OnlineClientNum = sessions.Count;
                info.RunningTestNum = running;
            }
            return result;
        }

        public ErrorCode GetServerStatus(Guid sessionID, out ServerStatus status)
        {
            status = new ServerStatus();
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                try
                {
                    // A relative DataFolder is resolved against the process's current directory
                    // before its drive is found. A failure is only logged, leaving the free space
                    // at its default while the call still answers NoError.
                    status.HardDiskFreeSpace = new DriveInfo(Path.GetFullPath(config.DataFolder)).AvailableFreeSpace;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
                status.trialMode = serverInfo.IsTrialVersion();
            }
            return result;
        }

        /// <summary>
        /// Takes the stored values again for every row the shared context holds
        /// </summary>
        public void RefreshDBContext(Guid sessionID)
        {
            Execute(sessionID, null, (context, session) =>
            {
                // The entries are copied with ToList first, because detaching entries while
                // enumerating the tracker would change the sequence being read. Added entries have
                // no stored row to reload, so they are detached and their pending inserts dropped;
                // all other entries are reloaded, discarding unsaved changes. The result of
                // Execute is ignored, so the caller never learns of a failure.
                foreach (var entry in context.ChangeTracker.Entries().ToList())
                {
                    if (entry.State == Microsoft.EntityFrameworkCore.EntityState.Added)
                    {
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                    else
                    {
                        entry.Reload();
                    }
                }
                return ErrorCode.NoError;
            });
        }

        public ErrorCode GetSessionInfo(Guid sessionID, out List<string> sessionInfoList)
        {
            sessionInfoList = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                // Lists every live session, not only the caller's.
                sessionInfoList = sessions.GetAll().Select(s => s.ToString()).ToList();
            }
            return result;
        }

        #endregion

        #region System and configuration

        public ErrorCode GetPredictAlgorithmList(Guid sessionID, out List<string> algorithmList)
        {
            algorithmList = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                algorithmList = PredictAlgorithmManager.Instance.GetAlgorithmNames();
            }
            return result;
        }

        /// <summary>
        /// The text of the server's config file
        /// </summary>
        public ErrorCode GetServerConfig(Guid sessionID, out string config)
        {
            config = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.ManageSystemSetting);
            if (result == ErrorCode.NoError)
            {
                string path = ServerConfigFile;
                // A missing file answers SpecifiedFileNotExists from inside the successful-check
                // branch.
                if (!File.Exists(path))
                {
                    return ErrorCode.SpecifiedFileNotExists;
                }
                config = File.ReadAllText(path);
            }
            return result;
        }

        /// <summary>
        /// Writes the server's config file; the new values apply from the next start
        /// </summary>
        public ErrorCode UpdateServerConfig(Guid sessionID, string config)
        {
            Session session;
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.ManageSystemSetting);
            if (result == ErrorCode.NoError)
            {
                try
                {
                    // Parsing only checks that the text is well-formed XML, and the parsed
                    // document is discarded; malformed text is never written. A parse or write
                    // failure answers SettingInvalid.
                    System.Xml.Linq.XDocument.Parse(config);
                    File.WriteAllText(ServerConfigFile, config);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                    result = ErrorCode.SettingInvalid;
                }
            }
            return result;
        }

        private static string ServerConfigFile
        {
            // The path of the current AppDomain's configuration file, read and written as plain
            // text by the two methods above.
            get { return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; }
        }

        public ErrorCode GetSystemSetting(Guid sessionID, out SystemSetting setting)
        {
            SystemSetting found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // DataFolder is overwritten with the folder from the server config, whatever value
                // the stored setting holds. If GetItem returns null, the resulting exception is
                // answered with DatabaseError by ExecuteDB.
                found = DBSystemSetting.GetItem(context);
                found.DataFolder = config.DataFolder;
                return ErrorCode.NoError;
            });
            setting = found;
            return result;
        }

        public ErrorCode SetSystemSetting(Guid sessionID, SystemSetting setting)
        {
            // A null setting answers DatabaseError without calling Update, because && stops at the
            // null check.
            return Execute(sessionID, PermissionType.ManageSystemSetting, (context, session) =>
                Result(setting != null && DBSystemSetting.Update(context, setting)));
        }

        public ErrorCode CheckDirExistance(string path)
        {
            // No session is needed, and the path is checked on the server's file system, not the
            // client's.
            return Directory.Exists(path) ? ErrorCode.NoError : ErrorCode.SpecifiedDirNotExists;
        }

        /// <summary>
        /// The display names of the node types, for the languages the clients use
        /// </summary>
        public ErrorCode GetStringRes(Guid sessionID, out List<StringRes> stringList)
        {
            stringList = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                stringList = new List<StringRes>();
                foreach (NodeType type in Enum.GetValues(typeof(NodeType)))
                {
                    // A Permit is built only to borrow GetDisplayName for the enum value's name.
                    Permit name = new Permit() { innerName = type.ToString() };
                    // Each node type yields one entry per listed LCID, so three types give six
                    // entries. Both entries use the text of GetDisplayName(0x409), so the two
                    // LCIDs carry the same text.
                    foreach (long lcid in new long[] { 0x804, 0x409 })
                    {
                        stringList.Add(new StringRes() { ID = (long)type, LCID = lcid, Text = name.GetDisplayName(0x409) });
                    }
                }
            }
            return result;
        }

        public ErrorCode GetInstantMessage(Guid sessionID, long startNo, long endNo, out List<InstantMessage> messageList)
        {
            messageList = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                // The number range is passed to MessageManager unchanged, and messageList is
                // whatever it fills.
                MessageManager.Manager.GetMessage(startNo, endNo, out messageList);
            }
            return result;
        }

        public ErrorCode GetInstantMessageByTime(Guid sessionID, DateTime startTime, out List<InstantMessage> messageList)
        {
            messageList = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                // Messages are selected from startTime onward, as MessageManager decides.
                MessageManager.Manager.GetMessage(startTime, out messageList);
            }
            return result;
        }

        #endregion
    }
}
