using System;
using System.IO;
using MelviRix.FileService;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The file service the started server opens beside TestService, through the client part
    /// (FileServiceExecutor/FileServiceHelper) as the client program sets it up.
    /// </summary>
    public class FileServiceTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public FileServiceTests(ServerFixture server)
        {
            this.server = server;
            FileServiceExecutor.Setup(server.FileUri);
        }

        [Fact]
        public void UploadedFileDownloadsUnchanged_AndPathOutsideDataFolderIsRefused()
        {
            string local = Path.GetTempFileName();
            string back = Path.GetTempFileName();
            try
            {
                // More than one block, so the file goes across in parts.
                byte[] content = new byte[FileServiceHelper.BlockSize + 12345];
                new Random(1).NextBytes(content);
                File.WriteAllBytes(local, content);

                Assert.Equal(FileErrorCode.Success, FileServiceHelper.UploadFile(local, "/Project_1/Test_2/up.bin"));
                bool exist = false;
                Assert.Equal(FileErrorCode.Success, FileServiceExecutor.Execute(client => exist = client.IsFileExist("/Project_1/Test_2/", "up.bin")));
                Assert.True(exist);
                Assert.Equal(FileErrorCode.Success, FileServiceHelper.DownloadFile(@"\Project_1\Test_2\up.bin", back));
                Assert.Equal(content, File.ReadAllBytes(back));

                Assert.Equal(FileErrorCode.InvalidPath, FileServiceHelper.UploadFile(local, @"..\outside.bin"));
                Assert.False(File.Exists(Path.Combine(server.Folder, "outside.bin")));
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
    }
}
