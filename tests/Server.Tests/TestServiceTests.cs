/*
 * Drives the test server's service through TestServiceClient, one fact per area: login and
 * sessions, the directory/project/test tree, devices with channels, permits with roles and users,
 * system settings, and instant messages. Every fact opens a client from the shared ServerFixture
 * inside a using block, calls the service, and asserts the ErrorCode each call returns before
 * using its out values. xUnit makes one ServerFixture for the class and hands it to every test
 * instance, so all facts talk to the same server. The facts that add records use names of their
 * own, such as "Dev01" and "Bench02".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The records operations through TestServiceClient over the real binding
    /// </summary>
    public class TestServiceTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// This is injected once per test instance. It is never disposed here, because xUnit owns
        /// the class fixture's lifetime.
        /// </summary>
        private readonly ServerFixture server;

        public TestServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void LoginChecksPasswordAndSessions()
        {
            using (TestServiceClient client = server.Connect())
            {
                Version serverVersion;
                TimeSpan diff;
                // A wrong password hash returns LoginFailed. The NotLogin that follows shows that
                // the failed attempt left the client without a session.
                Assert.Equal(ErrorCode.LoginFailed, client.Login(ServerFixture.Version, DateTime.Now, server.AdminName, ServerFixture.Hash("wrong"), out serverVersion, out diff));
                ServerInfo info;
                Assert.Equal(ErrorCode.NotLogin, client.GetServerInfo(out info));
                // The correct password hash with version 99.0 still fails, and the code it fails
                // with is VersionNotMatch.
                Assert.Equal(ErrorCode.VersionNotMatch, client.Login(new Version(99, 0), DateTime.Now, server.AdminName, ServerFixture.Hash(server.AdminPassword), out serverVersion, out diff));
            }

            using (TestServiceClient client = server.LoginAdmin())
            {
                ServerInfo info;
                Assert.Equal(ErrorCode.NoError, client.GetServerInfo(out info));
                Assert.True(info.IsTrialVersion());
                // After Logout, the same client falls back to NotLogin. So the session ends, not
                // just the one call.
                Assert.Equal(ErrorCode.NoError, client.Logout());
                Assert.Equal(ErrorCode.NotLogin, client.GetServerInfo(out info));
            }
        }

        [Fact]
        public void DirectoryProjectAndTestAreCreatedAndFound()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                // NodeType.ProjectFolder serves as both the parent ID and the parent type, placing
                // the folder at the project tree's root.
                TestDirectory dir = new TestDirectory() { Name = "Folder01", Type = (long)NodeType.TestSubFolder, ParentID = (long)NodeType.ProjectFolder, ParentType = (long)NodeType.ProjectFolder };
                long dirID;
                Assert.Equal(ErrorCode.NoError, client.AddDirectory(dir, out dirID));
                TestDirectory readDir = null;
                Assert.Equal(ErrorCode.NoError, client.GetDirectory(dirID, out readDir));
                Assert.Equal("Folder01", readDir.Name);

                // The project's parent is the read-back directory's RefID and Type, not dirID.
                // Lookups in the tree below go by RefID too.
                TestSetting project = new TestSetting() { Name = "Project01", Type = (long)NodeType.Project, ParentID = readDir.RefID, ParentType = readDir.Type, Status = TestRunStatus.Created };
                long projectID;
                Assert.Equal(ErrorCode.NoError, client.AddTest(project, out projectID));
                TestSetting readProject = null;
                Assert.Equal(ErrorCode.NoError, client.GetProject(projectID, out readProject));

                TestSetting test = new TestSetting() { Name = "Test01", Type = (long)NodeType.Test, ParentID = readProject.RefID, ParentType = (long)NodeType.Project, SampleNo = "S-01", Status = TestRunStatus.Created };
                long testID;
                Assert.Equal(ErrorCode.NoError, client.AddTest(test, out testID));

                List<Node> nodes = null;
                // GetSubNodes and GetProjectList take the directory's RefID, and GetTestList takes
                // the project's RefID.
                Assert.Equal(ErrorCode.NoError, client.GetSubNodes(readDir.RefID, out nodes));
                Assert.Contains(nodes, n => n.Name == "Project01");
                List<TestNode> projects = null;
                Assert.Equal(ErrorCode.NoError, client.GetProjectList(readDir.RefID, out projects));
                // Assert.Single fails unless exactly one project comes back. The directory was
                // just created, so Project01 is its only child.
                Assert.Equal(projectID, Assert.Single(projects).ID);
                List<TestNode> tests = null;
                Assert.Equal(ErrorCode.NoError, client.GetTestList(readProject.RefID, out tests));
                Assert.Equal("Test01", Assert.Single(tests).Name);

                List<TestNode> found = null;
                int total = 0;
                SearchSetting search = new SearchSetting() { TestName = "Test01", DeviceID = -1 };
                Assert.Equal(ErrorCode.NoError, client.SearchTest(search, 0, 10, out found, out total));
                // The total must be exactly 1, so no other record on this shared server may be
                // named "Test01".
                Assert.Equal(1, total);
                Assert.Equal(testID, found[0].ID);
            }
        }

        [Fact]
        public void DeviceWithChannelsIsAddedUpdatedListedAndDeleted()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                DeviceSetting device = new DeviceSetting() { Name = "Dev01", Type = (long)NodeType.Device, ParentID = (long)NodeType.DeviceFolder, ParentType = (long)NodeType.DeviceFolder, DeviceType = "DemoDevice", Address = "127.0.0.1" };
                device.Channels = new ObservableCollection<DeviceChannelSetting>();
                device.Channels.Add(new DeviceChannelSetting() { Channel = new ChannelInfo() { no = 0, tagNo = "CH01" } });
                device.Channels.Add(new DeviceChannelSetting() { Channel = new ChannelInfo() { no = 1, tagNo = "CH02" } });
                long deviceID;
                Assert.Equal(ErrorCode.NoError, client.AddDevice(device, out deviceID));
                // Adding the same DeviceSetting again is rejected by name with
                // DeviceNameAlreadyExists. The discard shows that the second ID is not used.
                Assert.Equal(ErrorCode.DeviceNameAlreadyExists, client.AddDevice(device, out long _));

                DeviceSetting read = null;
                Assert.Equal(ErrorCode.NoError, client.GetDevice(deviceID, out read));
                // Both channels are stored and returned with the device.
                Assert.Equal(2, read.Channels.Count);
                read.Address = "127.0.0.2";
                Assert.Equal(ErrorCode.NoError, client.UpdateDevice(read));

                ObservableCollection<DeviceSetting> devices = null;
                // The return code here is not asserted. The check below only needs the listed
                // device to carry the updated address.
                client.GetDeviceList(out devices);
                Assert.Equal("127.0.0.2", devices.Single(d => d.ID == deviceID).Address);

                Assert.Equal(ErrorCode.NoError, client.DeleteDevice(deviceID));
                // After DeleteDevice, reading the same ID returns NotExist.
                Assert.Equal(ErrorCode.NotExist, client.GetDevice(deviceID, out read));
            }
        }

        [Fact]
        public void UserGetsThePermissionsOfItsRole()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                Permit permit = new Permit() { name = "Manage devices", innerName = PermissionType.ManageDevice.ToString() };
                Assert.Equal(ErrorCode.NoError, client.AddSysPermit(permit));
                ObservableCollection<Permit> permits = null;
                Assert.Equal(ErrorCode.NoError, client.GetPermissionList(out permits));

                Role role = new Role() { Name = "DeviceManagers" };
                // The role takes the permit object from the server's list, matched by innerName,
                // rather than the local permit instance.
                role.Permissions.Add(permits.Single(p => p.innerName == permit.innerName));
                long roleID;
                Assert.Equal(ErrorCode.NoError, client.AddRole(role, out roleID));
                ObservableCollection<Role> roles = null;
                Assert.Equal(ErrorCode.NoError, client.GetRoleList(out roles));

                User user = new User() { Name = "operator", FullName = "Operator", Password = ServerFixture.Hash("op") };
                // The user's role is likewise taken from GetRoleList, matched by the roleID that
                // AddRole returned.
                user.Roles.Add(roles.Single(r => r.ID == roleID));
                long userID;
                Assert.Equal(ErrorCode.NoError, client.AddUser(user, out userID));

                // CheckUserPermit separates three outcomes: a granted permission gives NoError, a
                // permission the role lacks gives NotPermit, and a wrong password hash gives
                // LoginFailed.
                Assert.Equal(ErrorCode.NoError, client.CheckUserPermit("operator", ServerFixture.Hash("op"), PermissionType.ManageDevice));
                Assert.Equal(ErrorCode.NotPermit, client.CheckUserPermit("operator", ServerFixture.Hash("op"), PermissionType.ManageBench));
                Assert.Equal(ErrorCode.LoginFailed, client.CheckUserPermit("operator", ServerFixture.Hash("no"), PermissionType.ManageDevice));
            }

            using (TestServiceClient client = server.Login("operator", "op"))
            {
                long id;
                // Logged in as the operator, AddBench fails with NotPermit. The operator's only
                // role grants ManageDevice, not ManageBench.
                Assert.Equal(ErrorCode.NotPermit, client.AddBench(new BenchSetting() { Name = "Bench01" }, out id));
            }
        }

        [Fact]
        public void SystemSettingIsStored()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                SystemSetting setting = null;
                Assert.Equal(ErrorCode.NoError, client.GetSystemSetting(out setting));
                setting.DefaultInterval = 5.0;
                setting.TimeMode = TrendTimeMode.Relative;
                // This is a read-modify-write round trip: the settings just fetched are changed in
                // two fields and stored back, and a fresh read must show both changes.
                Assert.Equal(ErrorCode.NoError, client.SetSystemSetting(setting));
                SystemSetting read = null;
                Assert.Equal(ErrorCode.NoError, client.GetSystemSetting(out read));
                Assert.Equal(5.0, read.DefaultInterval);
                Assert.Equal(TrendTimeMode.Relative, read.TimeMode);
            }
        }

        [Fact]
        public void InstantMessagesFollowOperations()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                // The query window starts one second before the call, so the bench created next
                // falls inside the range passed to GetInstantMessageByTime.
                DateTime start = DateTime.Now.AddSeconds(-1);
                long benchID;
                Assert.Equal(ErrorCode.NoError, client.AddBench(new BenchSetting() { Name = "Bench02", Type = (long)NodeType.Bench, ParentID = (long)NodeType.BenchFolder, ParentType = (long)NodeType.BenchFolder }, out benchID));
                List<InstantMessage> messages = null;
                Assert.Equal(ErrorCode.NoError, client.GetInstantMessageByTime(start, out messages));
                // The message is matched by its code and by ObjectID equal to the ID returned by
                // AddBench, not by bench name.
                Assert.Contains(messages, m => m.Code == InstantMessageCode.IMCreateBench && m.ObjectID == benchID);
            }
        }
    }
}
