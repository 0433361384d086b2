using MelviRix.Log;
using System;
using System.ServiceModel;

namespace MelviRix.FileService
{
    /// <summary>
    /// Runs calls on the file service through a new FileServiceClient on the address Setup gave,
    /// and returns the last call's FileErrorCode. A link fault is logged and returned as
    /// CommunicationError; the client is always disposed.
    /// </summary>
    public static class FileServiceExecutor
    {
        private static string uri;

        public static void Setup(string serviceUri)
        {
            uri = serviceUri;
        }

        public static FileErrorCode Execute(Action<FileServiceClient> action)
        {
            if (uri == null)
            {
                return FileErrorCode.CommunicationError;
            }
            try
            {
                using (FileServiceClient client = new FileServiceClient(uri))
                {
                    action(client);
                    return client.LastErrorCode;
                }
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException || ex is System.Net.Sockets.SocketException)
            {
                LogWriter.Instance.WriteToLog(ex);
                return FileErrorCode.CommunicationError;
            }
        }
    }
}
