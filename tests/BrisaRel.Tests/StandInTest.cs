using System;
using BrisaRel.Api;
using BrisaRel.Api.Agents;
using BrisaRel.Stubs;
using Xunit;

// The report test points the process-wide proxy at one stand-in, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaRel.Tests
{
    /// <summary>
    /// Starts a fresh DalnoVia stand-in on a free port for each test, with an agent pointed at it.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected DalnoViaServer server;
        protected DalnoViaAuth auth = new DalnoViaAuth("brisarel-demo", "demo-api-id", "demo-api-password");
        protected DalnoViaApiJsonAgent agent;
        protected string baseUrl;

        protected StandInTest()
        {
            server = new DalnoViaServer(0);
            server.Start();
            baseUrl = "http://127.0.0.1:" + server.Port;
            agent = new DalnoViaApiJsonAgent(auth);
            agent.SetUrl(baseUrl + "/api/json/");
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
