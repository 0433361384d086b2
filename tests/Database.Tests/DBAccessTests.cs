/*
 * Exercises the configuration database helpers against a fresh database file in a per-test
 * temporary folder. DBInitializer seeds it, DBTest adds, finds, files, recovers and deletes tests,
 * and DBDevice stores devices with their channels. Each test gets its own context from the
 * constructor, and Dispose closes the context and deletes the whole folder, so no state carries
 * between tests. Nodes link to parents through ParentID, and a filed test shows as a node whose
 * parent has turned negative.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using Xunit;

namespace Database.Tests
{
    public class DBAccessTests : IDisposable
    {
        /// <summary>
        /// A GUID suffix gives each test instance its own folder, so tests running side by side
        /// don't share a database.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DBAccessTests_" + Guid.NewGuid().ToString("N"));
        private readonly ConfigdataEntities context;

        public DBAccessTests()
        {
            Directory.CreateDirectory(folder);
            context = new ConfigdataEntities(Path.Combine(folder, "Configdata.db"));
            // EnsureCreated returns true when it builds the database; a second call returns false,
            // as the first test checks.
            Assert.True(DBInitializer.EnsureCreated(context, "admin", "secret"));
        }

        public void Dispose()
        {
            // The context is disposed before the folder is deleted, because the database file lies
            // inside it.
            context.Dispose();
            Directory.Delete(folder, true);
        }

        private TestSetting NewTest(string name, NodeType type, long parentID, NodeType parentType)
        {
            // Tests start one hour in the past with status Created; parentID and parentType place
            // them under a root folder or a project.
            return new TestSetting()
            {
                Name = name,
                Type = (long)type,
                ParentID = parentID,
                ParentType = (long)parentType,
                Ext05 = "P|T",
                Tester = "tester",
                StartTime = DateTime.Now.AddHours(-1),
                Status = TestRunStatus.Created,
            };
        }

        [Fact]
        public void NewDatabaseHasRootFoldersAndTheAdministrator()
        {
            // Only root folders have parentId 0, one for each entry in RootFolders.
            Assert.Equal(DBInitializer.RootFolders.Length, context.TBNode.Count(n => n.parentId == 0));
            TBUser admin = Assert.Single(context.TBUser.ToList());
            Assert.True(admin.IsSuperAdmin);
            Node node = new Node();
            Assert.True(DBNode.GetItem(context, admin.nodeId, node));
            Assert.Equal("admin", node.Name);
            Assert.False(DBInitializer.EnsureCreated(context, "admin", "secret"));
        }

        [Fact]
        public void TestIsAddedFoundFiledRecoveredAndDeletedWithItsDataFolder()
        {
            long projectID, testID;
            // The root folder's ID is the NodeType value itself, so ProjectFolder serves as both
            // parent ID and parent type.
            TestSetting project = NewTest("Project A", NodeType.Project, (long)NodeType.ProjectFolder, NodeType.ProjectFolder);
            Assert.True(DBTest.Add(context, project, out projectID));
            // Add fills project.RefID with the project's node ID, which then becomes the test's
            // parent.
            TestSetting test = NewTest("Test A", NodeType.Test, project.RefID, NodeType.Project);
            Assert.True(DBTest.Add(context, test, out testID));

            TestNode node;
            Assert.True(DBTest.GetItem(context, testID, out node));
            Assert.Equal("Test A", node.Name);
            Assert.Equal(project.RefID, node.ParentID);

            DateTime end = DateTime.Now.AddDays(-2);
            Assert.True(DBTest.UpdateTestStatus(context, testID, TestRunStatus.Finished, test.StartTime, end));
            TestRunStatus status;
            // Reading the status back confirms that UpdateTestStatus stored Finished.
            Assert.True(DBTest.GetTestStatus(context, testID, out status));
            Assert.Equal(TestRunStatus.Finished, status);

            List<TestNode> found;
            int total;
            // Only "Test A" has "Test" in its name among tests started within the last three days,
            // so page 0 of size 10 holds one row, with its ID.
            var search = new SearchSetting() { TestName = "Test", DeviceID = -1, StartTime = DateTime.Now.AddDays(-3) };
            DBTest.SearchItems(context, search, 0, 10, out found, out total);
            Assert.Equal(1, total);
            Assert.Equal(testID, Assert.Single(found).ID);

            // Filing negates the test node's parent, giving -project.RefID; RecoverTest restores
            // the positive parent and returns it.
            Assert.True(DBTest.FiledTest(context, test.RefID));
            Assert.True(DBTest.GetItem(context, testID, out node));
            Assert.Equal(-project.RefID, node.ParentID);
            long parentID;
            Assert.True(DBTest.RecoverTest(context, test.RefID, out parentID));
            Assert.Equal(project.RefID, parentID);

            // The overload taking 1 and an empty list also files this finished test, as the
            // negative parent shows.
            Assert.True(DBTest.FiledTest(context, 1, new List<string>()));
            Assert.True(DBTest.GetItem(context, testID, out node));
            Assert.Equal(-project.RefID, node.ParentID);
            Assert.True(DBTest.RecoverTest(context, test.RefID, out parentID));

            TestSetting stored;
            Assert.True(DBTest.GetItem(context, testID, out stored));
            // The data folder is the root folder joined with the stored test's relative path;
            // Delete with the same root removes that folder and its file along with the database
            // rows.
            string dataPath = folder + "\\" + stored.MakeRelativeFilePath();
            Directory.CreateDirectory(dataPath);
            File.WriteAllText(Path.Combine(dataPath, "TrendDataFile.ptf"), "data");
            Assert.Equal(DBDeleteResult.Finished, DBTest.Delete(context, testID, folder));
            Assert.False(Directory.Exists(dataPath));
            Assert.False(DBTest.GetItem(context, testID, out node));
            // Both the test row and its node row are gone.
            Assert.False(context.TBNode.Any(n => n.id == test.RefID));
        }

        [Fact]
        public void RunningTestIsNotDeleted()
        {
            long testID;
            TestSetting test = NewTest("Test B", NodeType.Test, (long)NodeType.ProjectFolder, NodeType.ProjectFolder);
            // A running test is refused: Delete returns Stopped and the test can still be found.
            test.Status = TestRunStatus.Running;
            Assert.True(DBTest.Add(context, test, out testID));
            Assert.Equal(DBDeleteResult.Stopped, DBTest.Delete(context, testID, folder));
            TestNode node;
            Assert.True(DBTest.GetItem(context, testID, out node));
        }

        [Fact]
        public void RecoveringATestThatIsNotFiledLeavesItsProjectLive()
        {
            long projectID, testID;
            TestSetting project = NewTest("Project C", NodeType.Project, (long)NodeType.ProjectFolder, NodeType.ProjectFolder);
            Assert.True(DBTest.Add(context, project, out projectID));
            TestSetting test = NewTest("Test C", NodeType.Test, project.RefID, NodeType.Project);
            Assert.True(DBTest.Add(context, test, out testID));

            long parentID;
            // RecoverTest on a test that was never filed returns false and leaves the project's
            // parentId positive, so the project stays live.
            Assert.False(DBTest.RecoverTest(context, test.RefID, out parentID));
            Assert.True(context.TBNode.Single(n => n.id == project.RefID).parentId > 0);
        }

        private static DeviceChannelSetting Channel(int no, string tag)
        {
            return new DeviceChannelSetting() { Channel = new ChannelInfo() { no = no, tagNo = tag, unit = "V", decimalPoint = 2 } };
        }

        [Fact]
        public void DeviceWithChannelsIsInsertedUpdatedReadAndDeleted()
        {
            // The parent is again a NodeType value; Guid and Password are read back later to show
            // they were stored.
            var device = new DeviceSetting()
            {
                Name = "Logger",
                Type = (long)NodeType.Device,
                ParentID = (long)NodeType.DeviceFolder,
                Guid = Guid.NewGuid(),
                Password = "pw",
                Channels = new ObservableCollection<DeviceChannelSetting>() { Channel(1, "U1"), Channel(2, "U2") },
            };
            long deviceID;
            Assert.True(DBDevice.Add(context, device, out deviceID));
            // Update finds the device by ID, so the ID from Add is set before updating.
            device.ID = deviceID;

            device.Comment = "moved";
            // The new list drops channel 1, renames channel 2 to U2b and adds channel 3; the
            // read-back shows the stored channels replaced by this list, in its order.
            device.Channels = new ObservableCollection<DeviceChannelSetting>() { Channel(2, "U2b"), Channel(3, "U3") };
            Assert.True(DBDevice.Update(context, device));

            DeviceSetting read;
            Assert.True(DBDevice.GetItem(context, deviceID, out read));
            Assert.Equal("Logger", read.Name);
            Assert.Equal("moved", read.Comment);
            Assert.Equal("pw", read.Password);
            Assert.Equal(device.Guid, read.Guid);
            Assert.Equal(new[] { "U2b", "U3" }, read.Channels.Select(c => c.Channel.tagNo));
            // The two decimal places given by Channel survive the update.
            Assert.Equal(2, read.Channels[0].Channel.decimalPoint);

            // Delete removes the device, every channel row with its deviceId and its node, found
            // by RefID.
            Assert.True(DBDevice.Delete(context, deviceID));
            Assert.False(DBDevice.GetItem(context, deviceID, out read));
            Assert.False(context.TBChannel.Any(c => c.deviceId == deviceID));
            Assert.False(context.TBNode.Any(n => n.id == device.RefID));
        }
    }
}
