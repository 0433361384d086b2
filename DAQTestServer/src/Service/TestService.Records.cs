/*
 * Serves the create, read, update and delete requests for configuration records by wrapping the
 * static DB* helpers of the data layer. Each request runs a lambda through Execute with a required
 * permission, or null for plain reads. Values the lambda captures are copied into the out
 * parameters after Execute returns, so when the lambda never sets them they keep their initial
 * null or -1. Many successful changes then post an instant message through MessageManager, and
 * changes to tests also mark the test modified in GlobalDBContext. Device searches are the one
 * state kept between requests; reference counts for devices, channels and terminals are rebuilt
 * from every test on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Data.EngineEx;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server
{
    /// <summary>
    /// The operations that read or write records: nodes, folders, projects, tests, conditions,
    /// devices, benches, users, roles and permits.
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// Pending device searches keyed by device type name and shared by all sessions.
        /// SearchDevices puts one in and GetSearchedDevices takes it out, both under a lock on this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, DeviceSearch> deviceSearches = new Dictionary<string, DeviceSearch>();

        #region Nodes and folders

        public ErrorCode GetNode(Guid sessionID, long id, out Node node, long lcid = 0x0804)
        {
            // found is allocated here because DBNode.GetItem fills a Node it is given. It is
            // handed out only on NoError; otherwise node is null.
            Node found = new Node();
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBNode.GetItem(context, id, found, lcid), ErrorCode.NotExist));
            node = result == ErrorCode.NoError ? found : null;
            return result;
        }

        public ErrorCode GetSubNodes(Guid sessionID, long parentID, out List<Node> nodes)
        {
            List<Node> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // The helper's list is passed back as it is, with NoError once the lambda runs.
                found = DBNode.GetSubItems(context, parentID);
                return ErrorCode.NoError;
            });
            nodes = found;
            return result;
        }

        public ErrorCode UpdateNode(Guid sessionID, Node node)
        {
            return Execute(sessionID, null, (context, session) =>
            {
                // A false update is reported as NotExist, and changes are saved only after a
                // successful update.
                if (!DBNode.Update(context, node))
                {
                    return ErrorCode.NotExist;
                }
                context.SaveChanges();
                return ErrorCode.NoError;
            });
        }

        /// <summary>
        /// Returns nothing; when the lambda does not run, dirs stays null.
        /// </summary>
        public void GetDirectoryList(Guid sessionID, long parentID, out List<TestDirectory> dirs, long lcid = 0x0804)
        {
            List<TestDirectory> found = null;
            Execute(sessionID, null, (context, session) =>
            {
                found = DBDirectory.GetItems(context, parentID, lcid);
                return ErrorCode.NoError;
            });
            dirs = found;
        }

        public ErrorCode AddDirectory(Guid sessionID, TestDirectory dir, out long addedID)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageFolder, (context, session) =>
                Result(DBDirectory.Add(context, dir, out id)));
            addedID = id;
            if (result == ErrorCode.NoError)
            {
                // The message is sent only after the lambda has finished. It is keyed by the
                // folder's node reference id, not by the folder id.
                MessageManager.Manager.AppendMessage(dir.RefID, InstantMessageCode.IMCreateFolder, dir.Name);
            }
            return result;
        }

        public ErrorCode UpdateDirectory(Guid sessionID, TestDirectory dir)
        {
            ErrorCode result = Execute(sessionID, PermissionType.ManageFolder, (context, session) =>
                Result(DBDirectory.Update(context, dir), ErrorCode.NotExist));
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(dir.RefID, InstantMessageCode.IMUpdateFolder, dir.Name);
            }
            return result;
        }

        public ErrorCode DeleteDirectory(Guid sessionID, long dirID)
        {
            TestDirectory dir = null;
            ErrorCode result = Execute(sessionID, PermissionType.ManageFolder, (context, session) =>
            {
                if (!DBDirectory.GetItem(context, dirID, out dir))
                {
                    return ErrorCode.NotExist;
                }
                // A folder with any child node is refused, so nested folders have to be emptied
                // from the bottom up before deleting.
                if (DBNode.GetSubItems(context, dir.RefID).Count > 0)
                {
                    return ErrorCode.CannotDeleteNotEmptyFolder;
                }
                // The server's data folder is passed to the helper. A false result is reported as
                // NotExist, and changes are saved only after success.
                if (!DBDirectory.Delete(context, dirID, config.DataFolder))
                {
                    return ErrorCode.NotExist;
                }
                context.SaveChanges();
                return ErrorCode.NoError;
            });
            if (result == ErrorCode.NoError)
            {
                // dir is always set here, because only the path that found the folder can return
                // NoError.
                MessageManager.Manager.AppendMessage(dir.RefID, InstantMessageCode.IMDeleteFolder, dir.Name);
            }
            return result;
        }

        public ErrorCode GetDirectory(Guid sessionID, long dirID, out TestDirectory dir, long lcid = 0x0804)
        {
            TestDirectory found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBDirectory.GetItem(context, dirID, out found, lcid), ErrorCode.NotExist));
            dir = found;
            return result;
        }

        public ErrorCode GetDirectoryByNodeID(Guid sessionID, long nodeID, out TestDirectory dir)
        {
            TestDirectory found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBDirectory.GetItemByNodeID(context, nodeID, out found), ErrorCode.NotExist));
            dir = found;
            return result;
        }

        #endregion

        #region Projects

        public ErrorCode GetItemByRefID(Guid sessionID, long refId, out TestSetting setting)
        {
            TestSetting found = null;
            // Finds the test or project record by its node reference id.
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBTest.GetItemByRefID(context, refId, out found), ErrorCode.NotExist));
            setting = found;
            return result;
        }

        public ErrorCode DeleteProject(Guid sessionID, long projectID)
        {
            // Projects and tests share DeleteTestItem. A project differs only in permission,
            // message code and the error returned when the delete is stopped.
            return DeleteTestItem(sessionID, projectID, PermissionType.ManageProject, ErrorCode.TestIsRunningInProject, InstantMessageCode.IMDeleteProject);
        }

        public ErrorCode GetProject(Guid sessionID, long projectID, out TestSetting project)
        {
            TestSetting found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBTest.GetItem(context, projectID, out found), ErrorCode.NotExist));
            project = found;
            return result;
        }

        /// <summary>
        /// The project above the node (a folder or test in the project)
        /// </summary>
        public ErrorCode GetProjectByTestSubFolder(Guid sessionID, long nodeID, out TestSetting project)
        {
            TestSetting found = null;
            // Walks from the given node up to its project through GetProjectOfNode; a failed walk
            // is NotExist.
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(GetProjectOfNode(context, nodeID, out found), ErrorCode.NotExist));
            project = found;
            return result;
        }

        public ErrorCode GetProjectByTestParentID(Guid sessionID, long testParentNodeID, out TestSetting project)
        {
            // Delegates unchanged to GetProjectByTestSubFolder, so a test's parent node id is
            // resolved the same way as any node in the project.
            return GetProjectByTestSubFolder(sessionID, testParentNodeID, out project);
        }

        private static bool GetProjectOfNode(ConfigdataEntities context, long nodeID, out TestSetting project)
        {
            project = null;
            // GetProjectNode gives the project's node for nodeID, and that node's id is then used
            // as the record's reference id. The result is false, with project left null, when
            // either step finds nothing.
            TBNode node = DBTest.GetProjectNode(context, nodeID);
            return node != null && DBTest.GetItemByRefID(context, node.id, out project);
        }

        public ErrorCode UpdateProject(Guid sessionID, TestSetting project)
        {
            ErrorCode result = Execute(sessionID, PermissionType.ManageProject, (context, session) =>
                Result(DBTest.Update(context, project)));
            if (result == ErrorCode.NoError)
            {
                // The project id is marked modified in the global context before the update
                // message is sent.
                GlobalDBContext.Context.SetTBTestModified(project.ID);
                MessageManager.Manager.AppendMessage(project.ID, InstantMessageCode.IMUpdateProject, project.Name);
            }
            return result;
        }

        public ErrorCode GetProjectList(Guid sessionID, long parentID, out List<TestNode> settingList)
        {
            List<TestNode> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // The helper's return value is ignored; the call reports NoError once the lambda
                // runs.
                DBTest.GetProjectItems(context, parentID, out found);
                return ErrorCode.NoError;
            });
            settingList = found;
            return result;
        }

        public ErrorCode SearchProject(Guid sessionID, SearchSetting setting, int startNo, int reqNum, out List<TestNode> projectList, out int totalNum)
        {
            List<TestNode> found = null;
            int total = 0;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // startNo and reqNum are passed through for paging. total is the count the helper
                // reports, or 0 if the lambda never runs.
                DBTest.SearchProjectItems(context, setting, startNo, reqNum, out found, out total);
                return ErrorCode.NoError;
            });
            projectList = found;
            totalNum = total;
            return result;
        }

        public ErrorCode FiledProject(Guid sessionID, long projectID)
        {
            return Execute(sessionID, PermissionType.ManageProject, (context, session) =>
            {
                TestNode node;
                // The record is loaded only to get its node reference id, which the filing helper
                // works on.
                if (!DBTest.GetItem(context, projectID, out node))
                {
                    return ErrorCode.NotExist;
                }
                // A failed filing is reported as FiledProjectFailed.
                return Result(DBTest.FiledProject(context, node.RefID), ErrorCode.FiledProjectFailed);
            });
        }

        #endregion

        #region Test records

        public ErrorCode GetTestList(Guid sessionID, long parentID, out List<TestNode> settingList)
        {
            List<TestNode> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                DBTest.GetTestItems(context, parentID, out found);
                return ErrorCode.NoError;
            });
            settingList = found;
            return result;
        }

        public ErrorCode GetAllTestList(Guid sessionID, long projectNodeId, out List<TestNode> settingList)
        {
            List<TestNode> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                DBTest.GetProjectAllTestItems(context, projectNodeId, out found);
                return ErrorCode.NoError;
            });
            settingList = found;
            return result;
        }

        /// <summary>
        /// Adds a project (Type Project) or a test
        /// </summary>
        public ErrorCode AddTest(Guid sessionID, TestSetting test, out long testID)
        {
            // The permission is chosen before Execute from the record's Type: ManageProject for
            // projects, and ManageTest for anything else, including a null test.
            bool isProject = test != null && test.Type == (long)NodeType.Project;
            long id = -1;
            ErrorCode result = Execute(sessionID, isProject ? PermissionType.ManageProject : PermissionType.ManageTest, (context, session) =>
            {
                // An owner id of zero or less is replaced with the caller's user id, so the
                // session's user becomes the owner when none is given.
                if (test.OwnerID <= 0)
                {
                    test.OwnerID = session.User.ID;
                }
                return Result(DBTest.Add(context, test, out id));
            });
            testID = id;
            if (result == ErrorCode.NoError)
            {
                // The message code also follows isProject, so projects and tests raise different
                // create messages.
                MessageManager.Manager.AppendMessage(id, isProject ? InstantMessageCode.IMCreateProject : InstantMessageCode.IMCreateTest, test.Name);
            }
            return result;
        }

        public ErrorCode UpdateTest(Guid sessionID, TestSetting test)
        {
            // UpdateTestSilently does the work; this method adds the IMUpdateTest message on
            // success.
            ErrorCode result = UpdateTestSilently(sessionID, test);
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(test.ID, InstantMessageCode.IMUpdateTest, test.Name);
            }
            return result;
        }

        /// <summary>
        /// Updates the test record without an instant message
        /// </summary>
        public ErrorCode UpdateTestSilently(Guid sessionID, TestSetting test)
        {
            ErrorCode result = Execute(sessionID, PermissionType.ManageTest, (context, session) =>
                Result(test != null && DBTest.Update(context, test)));
            if (result == ErrorCode.NoError)
            {
                // The test is marked modified even though no message is sent.
                GlobalDBContext.Context.SetTBTestModified(test.ID);
            }
            return result;
        }

        public ErrorCode DeleteTest(Guid sessionID, long testID)
        {
            return DeleteTestItem(sessionID, testID, PermissionType.ManageTest, ErrorCode.TestIsRunning, InstantMessageCode.IMDeleteTest);
        }

        /// <summary>
        /// Shared delete path: look up the record, refuse while the test is open, then delete with
        /// the data folder. The caller supplies the permission, the code for a stopped delete and
        /// the message code.
        /// </summary>
        private ErrorCode DeleteTestItem(Guid sessionID, long id, PermissionType permission, ErrorCode running, InstantMessageCode message)
        {
            TestNode node = null;
            ErrorCode result = Execute(sessionID, permission, (context, session) =>
            {
                if (!DBTest.GetItem(context, id, out node))
                {
                    return ErrorCode.NotExist;
                }
                // An open test returns TestIsOpen before anything is deleted.
                if (IsTestOpen(id))
                {
                    return ErrorCode.TestIsOpen;
                }
                // Finished maps to NoError, Stopped to the caller's running code (TestIsRunning or
                // TestIsRunningInProject), and any other result to DatabaseError.
                switch (DBTest.Delete(context, id, config.DataFolder))
                {
                    case DBDeleteResult.Finished:
                        return ErrorCode.NoError;
                    case DBDeleteResult.Stopped:
                        return running;
                    default:
                        return ErrorCode.DatabaseError;
                }
            });
            if (result == ErrorCode.NoError)
            {
                // node was loaded before the delete, so its name is still available for the
                // message even though the record is gone.
                GlobalDBContext.Context.SetTBTestModified(id);
                MessageManager.Manager.AppendMessage(id, message, node.Name);
            }
            return result;
        }

        public ErrorCode GetTestNode(Guid sessionID, long testID, out TestNode setting)
        {
            TestNode found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBTest.GetItem(context, testID, out found), ErrorCode.NotExist));
            setting = found;
            return result;
        }

        public ErrorCode SearchTest(Guid sessionID, SearchSetting setting, int startNo, int reqNum, out List<TestNode> testList, out int totalNum)
        {
            List<TestNode> found = null;
            int total = 0;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // Same paging contract as SearchProject, but over tests through
                // DBTest.SearchItems.
                DBTest.SearchItems(context, setting, startNo, reqNum, out found, out total);
                return ErrorCode.NoError;
            });
            testList = found;
            totalNum = total;
            return result;
        }

        public ErrorCode FiledTest(Guid sessionID, long testID)
        {
            return Execute(sessionID, PermissionType.ManageTest, (context, session) =>
            {
                TestNode node;
                if (!DBTest.GetItem(context, testID, out node))
                {
                    return ErrorCode.NotExist;
                }
                // Tests reuse FiledProjectFailed when filing fails.
                return Result(DBTest.FiledTest(context, node.RefID), ErrorCode.FiledProjectFailed);
            });
        }

        #endregion

        #region Conditions

        public void GetConditionList(Guid sessionID, out ObservableCollection<ConditionSetting> conditions)
        {
            ObservableCollection<ConditionSetting> found = null;
            // No error code is returned; conditions is null when the lambda does not run.
            Execute(sessionID, null, (context, session) =>
            {
                DBCondition.GetItems(context, out found);
                return ErrorCode.NoError;
            });
            conditions = found;
        }

        public ErrorCode AddCondition(Guid sessionID, ConditionSetting condition, out long addedID)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageCondition, (context, session) =>
                Result(condition != null && DBCondition.Add(context, condition, out id)));
            addedID = id;
            return result;
        }

        public ErrorCode UpdateCondition(Guid sessionID, ConditionSetting condition)
        {
            return Execute(sessionID, PermissionType.ManageCondition, (context, session) =>
                Result(condition != null && DBCondition.Update(context, condition), ErrorCode.NotExist));
        }

        public ErrorCode DeleteCondition(Guid sessionID, long conditionID)
        {
            return Execute(sessionID, PermissionType.ManageCondition, (context, session) =>
                Result(DBCondition.Delete(context, conditionID), ErrorCode.NotExist));
        }

        public ErrorCode GetCondition(Guid sessionID, long conditionID, out ConditionSetting condition)
        {
            ConditionSetting found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBCondition.GetItem(context, conditionID, out found), ErrorCode.NotExist));
            condition = found;
            return result;
        }

        #endregion

        #region Devices

        public ErrorCode GetSupportedModbusDevList(out ObservableCollection<ModbusDeviceInfo> devices)
        {
            // Works from the engine with no session check. devNum starts at 0 and is passed by
            // reference, and the returned array is wrapped in a new collection.
            ModbusDeviceInfo[] infos;
            int devNum = 0;
            engine.GetSupportedModbusDeviceList(out infos, ref devNum);
            devices = new ObservableCollection<ModbusDeviceInfo>(infos);
            return ErrorCode.NoError;
        }

        public void GetDeviceList(Guid sessionID, out ObservableCollection<DeviceSetting> devices)
        {
            ObservableCollection<DeviceSetting> found = null;
            Execute(sessionID, null, (context, session) =>
            {
                DBDevice.GetItems(context, out found);
                return ErrorCode.NoError;
            });
            devices = found;
        }

        public void GetSimpleDeviceList(Guid sessionID, out ObservableCollection<DeviceSetting> devices)
        {
            ObservableCollection<DeviceSetting> found = null;
            Execute(sessionID, null, (context, session) =>
            {
                // Same pattern as GetDeviceList, filled by DBDevice.GetSimpleItems instead.
                DBDevice.GetSimpleItems(context, out found);
                return ErrorCode.NoError;
            });
            devices = found;
        }

        public ErrorCode AddDevice(Guid sessionID, DeviceSetting device, out long addedID)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageDevice, (context, session) =>
            {
                // exceptId -1 means any existing device with this name counts as a clash.
                if (IsDeviceNameUsed(context, device.Name, -1))
                {
                    return ErrorCode.DeviceNameAlreadyExists;
                }
                return Result(DBDevice.Add(context, device, out id));
            });
            addedID = id;
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(id, InstantMessageCode.IMCreateDevice, device.Name);
            }
            return result;
        }

        public ErrorCode UpdateDevice(Guid sessionID, DeviceSetting device)
        {
            ErrorCode result = Execute(sessionID, PermissionType.ManageDevice, (context, session) =>
            {
                // The device's own id is excluded, so keeping its current name is not a clash.
                if (IsDeviceNameUsed(context, device.Name, device.ID))
                {
                    return ErrorCode.DeviceNameAlreadyExists;
                }
                return Result(DBDevice.Update(context, device), ErrorCode.NotExist);
            });
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(device.ID, InstantMessageCode.IMUpdateDevice, device.Name);
            }
            return result;
        }

        public ErrorCode UpdateDeviceInfo(Guid sessionID, DeviceSetting device)
        {
            ErrorCode result = Execute(sessionID, PermissionType.ManageDevice, (context, session) =>
                Result(DBDevice.UpdateInfo(context, device), ErrorCode.NotExist));
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(device.ID, InstantMessageCode.IMUpdateDevice, device.Name);
            }
            return result;
        }

        public ErrorCode DeleteDevice(Guid sessionID, long deviceID)
        {
            DeviceSetting device = null;
            ErrorCode result = Execute(sessionID, PermissionType.ManageDevice, (context, session) =>
            {
                // The device is loaded without its channels, only to confirm it exists and to keep
                // its name for the message.
                if (!DBDevice.GetItemWithoutChannels(context, deviceID, out device))
                {
                    return ErrorCode.NotExist;
                }
                // Any test listing the device blocks the delete. The full count table is rebuilt
                // from every test just for this check.
                if (CountDeviceReferences(context).ContainsKey(deviceID))
                {
                    return ErrorCode.DeviceIsInUse;
                }
                return Result(DBDevice.Delete(context, deviceID));
            });
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(deviceID, InstantMessageCode.IMDeleteDevice, device.Name);
            }
            return result;
        }

        public ErrorCode GetDevice(Guid sessionID, long deviceID, out DeviceSetting device)
        {
            DeviceSetting found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBDevice.GetItem(context, deviceID, out found), ErrorCode.NotExist));
            device = found;
            return result;
        }

        public ErrorCode CanSearchDevice(Guid sessionID, string devTypeName, out bool canSearch)
        {
            canSearch = false;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                // A temporary search object only answers whether the type can be searched, and
                // nothing is stored. Only a valid session is needed, with no permission.
                canSearch = new DeviceSearch(devTypeName).CanSearch();
            }
            return result;
        }

        /// <summary>
        /// Starts a search for devices of the type; GetSearchedDevices collects what it found
        /// </summary>
        public ErrorCode SearchDevices(Guid sessionID, string devTypeName)
        {
            Session session;
            // Starting a search needs ManageDevice, while collecting its results needs only a
            // session.
            ErrorCode result = CheckSession(sessionID, out session, PermissionType.ManageDevice);
            if (result == ErrorCode.NoError)
            {
                DeviceSearch search = new DeviceSearch(devTypeName);
                // A search that fails to start is not stored and gives CannotGetDeviceInfo.
                if (!search.StartSearch())
                {
                    return ErrorCode.CannotGetDeviceInfo;
                }
                lock (deviceSearches)
                {
                    // Indexer assignment replaces any earlier search for the same type name.
                    deviceSearches[devTypeName] = search;
                }
            }
            return result;
        }

        public ErrorCode GetSearchedDevices(Guid sessionID, string devTypeName, out List<DeviceBasicInfo> devices)
        {
            devices = null;
            Session session;
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                DeviceSearch search;
                lock (deviceSearches)
                {
                    // The entry is removed under the lock, so each search is handed to a single
                    // caller; a second call for the same type gets NotExist.
                    if (deviceSearches.TryGetValue(devTypeName, out search))
                    {
                        deviceSearches.Remove(devTypeName);
                    }
                }
                if (search == null)
                {
                    return ErrorCode.NotExist;
                }
                // StopSearch runs outside the lock, so other requests can use the dictionary
                // meanwhile. devices stays null when the session check fails or no search is
                // found.
                search.StopSearch(out devices);
            }
            return result;
        }

        /// <summary>
        /// For each device used by tests, the number of those tests
        /// </summary>
        public ErrorCode GetDeviceRefNumList(Guid sessionID, out Dictionary<long, int> refNumList)
        {
            Dictionary<long, int> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // Rebuilt from every test on each request.
                found = CountDeviceReferences(context);
                return ErrorCode.NoError;
            });
            refNumList = found;
            return result;
        }

        /// <summary>
        /// For each channel of the device that tests use, the number of those tests
        /// </summary>
        public ErrorCode GetChannelRefNumList(Guid sessionID, long deviceID, out Dictionary<long, int> refNumList)
        {
            Dictionary<long, int> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // The ids of every channel of this device are collected first, so the count keeps
                // only test channels that belong to it.
                HashSet<long> channels = new HashSet<long>(context.TBChannel.Where(c => c.deviceId == deviceID).Select(c => c.id).ToList());
                found = CountChannelReferences(context, ch => channels.Contains(ch.DevChID));
                return ErrorCode.NoError;
            });
            refNumList = found;
            return result;
        }

        private static bool IsDeviceNameUsed(ConfigdataEntities context, string name, long exceptId)
        {
            // Device names are stored on the joined node row, so the comparison is made there.
            // exceptId skips one device id; -1 skips none.
            return (from d in context.TBDevice
                    join n in context.TBNode on d.nodeId equals n.id
                    where n.name == name && d.id != exceptId
                    select d.id).Any();
        }

        private static Dictionary<long, int> CountDeviceReferences(ConfigdataEntities context)
        {
            Dictionary<long, int> counts = new Dictionary<long, int>();
            // Every test's DeviceIDs value is read and parsed through a temporary TestSetting's
            // GetDeviceIdList.
            foreach (string ids in context.TBTest.Select(t => t.DeviceIDs).ToList())
            {
                TestSetting setting = new TestSetting() { DeviceIDs = ids };
                // Distinct makes each test count once per device: two tests whose lists are [4, 4,
                // 9] and [4] give {4: 2, 9: 1}.
                foreach (long id in setting.GetDeviceIdList().Distinct())
                {
                    counts[id] = counts.ContainsKey(id) ? counts[id] + 1 : 1;
                }
            }
            return counts;
        }

        /// <summary>
        /// Counts, per channel id, the tests whose channels (TestSetting.Groups) hold a matching one
        /// </summary>
        private static Dictionary<long, int> CountChannelReferences(ConfigdataEntities context, Func<TestChannelSetting, bool> match)
        {
            Dictionary<long, int> counts = new Dictionary<long, int>();
            // Each test is loaded in full by id so its channel groups are available. Tests that
            // fail to load or have null Groups are skipped.
            foreach (long testID in context.TBTest.Select(t => t.id).ToList())
            {
                TestSetting setting;
                if (DBTest.GetItem(context, testID, out setting) && setting.Groups != null)
                {
                    // The channels of all groups are flattened, filtered by match and deduplicated
                    // per test. For example, test A with channel 5 in two groups plus channel 7,
                    // and test B with channel 5, give {5: 2, 7: 1}.
                    foreach (long id in setting.Groups.SelectMany(g => g.Channels).Where(match).Select(c => c.DevChID).Distinct())
                    {
                        counts[id] = counts.ContainsKey(id) ? counts[id] + 1 : 1;
                    }
                }
            }
            return counts;
        }

        #endregion

        #region Benches

        public void GetBenchList(Guid sessionID, out ObservableCollection<BenchSetting> benchs)
        {
            ObservableCollection<BenchSetting> found = null;
            // No error code; benchs is null when the lambda does not run.
            Execute(sessionID, null, (context, session) =>
            {
                DBBench.GetItems(context, out found);
                return ErrorCode.NoError;
            });
            benchs = found;
        }

        public ErrorCode AddBench(Guid sessionID, BenchSetting bench, out long addedID)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageBench, (context, session) =>
                Result(bench != null && DBBench.Add(context, bench, out id)));
            addedID = id;
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(id, InstantMessageCode.IMCreateBench, bench.Name);
            }
            return result;
        }

        public ErrorCode UpdateBench(Guid sessionID, BenchSetting bench)
        {
            ErrorCode result = Execute(sessionID, PermissionType.ManageBench, (context, session) =>
                Result(bench != null && DBBench.Update(context, bench), ErrorCode.NotExist));
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(bench.ID, InstantMessageCode.IMUpdateBench, bench.Name);
            }
            return result;
        }

        public ErrorCode DeleteBench(Guid sessionID, long benchID)
        {
            BenchSetting bench = null;
            ErrorCode result = Execute(sessionID, PermissionType.ManageBench, (context, session) =>
            {
                // The bench is read first so its name is still at hand for the delete message.
                if (!DBBench.GetItem(context, benchID, out bench))
                {
                    return ErrorCode.NotExist;
                }
                return Result(DBBench.Delete(context, benchID));
            });
            if (result == ErrorCode.NoError)
            {
                MessageManager.Manager.AppendMessage(benchID, InstantMessageCode.IMDeleteBench, bench.Name);
            }
            return result;
        }

        public ErrorCode GetBench(Guid sessionID, long benchID, out BenchSetting bench)
        {
            BenchSetting found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
                Result(DBBench.GetItem(context, benchID, out found), ErrorCode.NotExist));
            bench = found;
            return result;
        }

        /// <summary>
        /// For each terminal of the bench whose channel tests use, the number of those tests
        /// </summary>
        public ErrorCode GetTerminalRefNumList(Guid sessionID, long benchID, out Dictionary<long, int> refNumList)
        {
            Dictionary<long, int> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // The bench's terminals are loaded once, and their channel ids form the filter for
                // the test count.
                List<TBTerminal> terminals = context.TBTerminal.Where(t => t.benchId == benchID).ToList();
                HashSet<long> channels = new HashSet<long>(terminals.Select(t => t.chId));
                Dictionary<long, int> byChannel = CountChannelReferences(context, ch => channels.Contains(ch.DevChID));
                // Counts are moved from channel id to terminal id, and terminals whose channel no
                // test uses are left out. For example, terminal 10 on channel 5, used by 2 tests,
                // gives {10: 2}.
                found = terminals.Where(t => byChannel.ContainsKey(t.chId)).ToDictionary(t => t.id, t => byChannel[t.chId]);
                return ErrorCode.NoError;
            });
            refNumList = found;
            return result;
        }

        #endregion

        #region Users, roles and permits

        public ErrorCode AddSysPermit(Guid sessionID, Permit permit)
        {
            long id;
            // The new permit's id is not returned, and a null permit fails before the helper.
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
                Result(permit != null && DBPermit.Add(context, permit, out id)));
        }

        public ErrorCode AddUser(Guid sessionID, User user, out long addedUserId)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                // Any existing user with the same name gives UserNameAlreadyExists before anything
                // is added.
                if (DBUser.Exists(context, user.Name))
                {
                    return ErrorCode.UserNameAlreadyExists;
                }
                return Result(DBUser.Add(context, user, out id));
            });
            addedUserId = id;
            return result;
        }

        /// <summary>
        /// Takes the user's names, e-mail and roles; the password is changed by ChangePassword
        /// </summary>
        public ErrorCode UpdateUser(Guid sessionID, User user)
        {
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                // The user's own id is excluded, so keeping the same name is allowed.
                if (DBUser.Exists(context, user.Name, user.ID))
                {
                    return ErrorCode.UserNameAlreadyExists;
                }
                return Result(DBUser.Update(context, user), ErrorCode.NotExist);
            });
        }

        /// <summary>
        /// Sets user.Password (the hash the client sends) as the user's password. Users change
        /// their own; another user's needs the permission to manage permissions.
        /// </summary>
        public ErrorCode ChangePassword(Guid sessionID, User user)
        {
            return Execute(sessionID, null, (context, session) =>
            {
                // Execute runs with no permission, so the rule is applied here. A user may change
                // their own password, but a different user id requires ManagePermission; otherwise
                // the result is NotPermit.
                if (user.ID != session.User.ID && !session.User.IsPermitted(PermissionType.ManagePermission))
                {
                    return ErrorCode.NotPermit;
                }
                return Result(DBUser.ChangePassword(context, user.ID, user.Password), ErrorCode.NotExist);
            });
        }

        public ErrorCode DeleteUser(Guid sessionID, long userId)
        {
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                // Callers cannot delete themselves or any user who currently has a session; both
                // cases give UserIsLogin.
                if (userId == session.User.ID || sessions.GetAll().Any(s => s.User.ID == userId))
                {
                    return ErrorCode.UserIsLogin;
                }
                return Result(DBUser.Delete(context, userId), ErrorCode.NotExist);
            });
        }

        /// <summary>
        /// The users with their roles; passwords are not sent
        /// </summary>
        public ErrorCode GetUserList(Guid sessionID, out ObservableCollection<User> users)
        {
            ObservableCollection<User> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                found = new ObservableCollection<User>(DBUser.GetItems(context));
                foreach (User user in found)
                {
                    // Each password is replaced with an empty array before the list is returned.
                    user.Password = new byte[0];
                }
                return ErrorCode.NoError;
            });
            users = found;
            return result;
        }

        /// <summary>
        /// The permits of the user's roles; every permit for an administrator
        /// </summary>
        public ErrorCode GetUserPermission(Guid sessionID, string userName, out ObservableCollection<Permit> permissions)
        {
            ObservableCollection<Permit> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                User user = DBUser.GetItem(context, userName);
                if (user == null)
                {
                    return ErrorCode.NotExist;
                }
                // Administrators get the full permit table; other users get the permits of all
                // their roles, which can repeat.
                IEnumerable<Permit> permits = user.IsAdmin ? DBPermit.GetItems(context) : user.Roles.SelectMany(r => r.Permissions);
                // Duplicates are dropped by permit id, keeping the first. For example, roles
                // granting permits {1, 3} and {3, 4} yield 1, 3 and 4.
                found = new ObservableCollection<Permit>(permits.GroupBy(p => p.id).Select(g => g.First()));
                return ErrorCode.NoError;
            });
            permissions = found;
            return result;
        }

        public ErrorCode AddRole(Guid sessionID, Role role, out long addedRoleId)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                if (DBRole.Exists(context, role.Name))
                {
                    // Same name clash rule as for users, reported as RoleNameAlreadyExists.
                    return ErrorCode.RoleNameAlreadyExists;
                }
                return Result(DBRole.Add(context, role, out id));
            });
            addedRoleId = id;
            return result;
        }

        public ErrorCode UpdateRole(Guid sessionID, Role role)
        {
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
            {
                // The role's own id is excluded, so renaming a role to its current name is
                // allowed.
                if (DBRole.Exists(context, role.Name, role.ID))
                {
                    return ErrorCode.RoleNameAlreadyExists;
                }
                return Result(DBRole.Update(context, role), ErrorCode.NotExist);
            });
        }

        public ErrorCode DeleteRole(Guid sessionID, long roleId)
        {
            return Execute(sessionID, PermissionType.ManagePermission, (context, session) =>
                Result(DBRole.Delete(context, roleId), ErrorCode.NotExist));
        }

        public ErrorCode GetRoleList(Guid sessionID, out ObservableCollection<Role> roles, long lcid = 0x0804)
        {
            ObservableCollection<Role> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // lcid is passed to the helper; GetRolePermission calls GetItems without it.
                found = new ObservableCollection<Role>(DBRole.GetItems(context, lcid));
                return ErrorCode.NoError;
            });
            roles = found;
            return result;
        }

        public ErrorCode GetRolePermission(Guid sessionID, string roleName, out ObservableCollection<Permit> permissions)
        {
            ObservableCollection<Permit> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // All roles are fetched and matched by exact name in memory, and the first match
                // is used.
                Role role = DBRole.GetItems(context).FirstOrDefault(r => r.Name == roleName);
                if (role == null)
                {
                    return ErrorCode.NotExist;
                }
                // Permits are taken from the role as it is stored, without deduplication.
                found = new ObservableCollection<Permit>(role.Permissions);
                return ErrorCode.NoError;
            });
            permissions = found;
            return result;
        }

        public ErrorCode GetPermissionList(Guid sessionID, out ObservableCollection<Permit> permissions)
        {
            ObservableCollection<Permit> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                found = new ObservableCollection<Permit>(DBPermit.GetItems(context));
                return ErrorCode.NoError;
            });
            permissions = found;
            return result;
        }

        /// <summary>
        /// NoError when the user of that name and password has the permission; LoginFailed for a
        /// wrong name or password, NotPermit without the permission.
        /// </summary>
        public ErrorCode CheckUserPermit(Guid sessionID, string userName, byte[] password, PermissionType permit)
        {
            return Execute(sessionID, null, (context, session) =>
            {
                User user = null;
                // Authenticates the named user, who need not be the session's user. A wrong name
                // or password gives LoginFailed before any permission is checked.
                if (!PermissionManager.Authenticate(context, userName, password, ref user))
                {
                    return ErrorCode.LoginFailed;
                }
                return user.IsPermitted(permit) ? ErrorCode.NoError : ErrorCode.NotPermit;
            });
        }

        #endregion
    }
}
