using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel.Configuration;
using System.Text;
using System.Threading;
using MelviRix.FileService;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.DAQTest
{
    /// <summary>
    /// The client's session on the test server: Login, then the server's info, the shared
    /// executors (TestServiceExecutor with the session, FileServiceExecutor) and a KeepAlive
    /// timer; Logout ends them.
    /// </summary>
    public class ClientSession
    {
        /// <summary>
        /// A quarter of the server's default session timeout (120 s).
        /// </summary>
        private static readonly TimeSpan keepAlivePeriod = TimeSpan.FromSeconds(30);

        private Timer keepAliveTimer;

        public ClientSession(string serviceUri, string fileServiceUri)
        {
            ServiceUri = serviceUri;
            FileServiceUri = fileServiceUri;
        }

        /// <summary>
        /// A session on the addresses of the client endpoints TestService and FileService of the
        /// program's config
        /// </summary>
        public static ClientSession FromConfig()
        {
            return new ClientSession(EndpointAddress("TestService"), EndpointAddress("FileService"));
        }

        public static string EndpointAddress(string name)
        {
            ClientSection section = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            return section.Endpoints.Cast<ChannelEndpointElement>().First(e => e.Name == name).Address.ToString();
        }

        public string ServiceUri { get; }
        public string FileServiceUri { get; }
        public string UserName { get; private set; }
        /// <summary>
        /// The password the user logged in with, as the server keeps it
        /// </summary>
        public byte[] PasswordHash { get; set; }
        public ServerInfo ServerInfo { get; private set; }
        public Guid SessionID { get; private set; }

        /// <summary>
        /// The password as the server compares it: the MD5 hash of its bytes in the system's
        /// default encoding
        /// </summary>
        public static byte[] Hash(string password)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.Default.GetBytes(password));
            }
        }

        /// <summary>
        /// Logs in and sets the session going; the server's code when it refuses (LoginFailed,
        /// VersionNotMatch...) or a link fault's code (CannotConnectServer...).
        /// </summary>
        public ErrorCode Login(string userName, string password)
        {
            Logout();
            TestServiceClient newClient = new TestServiceClient(ServiceUri);
            ErrorCode result;
            try
            {
                Version serverVersion;
                TimeSpan diff;
                ServerInfo info;
                byte[] hash = Hash(password);
                result = newClient.Login(typeof(ITestService).Assembly.GetName().Version, DateTime.Now, userName, hash, out serverVersion, out diff);
                if (result == ErrorCode.NoError && (result = newClient.GetServerInfo(out info)) == ErrorCode.NoError)
                {
                    SessionID = newClient.SessionID;
                    UserName = userName;
                    PasswordHash = hash;
                    ServerInfo = info;
                    TestServiceExecutor.Setup(ServiceUri, SessionID);
                    FileServiceExecutor.Setup(FileServiceUri);
                    keepAliveTimer = new Timer(state => TestServiceExecutor.Execute(c => c.KeepAlive()), null, keepAlivePeriod, keepAlivePeriod);
                    newClient.Close();
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                result = ErrorCode.CannotConnectServer;
            }
            newClient.Abort();
            return result;
        }

        /// <summary>
        /// Ends the session on the server (nothing when not logged in)
        /// </summary>
        public ErrorCode Logout()
        {
            if (SessionID == Guid.Empty)
            {
                return ErrorCode.NotLogin;
            }
            keepAliveTimer.Dispose();
            ErrorCode result = TestServiceExecutor.Execute(c => c.Logout());
            SessionID = Guid.Empty;
            TestServiceExecutor.Setup(null, Guid.Empty);
            return result;
        }
    }
}
