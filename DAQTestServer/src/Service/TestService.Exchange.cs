/*
 * Moves projects and permits between the live configuration database and separate database files
 * at paths on the server. Each public operation runs its body through Execute under ManageProject
 * or ManagePermission. It first validates the path with CheckDBFile, where reads need an existing
 * file and writes need an existing folder. It then either opens the file as its own
 * ConfigdataEntities or hands the path to a ProjectExchange built by OpenExchange. The two check
 * calls report device and project name clashes without writing anything, and ImportProject repeats
 * the device name check itself and refuses on any clash.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server
{
    /// <summary>
    /// Export and import of projects and permits through database files on the server
    /// (ProjectExchange)
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// Builds a fresh exchange over the caller's context for each request. It is opened under
        /// this machine's name and given the session's user, so no exchange is kept between calls.
        /// </summary>
        private static ProjectExchange OpenExchange(ConfigdataEntities context, Session session)
        {
            ProjectExchange exchange = new ProjectExchange(context);
            exchange.Open(Environment.MachineName);
            exchange.SetCurrentUser(session.User.ID, session.User.Name);
            return exchange;
        }

        /// <summary>
        /// NoError when the file exists (toRead) or the folder it is to go in does
        /// </summary>
        private static ErrorCode CheckDBFile(string dbFilePathInServer, bool toRead)
        {
            // An empty or null path counts as a missing file even for a write, so an export with
            // no path reports SpecifiedFileNotExists rather than a folder error.
            if (string.IsNullOrEmpty(dbFilePathInServer))
            {
                return ErrorCode.SpecifiedFileNotExists;
            }
            if (toRead)
            {
                return File.Exists(dbFilePathInServer) ? ErrorCode.NoError : ErrorCode.SpecifiedFileNotExists;
            }
            // For a write only the target folder must exist. GetFullPath first resolves a relative
            // path against the server process's working directory, so a bare "out.db" is checked
            // in that directory.
            return Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(dbFilePathInServer))) ? ErrorCode.NoError : ErrorCode.SpecifiedDirNotExists;
        }

        public ErrorCode ExportProject(Guid sessionID, Int64 projectId, string dbFilePathInServer)
        {
            return Execute(sessionID, PermissionType.ManageProject, (context, session) =>
            {
                TestSetting project;
                // The id must name a record whose Type is Project; a test or folder with that id
                // also gives NotExist.
                if (!DBTest.GetItem(context, projectId, out project) || project.Type != (long)NodeType.Project)
                {
                    return ErrorCode.NotExist;
                }
                ErrorCode err = CheckDBFile(dbFilePathInServer, false);
                // The folder check comes after the project check, so a bad id is reported before a
                // bad path. The exchange is given a list holding just this one project id.
                return err != ErrorCode.NoError ? err : Result(OpenExchange(context, session).ExportProjects(new List<long>() { projectId }, dbFilePathInServer));
            });
        }

        public ErrorCode CheckImportDeviceSettings(Guid sessionID, string dbFilePathInServer, out List<string> nameConflictDevices, out List<Tuple<string, string>> configDifferentDevices, out List<string> newDevices)
        {
            // The lists are made outside the lambda, so the out parameters are empty lists, never
            // null, when the session or file check fails.
            List<string> conflicts = new List<string>(), added = new List<string>();
            List<Tuple<string, string>> different = new List<Tuple<string, string>>();
            ErrorCode result = Execute(sessionID, PermissionType.ManageProject, (context, session) =>
            {
                ErrorCode err = CheckDBFile(dbFilePathInServer, true);
                if (err == ErrorCode.NoError)
                {
                    // The file is opened as a second database context and disposed as soon as
                    // CheckDevices has run over it and the live context.
                    using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
                    {
                        OpenExchange(context, session).CheckDevices(file, conflicts, different, added);
                    }
                }
                return err;
            });
            nameConflictDevices = conflicts;
            configDifferentDevices = different;
            newDevices = added;
            return result;
        }

        /// <summary>
        /// Whether a project of the name of the file's project exists here, with its node path and
        /// owner
        /// </summary>
        public ErrorCode CheckImportProject(Guid sessionID, string dbFilePathInServer, Int64 parentID, out bool isExist, out string existProjectNodePath, out string ownerName)
        {
            string path = "", owner = "";
            TestNode found = null;
            ErrorCode result = Execute(sessionID, PermissionType.ManageProject, (context, session) =>
            {
                ErrorCode err = CheckDBFile(dbFilePathInServer, true);
                if (err == ErrorCode.NoError)
                {
                    TestSetting project;
                    using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
                    {
                        // The file's context is closed before the lookup, which searches the live
                        // database by the file project's name alone.
                        project = ProjectExchange.GetFileProject(file);
                    }
                    if (project == null)
                    {
                        return ErrorCode.NotExist;
                    }
                    // found stays null when no project of that name exists here, which makes
                    // isExist false; path and owner are whatever FindProject leaves in them.
                    found = OpenExchange(context, session).FindProject(project.Name, out path, out owner);
                }
                return err;
            });
            isExist = found != null;
            existProjectNodePath = path;
            ownerName = owner;
            return result;
        }

        /// <summary>
        /// Takes the file's project under parentID; devices that exist here are replaced by the
        /// file's only with updateDevices. A device of the file whose name another device has here
        /// stops the import (DeviceNameAlreadyExists).
        /// </summary>
        public ErrorCode ImportProject(Guid sessionID, string dbFilePathInServer, Int64 parentID, bool updateDevices, out Int64 projectId, out Int64 originalParentId)
        {
            long id = -1, originalParent = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageProject, (context, session) =>
            {
                ErrorCode err = CheckDBFile(dbFilePathInServer, true);
                if (err != ErrorCode.NoError)
                {
                    return err;
                }
                // One exchange serves both the device name check and the import itself.
                ProjectExchange exchange = OpenExchange(context, session);
                List<long> projectIds = new List<long>();
                using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
                {
                    TestSetting project = ProjectExchange.GetFileProject(file);
                    if (project == null)
                    {
                        return ErrorCode.NotExist;
                    }
                    List<string> conflicts = new List<string>();
                    // Only name conflicts are inspected; the lists of differing and new devices
                    // are discarded, so those devices do not stop the import.
                    exchange.CheckDevices(file, conflicts, new List<Tuple<string, string>>(), new List<string>());
                    if (conflicts.Count > 0)
                    {
                        return ErrorCode.DeviceNameAlreadyExists;
                    }
                    projectIds.Add(project.ID);
                    // The project's parent id as stored in the file is returned alongside the new
                    // id.
                    originalParent = project.ParentID;
                }
                // The file context is closed before this call, which is given the path rather than
                // the open context. A false result becomes DatabaseError.
                if (!exchange.ImportProjects(dbFilePathInServer, parentID, projectIds, updateDevices))
                {
                    return ErrorCode.DatabaseError;
                }
                // The returned id is read back from the list after the import, not taken from the
                // file's project record.
                id = projectIds[0];
                return ErrorCode.NoError;
            });
            projectId = id;
            originalParentId = originalParent;
            return result;
        }

        public ErrorCode ExportPermits(Guid sessionID, string dbFilePathInServer)
        {
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                ErrorCode err = CheckDBFile(dbFilePathInServer, false);
                if (err != ErrorCode.NoError)
                {
                    return err;
                }
                // Any existing file at the path is removed first (File.Delete does nothing when
                // none exists). EnsureCreated then builds a new database that holds only the
                // copied permits.
                File.Delete(dbFilePathInServer);
                using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
                {
                    file.Database.EnsureCreated();
                    // The copy runs from the live context into the file; ImportPermits makes the
                    // same call with the two contexts swapped.
                    return Result(ProjectExchange.CopyPermits(context, file));
                }
            });
        }

        public ErrorCode ImportPermits(Guid sessionID, string dbFilePathInServer)
        {
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                ErrorCode err = CheckDBFile(dbFilePathInServer, true);
                if (err != ErrorCode.NoError)
                {
                    return err;
                }
                using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
                {
                    // Copies from the file into the live context, the reverse of ExportPermits.
                    return Result(ProjectExchange.CopyPermits(file, context));
                }
            });
        }
    }
}
