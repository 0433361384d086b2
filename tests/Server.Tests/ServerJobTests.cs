/*
 * Drives the server's jobs other than test runs against the one server process that ServerFixture
 * starts for this class: project and permit export and import, annex files, database backups and
 * mail. Each fact logs in as the administrator, calls the service through TestServiceClient and
 * checks every call's ErrorCode before it relies on the out values. The facts share that server's
 * folder and database, so files they write go under the fixture's folder, which Dispose deletes.
 * For mail, a TcpListener on a free loopback port stands in as the SMTP server: ReceiveOneMail
 * runs on a task while the client asks the server to send.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The server's jobs beside tests: project and permit export/import, annexes, backup and mail
    /// </summary>
    public class ServerJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// xUnit builds the fixture once for the class and hands it to each instance, so every fact
        /// talks to the same server, and what one fact adds stays in the database for the next.
        /// </summary>
        private readonly ServerFixture server;

        public ServerJobTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ProjectExportedToAFile_ComesBackUnderAnotherFolderWithItsTestsAndDevices()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                // The device gives the exported test a channel. Deleting it later makes the import
                // report it as new.
                DeviceSetting device = ServerFixture.AddDevice(client, "Simulator", "CH1");
                long projectID;
                // The project sits directly under the project-folder root, so ParentID and
                // ParentType both take the root's node type value.
                Assert.Equal(ErrorCode.NoError, client.AddTest(new TestSetting() { Name = "Exported", Type = (long)NodeType.Project, ParentID = (long)NodeType.ProjectFolder, ParentType = (long)NodeType.ProjectFolder, Status = TestRunStatus.Created }, out projectID));
                TestSetting project;
                Assert.Equal(ErrorCode.NoError, client.GetProject(projectID, out project));
                // A subfolder inside the project makes the export cover a nested folder as well as
                // the project itself.
                TestDirectory sub = AddFolder(client, "Sub", project.RefID, NodeType.Project);
                TestSetting test = ServerFixture.NewTest("ExportedTest", device);
                // The test hangs under the subfolder by the ids that AddFolder read back from the
                // database.
                test.ParentID = sub.RefID;
                test.ParentType = sub.Type;
                Assert.Equal(ErrorCode.NoError, client.AddTest(test, out long testID));

                // The file goes inside the server's temporary folder, so the fixture's Dispose
                // removes it with everything else.
                string file = Path.Combine(server.Folder, "project.db");
                Assert.Equal(ErrorCode.NoError, client.ExportProject(projectID, file));
                // The project and its device are both removed, so the import below has to recreate
                // both from the file alone.
                Assert.Equal(ErrorCode.NoError, client.DeleteProject(projectID));
                Assert.Equal(ErrorCode.NoError, client.DeleteDevice(device.ID));

                List<string> conflicts, added;
                List<Tuple<string, string>> different;
                // With the device gone, its name appears only in added, and conflicts and
                // different stay empty.
                Assert.Equal(ErrorCode.NoError, client.CheckImportDeviceSettings(file, out conflicts, out different, out added));
                Assert.Equal(new[] { device.Name }, added);
                Assert.Empty(conflicts);
                Assert.Empty(different);
                // A second root folder gives the import a different parent from the one the
                // project was exported from.
                TestDirectory other = AddFolder(client, "Other", (long)NodeType.ProjectFolder, NodeType.ProjectFolder);
                bool exists;
                string path, owner;
                // Before the import nothing matches the file's project, so exists is false.
                Assert.Equal(ErrorCode.NoError, client.CheckImportProject(file, other.RefID, out exists, out path, out owner));
                Assert.False(exists);

                long importedID, originalParent;
                // The imported project keeps its exported id, and originalParent reports the root
                // it came from.
                Assert.Equal(ErrorCode.NoError, client.ImportProject(file, other.RefID, false, out importedID, out originalParent));
                Assert.Equal(projectID, importedID);
                Assert.Equal((long)NodeType.ProjectFolder, originalParent);
                List<TestNode> nodes;
                Assert.Equal(ErrorCode.NoError, client.GetProjectList(other.RefID, out nodes));
                Assert.Equal(projectID, Assert.Single(nodes).ID);
                // The project's RefID from before the export still finds its one test, so the
                // import kept the project's reference as well.
                Assert.Equal(ErrorCode.NoError, client.GetAllTestList(project.RefID, out nodes));
                Assert.Equal(testID, Assert.Single(nodes).ID);
                DeviceSetting back;
                // The device comes back under its old ID with its CH1 channel.
                Assert.Equal(ErrorCode.NoError, client.GetDevice(device.ID, out back));
                Assert.Equal("CH1", Assert.Single(back.Channels).Channel.tagNo);

                // A second check against the same file now finds the project: path is its place
                // under Other, and owner is the administrator who created it.
                Assert.Equal(ErrorCode.NoError, client.CheckImportProject(file, other.RefID, out exists, out path, out owner));
                Assert.True(exists);
                Assert.Equal("ProjectFolder/Other/Exported", path);
                Assert.Equal(server.AdminName, owner);
            }
        }

        [Fact]
        public void PermitsExportedToAFile_BringBackADeletedUserWithItsRole()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                // The permit's innerName is the enum's name, which is how the role picks it out of
                // the full list below.
                Assert.Equal(ErrorCode.NoError, client.AddSysPermit(new Permit() { name = "Manage benches", innerName = PermissionType.ManageBench.ToString() }));
                ObservableCollection<Permit> permits;
                Assert.Equal(ErrorCode.NoError, client.GetPermissionList(out permits));
                Role role = new Role() { Name = "BenchManagers" };
                role.Permissions.Add(permits.Single(p => p.innerName == PermissionType.ManageBench.ToString()));
                // AddRole returns the new id through its out argument; the role object needs it
                // before the user refers to it.
                Assert.Equal(ErrorCode.NoError, client.AddRole(role, out long roleID));
                role.ID = roleID;
                // The password is stored as the client sends it, hashed by ServerFixture.Hash.
                User user = new User() { Name = "bencher", FullName = "Bencher", Password = ServerFixture.Hash("b") };
                user.Roles.Add(role);
                Assert.Equal(ErrorCode.NoError, client.AddUser(user, out long userID));

                string file = Path.Combine(server.Folder, "permits.db");
                // The export happens first, so the file holds the user and the role that are
                // deleted next.
                Assert.Equal(ErrorCode.NoError, client.ExportPermits(file));
                Assert.Equal(ErrorCode.NoError, client.DeleteUser(userID));
                Assert.Equal(ErrorCode.NoError, client.DeleteRole(roleID));
                // Once the user is deleted, its check fails at login rather than at the permit.
                Assert.Equal(ErrorCode.LoginFailed, client.CheckUserPermit("bencher", ServerFixture.Hash("b"), PermissionType.ManageBench));

                // The import alone brings back both the user and its role, so the same check now
                // passes.
                Assert.Equal(ErrorCode.NoError, client.ImportPermits(file));
                Assert.Equal(ErrorCode.NoError, client.CheckUserPermit("bencher", ServerFixture.Hash("b"), PermissionType.ManageBench));
                // The administrator still passes the permit check after the import.
                Assert.Equal(ErrorCode.NoError, client.CheckUserPermit(server.AdminName, ServerFixture.Hash(server.AdminPassword), PermissionType.ManageBench));
            }
        }

        [Fact]
        public void AnnexIsCreatedListedReadWithItsContentAndDeleted()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                byte[] content = Encoding.ASCII.GetBytes("photo");
                // Content carries the file's bytes on create. OldFileName supplies the extension
                // that the stored name keeps.
                AnnexFileInfo annex = new AnnexFileInfo() { AnnexType = AnnexTypes.SamplePhoto, Name = "Photo1", OldFileName = "photo.png", Content = content };
                long id;
                Assert.Equal(ErrorCode.NoError, client.CreateAnnex(annex, out id));
                // A second annex with the same name is refused, and the discarded id is never
                // used.
                Assert.Equal(ErrorCode.AnnexNameAlreadyExists, client.CreateAnnex(annex, out long _));

                ObservableCollection<AnnexFileInfo> list;
                // Listing returns only metadata, so Content is null, and the stored FileName keeps
                // the .png extension.
                Assert.Equal(ErrorCode.NoError, client.GetAnnexs(AnnexTypes.SamplePhoto, out list));
                AnnexFileInfo listed = Assert.Single(list);
                Assert.Equal(id, listed.ID);
                Assert.Null(listed.Content);
                Assert.Equal(".png", Path.GetExtension(listed.FileName));
                // Lists are filtered by annex type, so a type with no annexes gives an empty list.
                Assert.Equal(ErrorCode.NoError, client.GetAnnexs(AnnexTypes.CoBrand, out list));
                Assert.Empty(list);

                AnnexFileInfo read;
                // Read with its last argument true, the annex comes back with the same bytes that
                // were created.
                Assert.Equal(ErrorCode.NoError, client.GetAnnex(AnnexTypes.SamplePhoto, id, out read, true));
                Assert.Equal(content, read.Content);

                Assert.Equal(ErrorCode.NoError, client.DeleteAnnex(read));
                // After the delete, reading by id gives NotExist, and no file remains at the
                // listed path under the server's data folder.
                Assert.Equal(ErrorCode.NotExist, client.GetAnnex(AnnexTypes.SamplePhoto, id, out read));
                Assert.False(File.Exists(Path.Combine(server.Folder, "data", listed.FullPath)));
            }
        }

        [Fact]
        public void BackupLeavesCopiesOfTheDatabaseThatOpen_AtMostTheKeptNumber()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                string folder = Path.Combine(server.Folder, "backup");
                // The folder is saved before it exists. The setting is kept, but an immediate
                // backup reports BackupDirInvalid until the directory is created.
                Assert.Equal(ErrorCode.NoError, client.SetBackupSetting(new BackupSetting() { BackupFolder = folder, AutoBackup = false }));
                Assert.Equal(ErrorCode.BackupDirInvalid, client.BackupImmediately());
                Directory.CreateDirectory(folder);
                BackupSetting setting;
                Assert.Equal(ErrorCode.NoError, client.GetBackupSetting(out setting));
                Assert.Equal(folder, setting.BackupFolder);

                Assert.Equal(ErrorCode.NoError, client.BackupImmediately());
                // SQLitePCL's native provider has to be initialised before Microsoft.Data.Sqlite
                // opens a connection.
                SQLitePCL.Batteries_V2.Init();
                // After one backup the folder holds exactly one file, and it is opened as a
                // database.
                using (SqliteConnection copy = new SqliteConnection("Data Source=" + Assert.Single(Directory.GetFiles(folder))))
                {
                    copy.Open();
                    SqliteCommand users = copy.CreateCommand();
                    users.CommandText = "SELECT count(*) FROM TBUser";
                    // The copy has at least one row in TBUser (the administrator), so the backup
                    // is a readable database and not an empty file.
                    Assert.True((long)users.ExecuteScalar() >= 1);
                }

                // Together with the first backup this makes MaxDBBackupFileNum + 1 backups. Since
                // the folder then holds exactly MaxDBBackupFileNum files, one backup beyond the
                // limit has been removed.
                for (int i = 0; i < BackupSetting.MaxDBBackupFileNum; i++)
                {
                    Assert.Equal(ErrorCode.NoError, client.BackupImmediately());
                }
                Assert.Equal(BackupSetting.MaxDBBackupFileNum, Directory.GetFiles(folder).Length);
            }
        }

        [Fact]
        public void TestMailReachesTheSmtpServer_AndSoDoesTheAlertOfTheStoredConfig()
        {
            // Port 0 lets the system pick a free loopback port, which the EmailServer below points
            // at.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The receiver is already waiting for a connection when the server sends.
                Task<string> mail = Task.Run(() => ReceiveOneMail(listener));
                using (TestServiceClient client = server.LoginAdmin())
                {
                    EmailServer smtp = new EmailServer() { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, From = "server@example.com" };
                    EmailCode code;
                    Assert.Equal(ErrorCode.NoError, client.SendTestMailMsg("tester@example.com", smtp, out code));
                    Assert.Equal(EmailCode.NoError, code);
                    // The call still succeeds with a bad address, and the failure is reported only
                    // through EmailCode.
                    Assert.Equal(ErrorCode.NoError, client.SendTestMailMsg("no address", smtp, out code));
                    Assert.Equal(EmailCode.InvalidAddress, code);
                    // The address shows up in the received commands or the message text, proving
                    // the mail really reached the listener.
                    Assert.True(mail.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Contains("tester@example.com", mail.Result);

                    // Less free space than any disk has: the alert goes out.
                    mail = Task.Run(() => ReceiveOneMail(listener));
                    // A fresh receiver is started before the save, so it can accept the alert mail
                    // that follows saving the config.
                    Assert.Equal(ErrorCode.NoError, client.SaveEmailAlertConfig(smtp, "keeper@example.com", new MailAlertSetting() { DiskSpaceCheck = true, SpaceAlert = 1e9 }));
                    EmailServer storedServer;
                    string sendTo;
                    MailAlertSetting stored;
                    // The stored config comes back with the listener's port, the recipient and the
                    // disk check switched on.
                    Assert.Equal(ErrorCode.NoError, client.GetEmailAlertConfig(out storedServer, out sendTo, out stored));
                    Assert.Equal(smtp.Port, storedServer.Port);
                    Assert.Equal("keeper@example.com", sendTo);
                    Assert.True(stored.DiskSpaceCheck);
                    Assert.True(mail.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Contains("keeper@example.com", mail.Result);
                    Assert.Contains("free space", mail.Result);
                }
            }
            finally
            {
                // Stopping the listener frees the port even when an assertion failed. It also ends
                // any AcceptTcpClient still pending on the task.
                listener.Stop();
            }
        }

        /// <summary>
        /// The folder is read back by its new id, so the caller gets RefID and Type as the database
        /// stored them.
        /// </summary>
        private static TestDirectory AddFolder(TestServiceClient client, string name, long parentID, NodeType parentType)
        {
            TestDirectory folder = new TestDirectory() { Name = name, Type = (long)NodeType.TestSubFolder, ParentID = parentID, ParentType = (long)parentType };
            long id;
            Assert.Equal(ErrorCode.NoError, client.AddDirectory(folder, out id));
            Assert.Equal(ErrorCode.NoError, client.GetDirectory(id, out folder));
            return folder;
        }

        /// <summary>
        /// A small SMTP server for one mail: answers every command with success and returns the
        /// commands and the mail's text
        /// </summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            // Only one connection is accepted; a second mail needs another call.
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                // With a 30-second read timeout, a client that stalls ends the read with an
                // exception instead of hanging the test.
                stream.ReadTimeout = 30000;
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                // SMTP lines end in CRLF. AutoFlush sends each reply before the next read, because
                // the client waits for it.
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                StringBuilder received = new StringBuilder();
                bool inData = false;
                // The client sends nothing until it gets the 220 greeting.
                writer.WriteLine("220 127.0.0.1 ready");
                // The 10000-line cap bounds the loop even if the client never sends QUIT.
                for (int i = 0; i < 10000; i++)
                {
                    string line = reader.ReadLine();
                    // ReadLine returns null once the client closes the connection.
                    if (line == null)
                    {
                        break;
                    }
                    // Commands and message lines alike are recorded, so the result holds the
                    // recipients from RCPT as well as the body.
                    received.AppendLine(line);
                    if (inData)
                    {
                        // A line holding only a dot ends the message text. The 250 reply accepts
                        // the mail.
                        if (line == ".")
                        {
                            inData = false;
                            writer.WriteLine("250 queued");
                        }
                    }
                    else if (line.StartsWith("DATA"))
                    {
                        // Lines that follow are message text until the dot, and none of them gets
                        // a reply.
                        inData = true;
                        writer.WriteLine("354 end with .");
                    }
                    else if (line.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                    {
                        writer.WriteLine("250 OK");
                    }
                }
                return received.ToString();
            }
        }
    }
}
