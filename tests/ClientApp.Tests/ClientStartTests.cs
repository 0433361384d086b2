/*
 * Exercises the client's login path against a live server that the xUnit class fixture shares with
 * every test in the class. An admin client seeds devices, conditions, settings and users. A
 * ClientSession then logs in, a ServerDataModel loads what the server holds, and later calls
 * through TestServiceExecutor go over that session. Because the fixture is shared, data one test
 * adds stays for the others, so the counts asserted here hold only while no other test adds
 * devices or conditions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelviRix.DAQTest;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Panel;
using MelviRix.TestServer;
using Newtonsoft.Json.Linq;
using Server.Tests;
using Xunit;

namespace ClientApp.Tests
{
    /// <summary>
    /// The client's start without its windows (ClientSession and ServerDataModel, as the login
    /// dialog runs them) against the started server.
    /// </summary>
    public class ClientStartTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ClientStartTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each call opens a new session, not yet logged in, against the service and file endpoints
        /// of the fixture.
        /// </summary>
        private ClientSession Session()
        {
            return new ClientSession(server.Uri, server.FileUri);
        }

        [Fact]
        public void LoginLoadsWhatTheServerHoldsAndLogoutEndsTheSession()
        {
            // Only the simulator's device type is expected in OsciloscopeDeviceList, while the
            // custom device shows up only in DeviceList.
            DeviceSetting scope = new DeviceSetting() { Name = "Scope01", DeviceType = ((int)DeviceHelper.DeviceType.OsciSimulator).ToString(), Address = "127.0.0.1" };
            DeviceSetting logger = new DeviceSetting() { Name = "Logger01", DeviceType = ((int)DeviceHelper.DeviceType.CustomDev).ToString(), Address = "127.0.0.1" };
            // The admin client is disposed before the session logs in, so Load has to fetch the
            // seeded data from the server.
            using (TestServiceClient client = server.LoginAdmin())
            {
                Assert.Equal(ErrorCode.NoError, client.AddDevice(scope, out long _));
                Assert.Equal(ErrorCode.NoError, client.AddDevice(logger, out long _));
                Assert.Equal(ErrorCode.NoError, client.AddCondition(new ConditionSetting() { Name = "Cond01", Type = ConditionType.TimeSpecified }, out long _));
            }

            ClientSession session = Session();
            Assert.Equal(ErrorCode.NoError, session.Login(server.AdminName, server.AdminPassword));
            Assert.True(session.ServerInfo.IsTrialVersion());
            ServerDataModel model = new ServerDataModel(session);
            Assert.Equal(ErrorCode.NoError, model.Load());

            Assert.Equal(server.AdminName, model.CurrentUser.Name);
            Assert.Contains(model.UserList, u => u.Name == server.AdminName);
            // Sorted before comparing, because the order of DeviceList is not asserted.
            Assert.Equal(new[] { "Logger01", "Scope01" }, model.DeviceList.Select(d => d.Name).OrderBy(n => n));
            Assert.Equal("Scope01", Assert.Single(model.OsciloscopeDeviceList).Name);
            Assert.Equal("Cond01", Assert.Single(model.ConditionList).Name);
            Assert.Equal(Path.GetFullPath(Path.Combine(server.Folder, "data")), Path.GetFullPath(model.SystemSetting.DataFolder));
            Assert.NotEqual("", model.GetStringRes((int)NodeType.ProjectFolder, 0x409));
            Assert.True(model.IsLocalAccess);

            // The panels' calls go through the session.
            ObservableCollection<DeviceSetting> devices = null;
            // Execute takes no session: after Login it goes over the session's connection, and the
            // count of two relies on no other test adding devices.
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => c.GetDeviceList(out devices)));
            Assert.Equal(2, devices.Count);
            ServerInfo info;
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => c.GetServerInfo(out info)));

            // Kept before Logout so the old id can be tried afterwards.
            Guid sessionID = session.SessionID;
            Assert.Equal(ErrorCode.NoError, session.Logout());
            using (TestServiceClient client = new TestServiceClient(server.Uri, sessionID))
            {
                // A client reusing the logged-out id is refused, so Logout ended the session on
                // the server and not just locally.
                Assert.Equal(ErrorCode.NotLogin, client.GetServerInfo(out info));
            }
        }

        [Fact]
        public void PanelsReadTheServersSettingAfterLoad()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                SystemSetting stored;
                Assert.Equal(ErrorCode.NoError, client.GetSystemSetting(out stored));
                stored.DefaultInterval = 5;
                stored.DefaultBaseTemperature = 40;
                stored.ChIdentifier = ChannelIdentifiers.Terminal;
                // Stored on the server first, so these values can reach the client only through
                // Load.
                Assert.Equal(ErrorCode.NoError, client.SetSystemSetting(stored));
            }
            ClientSession session = Session();
            Assert.Equal(ErrorCode.NoError, session.Login(server.AdminName, server.AdminPassword));
            ServerDataModel model = new ServerDataModel(session);
            Assert.Equal(ErrorCode.NoError, model.Load());

            // What the editors give a new test.
            Assert.Equal(5, SystemSetting.Setting.DefaultInterval);
            // Load fills the static SystemSetting.Setting that editors read, and
            // model.SystemSetting is that same instance; being static, it outlives this session.
            Assert.Equal(40, SystemSetting.Setting.DefaultBaseTemperature);
            Assert.Equal(ChannelIdentifiers.Terminal, SystemSetting.Setting.ChIdentifier);
            Assert.Same(SystemSetting.Setting, model.SystemSetting);
            session.Logout();
        }

        [Fact]
        public void TestsMadeUnderAProjectFindTheirTypeByTheirInnerName()
        {
            ClientSession session = Session();
            Assert.Equal(ErrorCode.NoError, session.Login(server.AdminName, server.AdminPassword));
            ServerDataModel model = new ServerDataModel(session);
            Assert.Equal(ErrorCode.NoError, model.Load());
            // New > Project under the project root, as the shell adds it.
            TestSetting added = new TestSetting() { Name = "Motor01", Ext05 = "Motor01", Type = (long)NodeType.Project, ParentID = (long)NodeType.ProjectFolder, ParentType = (long)NodeType.ProjectFolder, Status = TestRunStatus.Created };
            long projectID = 0;
            TestSetting project = null;
            TestNode projectNode = null;
            // The project is added with ParentID and ParentType both set to the project-root node
            // type value.
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => c.AddTest(added, out projectID)));
            // Reads back the stored project and its tree node in one call, and their RefID and
            // Type are the parent of the tests below.
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => { c.GetProject(projectID, out project); c.GetTestNode(projectID, out projectNode); }));

            // A type with its own editor: the shell's inner name, which the editor's CreateSetting splits.
            JToken tempUp = TestConfigFile.FindTest("TempUpTestSetting");
            // After the join and split, parts[0] is the project's Ext05 and parts[1] and parts[2]
            // are the project and test names; those two make the inner name, and parts[0] with the
            // test name becomes its Ext05.
            string[] parts = TestSetting.SplitSettingParam(TestSetting.JoinSettingParam(project.Ext05, TestConfigFile.GetTestProjectName(tempUp), TestConfigFile.GetTestName(tempUp)));
            TestSetting edited = new TestSetting() { Name = "Rise01", Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type, ClassName = "TempUpTestSetting", Status = TestRunStatus.Created,
                InnerName = TestSetting.MakeInnerName(parts[1], parts[2]), Ext05 = TestSetting.JoinSettingParam(parts[0], "Rise01") };
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => c.AddTest(edited, out long _)));
            // A type made in the test-type editor (no editor of its own): made from its entry under the project.
            JToken customized = TestConfigFile.FindTest("CustomizedTestSetting");
            // The project takes the entry's project name as its inner name before
            // CreateTestSetting builds the test from that entry.
            project.InnerName = TestConfigFile.GetTestProjectName(customized);
            TestSetting made;
            Assert.True(TestConfigFile.CreateTestSetting(model, projectNode, project, new TestNode() { Name = "Custom01", Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type }, customized, 1, out made));
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => c.AddTest(made, out long _)));

            // The project's tests, as the tree lists them: the runners' and the report's lookup finds each one's type.
            List<TestNode> tests = null;
            Assert.Equal(ErrorCode.NoError, TestServiceExecutor.Execute(c => c.GetTestList(project.RefID, out tests)));
            Assert.Equal(new[] { "Custom01", "Rise01" }, tests.Select(t => t.Name).OrderBy(n => n));
            foreach (TestNode test in tests)
            {
                string projectType, testType;
                Assert.True(test.GetTestTypeInfo(out projectType, out testType));
                // Assert.Same checks reference identity: GetTest must return the very entry
                // FindTest returned, not an equal copy.
                Assert.Same(test.Name == "Rise01" ? tempUp : customized, TestConfigFile.GetTest(projectType, testType));
            }
            session.Logout();
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheServersCode()
        {
            ClientSession session = Session();
            Assert.Equal(ErrorCode.LoginFailed, session.Login(server.AdminName, "wrong"));
            // A refused login leaves SessionID at Guid.Empty.
            Assert.Equal(Guid.Empty, session.SessionID);
        }

        [Fact]
        public void PasswordIsChangedOnlyWithTheOldOneAndReset()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                // The user is stored with ServerFixture.Hash of the password, while Login and
                // ChangePassword take the plain text.
                Assert.Equal(ErrorCode.NoError, client.AddUser(new User() { Name = "tester", Password = ServerFixture.Hash("old") }, out long _));
            }
            ClientSession session = Session();
            Assert.Equal(ErrorCode.NoError, session.Login("tester", "old"));
            ServerDataModel model = new ServerDataModel(session);
            Assert.Equal(ErrorCode.NoError, model.Load());

            // A confirmation mismatch is reported even when the old password is right, and with a
            // matching confirmation a wrong old password gives PasswordError.
            Assert.Equal(ErrorCode.NotEqualWithConfirmPassword, model.ChangePassword("old", "new", "other"));
            Assert.Equal(ErrorCode.PasswordError, model.ChangePassword("wrong", "new", "new"));
            Assert.Equal(ErrorCode.NoError, model.ChangePassword("old", "new", "new"));
            Assert.Equal(ErrorCode.NoError, session.Logout());
            // A fresh session shows that the old password no longer works.
            Assert.Equal(ErrorCode.LoginFailed, Session().Login("tester", "old"));

            // An administrator resets it to the empty password.
            Assert.Equal(ErrorCode.NoError, session.Login(server.AdminName, server.AdminPassword));
            // The same session is now logged in as administrator, and Load refreshes UserList,
            // from which the user to reset is picked.
            Assert.Equal(ErrorCode.NoError, model.Load());
            Assert.Equal(ErrorCode.NoError, model.ResetPassword(model.UserList.Single(u => u.Name == "tester")));
            Assert.Equal(ErrorCode.NoError, session.Logout());
            ClientSession tester = Session();
            // After the reset the password is the empty string.
            Assert.Equal(ErrorCode.NoError, tester.Login("tester", ""));
            tester.Logout();
        }
    }
}
