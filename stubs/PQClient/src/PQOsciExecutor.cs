// Stands in for the call runner of the iPQAnalyzer client (MelviRix.PQClient library, not in the tree).
using System;
using System.ServiceModel;

namespace MelviRix.PQClient
{
    /// <summary>
    /// Runs calls on one client of the iPQAnalyzer process, opening it on first use and
    /// dropping it when a call fails with a communication error.
    /// </summary>
    public class PQOsciExecutor
    {
        private readonly string namedPipeAddr;
        private readonly object lockObject = new object();
        private PQOsciClient client;

        public PQOsciExecutor(string namedPipeAddr)
        {
            this.namedPipeAddr = namedPipeAddr;
        }

        public bool Execute(Action<PQOsciClient> action)
        {
            lock (lockObject)
            {
                try
                {
                    if (client == null)
                    {
                        client = new PQOsciClient(namedPipeAddr);
                        client.Open();
                    }
                    action(client);
                    return true;
                }
                catch (CommunicationException)
                {
                    Disconnect();
                }
                catch (TimeoutException)
                {
                    Disconnect();
                }
                return false;
            }
        }

        public void Disconnect()
        {
            lock (lockObject)
            {
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch (Exception)
                    {
                        client.Abort();
                    }
                    client = null;
                }
            }
        }
    }
}
