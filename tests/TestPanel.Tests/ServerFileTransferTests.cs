/*
 * Points FileServiceExecutor at the fixture's file service and gives each test its own temporary
 * folder. xUnit creates a new instance per test, so the constructor makes the folder and Dispose
 * removes it. One test uploads a .wvf with its .hdr beside it and downloads both back byte for
 * byte. The other shows that a .wvf without a .hdr is refused and never reaches the server.
 */
using System;
using System.IO;
using System.Text;
using MelviRix.FileService;
using MelviRix.Message;
using MelviRix.Test.Panel.Common;
using Server.Tests;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// ServerFileTransfer on the started server's file service, set up as the client program
    /// sets it up (FileServiceExecutor.Setup with the service's address).
    /// </summary>
    public class ServerFileTransferTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly string local = Path.Combine(Path.GetTempPath(), "TransferTests_" + Guid.NewGuid().ToString("N"));

        public ServerFileTransferTests(ServerFixture server)
        {
            FileServiceExecutor.Setup(server.FileUri);
            // Downloads go to the "back" subfolder so they cannot overwrite the local source files
            // being compared against.
            Directory.CreateDirectory(Path.Combine(local, "back"));
        }

        public void Dispose()
        {
            Directory.Delete(local, true);
        }

        [Fact]
        public void WaveFileIsUploadedWithItsHeaderAndBothComeBack()
        {
            byte[] wave = new byte[300000];
            // The fixed seed 2 makes the 300000 bytes the same on every run.
            new Random(2).NextBytes(wave);
            byte[] header = Encoding.ASCII.GetBytes("$PublicInfo\r\nFormatVersion 1.11\r\n");
            File.WriteAllBytes(Path.Combine(local, "wave.wvf"), wave);
            File.WriteAllBytes(Path.Combine(local, "wave.hdr"), header);

            // Only the .wvf path is passed; the existence check that follows shows the .hdr beside
            // it was sent as well.
            Assert.True(ServerFileTransfer.UploadFileHandler(this, @"\Project_1\Test_1\wave.wvf", Path.Combine(local, "wave.wvf")));
            Assert.Equal(ErrorCode.Success, ServerFileTransfer.IsFileExistOnServer(@"\Project_1\Test_1\", "wave.hdr", out bool exist));
            Assert.True(exist);

            // Likewise only the .wvf is requested, yet the .hdr is expected next to the download
            // target.
            Assert.Equal(FileErrorCode.Success, ServerFileTransfer.DownloadFile(@"\Project_1\Test_1\wave.wvf", Path.Combine(local, "back", "wave.wvf")));
            Assert.Equal(wave, File.ReadAllBytes(Path.Combine(local, "back", "wave.wvf")));
            Assert.Equal(header, File.ReadAllBytes(Path.Combine(local, "back", "wave.hdr")));
        }

        [Fact]
        public void WaveFileWithoutHeaderIsNotUploaded()
        {
            File.WriteAllBytes(Path.Combine(local, "alone.wvf"), new byte[] { 1, 2, 3 });

            // A different file name in the same server folder keeps the other test's upload from
            // affecting this existence check.
            Assert.False(ServerFileTransfer.UploadFileHandler(this, @"\Project_1\Test_1\alone.wvf", Path.Combine(local, "alone.wvf")));
            Assert.Equal(ErrorCode.Success, ServerFileTransfer.IsFileExistOnServer(@"\Project_1\Test_1\", "alone.wvf", out bool exist));
            Assert.False(exist);
        }
    }
}
