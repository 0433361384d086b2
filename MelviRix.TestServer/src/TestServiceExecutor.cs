using MelviRix.Log;
using MelviRix.Message;
using System;
using System.ServiceModel;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Runs one call on the test service through a new TestServiceClient on the address and
    /// session that Setup gave (after Login), and returns the call's ErrorCode. A link fault is
    /// logged and returned as CommunicationWithServerError (CannotConnectServer when the server
    /// does not answer at all: no endpoint, or, under Mono, a refused socket); the client is always
    /// disposed.
    /// </summary>
    public static class TestServiceExecutor
    {
        private static string uri;
        private static Guid sessionID;

        public static void Setup(string serviceUri, Guid session)
        {
            uri = serviceUri;
            sessionID = session;
        }

        public static ErrorCode Execute(Action<TestServiceClient> action)
        {
            if (uri == null)
            {
                return ErrorCode.CannotConnectServer;
            }
            try
            {
                using (TestServiceClient client = new TestServiceClient(uri, sessionID))
                {
                    action(client);
                    return client.LastErrorCode;
                }
            }
            catch (Exception ex) when (ex is EndpointNotFoundException || ex is System.Net.Sockets.SocketException)
            {
                LogWriter.Instance.WriteToLog(ex);
                return ErrorCode.CannotConnectServer;
            }
            catch (CommunicationException ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                return ErrorCode.CommunicationWithServerError;
            }
            catch (TimeoutException ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                return ErrorCode.CommunicationWithServerError;
            }
        }
    }
}
