using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using MelviRix.Log;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;

namespace MelviRix.Server
{
    /// <summary>
    /// Export and import of projects (the project, its folders, its tests and the devices they use)
    /// and of the permits (permits, roles, users) between the server's database and a database file
    /// on the server, which is opened as a second ConfigdataEntities. Records keep their ids, so an
    /// imported project that exists is updated and moved under the new parent.
    /// </summary>
    public class ProjectExchange : ITestServicePlugin
    {
        private readonly ConfigdataEntities context;
        private string hostName;
        private long currentUserID = -1;
        private string currentUserName = "";

        /// <param name="context">the server's database</param>
        public ProjectExchange(ConfigdataEntities context)
        {
            this.context = context;
        }

        /// <summary>
        /// Starts an exchange for the server of that name (it goes to the log)
        /// </summary>
        public bool Open(string hostName)
        {
            this.hostName = hostName;
            return context != null;
        }

        public void Close()
        {
            hostName = null;
        }

        /// <summary>
        /// The user who exchanges; imported records whose owner is no user here become this user's
        /// </summary>
        public void SetCurrentUser(long id, string name)
        {
            currentUserID = id;
            currentUserName = name;
        }

        /// <summary>
        /// Writes the projects (ids of their TBTest rows) into a new database file at that path
        /// </summary>
        public bool ExportProjects(List<long> projectIds, string dbFilePathInServer)
        {
            File.Delete(dbFilePathInServer);
            using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
            {
                file.Database.EnsureCreated();
                foreach (long id in projectIds)
                {
                    TestSetting project;
                    if (!DBTest.GetItem(context, id, out project))
                    {
                        return false;
                    }
                    List<TestDirectory> folders;
                    List<TestSetting> tests;
                    List<DeviceSetting> devices;
                    ReadProject(context, project, out folders, out tests, out devices);

                    DeviceSetting inFile;
                    if (!devices.All(d => DBDevice.GetItem(file, d.ID, out inFile) || DBDevice.Insert(file, d)) ||
                        !DBTest.Insert(file, project) ||
                        !folders.All(f => DBDirectory.Insert(file, f)) ||
                        !tests.All(t => DBTest.Insert(file, t)))
                    {
                        return false;
                    }
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0} exported {1} project(s) of {2} to {3}.",
                currentUserName, projectIds.Count, hostName, dbFilePathInServer));
            return true;
        }

        /// <summary>
        /// Reads the projects of the file (those of projectIds; all when it is empty) under the node
        /// parentID. Devices of the file that exist here are replaced only when overwrite is set.
        /// </summary>
        public bool ImportProjects(string dbFilePathInServer, long parentID, List<long> projectIds, bool overwrite)
        {
            Node parent = new Node();
            if (!DBNode.GetItem(context, parentID, parent))
            {
                return false;
            }

            using (ConfigdataEntities file = new ConfigdataEntities(dbFilePathInServer))
            {
                List<TestNode> projects;
                DBTest.GetProjectItems(file, out projects);
                bool all = projectIds.Count == 0;
                foreach (TestNode node in projects.Where(p => all || projectIds.Contains(p.ID)).ToList())
                {
                    TestSetting project;
                    DBTest.GetItem(file, node.ID, out project);
                    List<TestDirectory> folders;
                    List<TestSetting> tests;
                    List<DeviceSetting> devices;
                    ReadProject(file, project, out folders, out tests, out devices);

                    foreach (DeviceSetting device in devices)
                    {
                        DeviceSetting stored;
                        bool replaced;
                        bool ok = DBDevice.GetItem(context, device.ID, out stored)
                            ? !overwrite || DBDevice.Import(context, device, out replaced)
                            : DBDevice.Insert(context, device);
                        if (!ok)
                        {
                            return false;
                        }
                    }

                    project.ParentID = parentID;
                    project.ParentType = parent.Type;
                    foreach (Node item in tests.Cast<Node>().Concat(folders).Concat(new[] { project }))
                    {
                        if (!context.TBUser.Any(u => u.id == item.OwnerID))
                        {
                            item.OwnerID = currentUserID;
                        }
                    }

                    TestDirectory storedFolder;
                    if (!DBTest.Import(context, project) ||
                        !folders.All(f => DBDirectory.GetItem(context, f.ID, out storedFolder) ? DBDirectory.Update(context, f) : DBDirectory.Insert(context, f)) ||
                        !tests.All(t => DBTest.Import(context, t)))
                    {
                        return false;
                    }
                    if (!projectIds.Contains(project.ID))
                    {
                        projectIds.Add(project.ID);
                    }
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0} imported {1} project(s) from {2} into {3}.",
                currentUserName, projectIds.Count, dbFilePathInServer, hostName));
            return true;
        }

        /// <summary>
        /// The first project of the file; null when it holds none
        /// </summary>
        public static TestSetting GetFileProject(ConfigdataEntities file)
        {
            List<TestNode> projects;
            DBTest.GetProjectItems(file, out projects);
            TestSetting project = null;
            if (projects.Count > 0)
            {
                DBTest.GetItem(file, projects[0].ID, out project);
            }
            return project;
        }

        /// <summary>
        /// Sorts the devices of the file against those here: a name another device has here
        /// (nameConflictDevices), the same device with another configuration (configDifferentDevices:
        /// its name in the file and here), and devices that are not here (newDevices).
        /// </summary>
        public void CheckDevices(ConfigdataEntities file, List<string> nameConflictDevices, List<Tuple<string, string>> configDifferentDevices, List<string> newDevices)
        {
            ObservableCollection<DeviceSetting> fileDevices, devices;
            DBDevice.GetItems(file, out fileDevices);
            DBDevice.GetItems(context, out devices);
            foreach (DeviceSetting device in fileDevices)
            {
                DeviceSetting stored = devices.FirstOrDefault(d => d.ID == device.ID);
                if (stored != null)
                {
                    if (!device.IsDeviceConfigEqual(stored))
                    {
                        configDifferentDevices.Add(Tuple.Create(device.Name, stored.Name));
                    }
                }
                else if (devices.Any(d => d.Name == device.Name))
                {
                    nameConflictDevices.Add(device.Name);
                }
                else
                {
                    newDevices.Add(device.Name);
                }
            }
        }

        /// <summary>
        /// The project of that name here, its node path (names from the root, '/' between them) and
        /// the name of its owner; null when there is none
        /// </summary>
        public TestNode FindProject(string name, out string nodePath, out string ownerName)
        {
            List<TestNode> projects;
            DBTest.GetProjectItems(context, out projects);
            TestNode project = projects.FirstOrDefault(p => p.Name == name);
            nodePath = "";
            ownerName = "";
            if (project != null)
            {
                List<string> names = new List<string>();
                Node node = project;
                do
                {
                    names.Insert(0, node.Name);
                    long parentID = node.ParentID;
                    node = new Node();
                    if (parentID <= 0 || !DBNode.GetItem(context, parentID, node))
                    {
                        node = null;
                    }
                } while (node != null);
                nodePath = string.Join("/", names);
                User owner = DBUser.GetItems(context).FirstOrDefault(u => u.ID == project.OwnerID);
                ownerName = owner == null ? "" : owner.Name;
            }
            return project;
        }

        /// <summary>
        /// Takes the permits, roles and users of source into target: roles and users are matched by
        /// name (an existing one takes the roles or permits of the source, a user keeps its password),
        /// the others are added.
        /// </summary>
        public static bool CopyPermits(ConfigdataEntities source, ConfigdataEntities target)
        {
            long id;
            if (!DBPermit.GetItems(source).All(p => DBPermit.Add(target, p, out id)))
            {
                return false;
            }

            List<Role> targetRoles = DBRole.GetItems(target);
            foreach (Role role in DBRole.GetItems(source))
            {
                Role stored = targetRoles.FirstOrDefault(r => r.Name == role.Name);
                if (stored != null)
                {
                    role.ID = stored.ID;
                    role.RefID = stored.RefID;
                }
                if (!(stored != null ? DBRole.Update(target, role) : DBRole.Add(target, role, out id)))
                {
                    return false;
                }
            }

            targetRoles = DBRole.GetItems(target);
            foreach (User user in DBUser.GetItems(source))
            {
                user.Roles = user.Roles.Select(r => targetRoles.First(t => t.Name == r.Name)).ToList();
                User stored = DBUser.GetItem(target, user.Name);
                if (stored != null)
                {
                    user.ID = stored.ID;
                    user.RefID = stored.RefID;
                }
                if (!(stored != null ? DBUser.Update(target, user) : DBUser.Add(target, user, out id)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The folders and tests under the project and the devices the project and its tests use
        /// </summary>
        private static void ReadProject(ConfigdataEntities db, TestSetting project, out List<TestDirectory> folders, out List<TestSetting> tests, out List<DeviceSetting> devices)
        {
            List<TestDirectory> subFolders;
            DBTest.GetTestSubFolders(db, project.RefID, out subFolders);
            folders = new List<TestDirectory>();
            foreach (TestDirectory sub in subFolders)
            {
                TestDirectory folder;
                if (DBDirectory.GetItem(db, sub.ID, out folder))
                {
                    folders.Add(folder);
                }
            }

            List<TestNode> nodes;
            DBTest.GetProjectAllTestItems(db, project.RefID, out nodes);
            tests = new List<TestSetting>();
            foreach (TestNode node in nodes)
            {
                TestSetting test;
                if (DBTest.GetItem(db, node.ID, out test))
                {
                    tests.Add(test);
                }
            }

            devices = new List<DeviceSetting>();
            foreach (long id in tests.Concat(new[] { project }).SelectMany(t => t.GetDeviceIdList()).Distinct())
            {
                DeviceSetting device;
                if (DBDevice.GetItem(db, id, out device))
                {
                    devices.Add(device);
                }
            }
        }
    }
}
