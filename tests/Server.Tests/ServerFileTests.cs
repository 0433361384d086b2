/*
 * Tests the started server's files through the shared ServerFixture. The constructor points
 * FileServiceExecutor at the fixture's file URI, and xUnit runs it before each test. The first
 * test uploads a file bigger than one block, checks it exists, and downloads it unchanged. It also
 * checks that relative paths outside the data folder are refused, then deletes the file. The
 * second test adds a finished test with a device and writes the DAQTest.json that names its report
 * template. A first report request fails while the template file is absent, and after the template
 * is written a second succeeds. The report and its data JSON are then found in the test's own
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.FileService;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The files the started server keeps: its file service (beside TestService), used through
    /// the client part (FileServiceExecutor/FileServiceHelper) as the client program sets it up,
    /// and the test reports it makes.
    /// </summary>
    public class ServerFileTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ServerFileTests(ServerFixture server)
        {
            this.server = server;
            FileServiceExecutor.Setup(server.FileUri);
        }

        [Fact]
        public void UploadedFileDownloadsUnchanged_AndPathOutsideDataFolderIsRefused()
        {
            // Both temp files are created here, empty, and deleted in finally.
            string local = Path.GetTempFileName();
            string back = Path.GetTempFileName();
            try
            {
                // More than one block, so the file goes across in parts.
                byte[] content = new byte[FileServiceHelper.BlockSize + 12345];
                // The fixed seed gives the same content on every run.
                new Random(1).NextBytes(content);
                File.WriteAllBytes(local, content);

                Assert.Equal(FileErrorCode.Success, FileServiceHelper.UploadFile(local, "/Project_1/Test_2/up.bin"));
                bool exist = false;
                Assert.Equal(FileErrorCode.Success, FileServiceExecutor.Execute(client => exist = client.IsFileExist("/Project_1/Test_2/", "up.bin")));
                Assert.True(exist);
                // The download uses backslashes where the upload used slashes, and both name the
                // same file.
                Assert.Equal(FileErrorCode.Success, FileServiceHelper.DownloadFile(@"\Project_1\Test_2\up.bin", back));
                Assert.Equal(content, File.ReadAllBytes(back));

                // The check on the data folder's own path shows nothing was written beside it.
                Assert.Equal(FileErrorCode.InvalidPath, FileServiceHelper.UploadFile(local, @"..\outside.bin"));
                Assert.False(File.Exists(Path.Combine(server.Folder, "outside.bin")));
                // A path climbing to the server's config file is refused too.
                Assert.Equal(FileErrorCode.InvalidPath, FileServiceHelper.DownloadFile("../DAQTestServer.exe.config", back));

                Assert.Equal(FileErrorCode.Success, FileServiceExecutor.Execute(client => client.DeleteFile("/Project_1/Test_2/up.bin")));
                Assert.Equal(FileErrorCode.Success, FileServiceExecutor.Execute(client => exist = client.IsFileExist("/Project_1/Test_2/", "up.bin")));
                Assert.False(exist);
            }
            finally
            {
                File.Delete(local);
                File.Delete(back);
            }
        }

        [Fact]
        public void ReportOfFinishedTestIsMadeFromTheTemplate_WhereTheClientDownloadsIt()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                TempUpTestSetting tempUp = new TempUpTestSetting();
                TestSetting test = tempUp.Setting;
                test.Name = "Report01";
                test.Type = (long)NodeType.Test;
                test.ParentType = (long)NodeType.Project;
                test.Interval = 1.0;
                test.Status = TestRunStatus.Created;
                test.ClassName = "TempUpTestSetting";
                // The inner names match the project and test names set in DAQTest.json below, by
                // which the template is looked up.
                test.InnerName = TestSetting.JoinSettingParam("TempUpProject", "TempUpTest");
                test.Ext05 = TestSetting.JoinSettingParam("Project", "Report01");
                DeviceSetting device = ServerFixture.AddDevice(client, "Simulator", "CH1");
                // The device's first channel joins the test's first group.
                test.Groups[0].Channels.Add(ServerFixture.Group(device).Channels[0]);
                // As CommonTestRunnerPanelBase lists the test's devices for the report: "id|name,".
                string devInfo = String.Format("{0}|{1},", device.ID, device.Name);
                // The extension data is stored on the setting before AddTest sends it.
                tempUp.StoreExtData();
                long testID;
                Assert.Equal(ErrorCode.NoError, client.AddTest(test, out testID));
                // The status is set directly to Finished, without a run.
                Assert.Equal(ErrorCode.NoError, client.ChangeTestStatusDirectly(testID, TestRunStatus.Finished));
                byte[] display = new DisplaySetting().GetBytes(true);

                // The test type's template, named in DAQTest.json as the editor (041) writes it.
                File.WriteAllText(Path.Combine(server.Folder, "DAQTest.json"), new JObject
                {
                    ["项目设置"] = new JObject { ["TempUpProject"] = new JObject { ["试验"] = new JObject { ["T1"] = new JObject
                    {
                        ["名称"] = "TempUpTest", ["类名"] = "TempUpTestSetting", ["报表模板"] = "报告模板.docx",
                    } } } },
                }.ToString());
                // DAQTest.json names the template, but the file is not there yet, so the server
                // answers ReportTemplateLoss.
                Assert.Equal(ErrorCode.ReportTemplateLoss, client.MakeTestReport(testID, devInfo, display, "TestReport.docx", 0, 60));
                // The template is looked up under template/<project>/report in the server's
                // folder.
                string templateFolder = Path.Combine(server.Folder, "template", "TempUpProject", "report");
                Directory.CreateDirectory(templateFolder);
                byte[] template = Encoding.UTF8.GetBytes("template of Report01");
                File.WriteAllBytes(Path.Combine(templateFolder, "报告模板.docx"), template);

                Assert.Equal(ErrorCode.NoError, client.MakeTestReport(testID, devInfo, display, "TestReport.docx", 0, 60));

                // As CommonTestRunnerPanelBase.MakeRemoteTestReport finds it: in the test's folder.
                TestSetting opened;
                Assert.Equal(ErrorCode.NoError, client.OpenTest(testID, test.Type, out opened));
                // The test's folder comes from the opened setting, and the report is searched for
                // there.
                string workDir = opened.MakeRelativeFilePath();
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
                bool exist = false;
                Assert.Equal(FileErrorCode.Success, FileServiceExecutor.Execute(c => exist = c.IsFileExist(workDir, "TestReport.docx")));
                Assert.True(exist);
                string local = Path.GetTempFileName();
                try
                {
                    Assert.Equal(FileErrorCode.Success, FileServiceHelper.DownloadFile(Path.Combine(workDir, "TestReport.docx"), local));
                    // The report file holds exactly the template's bytes.
                    Assert.Equal(template, File.ReadAllBytes(local));
                    // The report data the template is filled from, made by the test's setting class.
                    Assert.Equal(FileErrorCode.Success, FileServiceHelper.DownloadFile(Path.Combine(workDir, "TestReport.json"), local));
                    JObject data = JObject.Parse(File.ReadAllText(local));
                    Assert.Equal("Report01", (string)data["测试名称"]);
                    // The channel's row names its device.
                    Assert.Contains(data["设定信息"], row => row.Values<string>().Contains(device.Name));
                }
                finally
                {
                    File.Delete(local);
                }
            }
        }
    }
}
