/*
 * Logs in to the started server shared through ServerFixture as admin, and expects the same five
 * algorithm names that the engine's own test lists.
 */
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.TestServer;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The server's start initializes the Python prediction, and the service still answers after it
    /// </summary>
    public class PredictAlgorithmTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public PredictAlgorithmTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void StartedServerListsThePredictAlgorithms()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                List<string> algorithms = null;
                Assert.Equal(ErrorCode.NoError, client.GetPredictAlgorithmList(out algorithms));
                Assert.Equal(new List<string> { "GeneralMatching", "LinearSVR", "Matching", "PolySVR", "RBFSVR" }, algorithms);
            }
        }
    }
}
