/*
 * Shows that while the server is unreachable, the service executor reports CannotConnectServer and
 * an expanded folder in the navigation tree keeps no children. The endpoint points at a loopback
 * port that was bound briefly and released, so nothing listens there.
 */
using System;
using System.Net;
using System.Net.Sockets;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using MelviRix.TestServer;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The navigation tree (LibTestNavigation) over TestServiceExecutor when the server is down.
    /// </summary>
    public class NavigationTests
    {
        [Fact]
        public void FolderExpandedWhileTheServerIsDownStaysEmpty()
        {
            // A port on 127.0.0.1 where nothing listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            TestServiceExecutor.Setup("net.tcp://127.0.0.1:" + port + "/TestService", Guid.NewGuid());

            Assert.Equal(ErrorCode.CannotConnectServer, TestServiceExecutor.Execute(c => c.KeepAlive()));
            var folder = new DirectoryItemDataModel(new TestDirectory { ID = 1, RefID = 1 });
            folder.IsExpanded = true;
            Assert.Empty(folder.Children);
        }
    }
}
