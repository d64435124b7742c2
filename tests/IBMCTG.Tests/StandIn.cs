using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IBM.CTG;
using Stubs.Gateway;
using Xunit;

// The tests share the process-wide trace settings and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IBMCTG.Tests
{
    /// <summary>
    /// Starts the stand-in gateway in-process on free ports with two systems and one user, and
    /// closes what the test opened.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        // The synchronized writer locks itself around each write, and Log takes the same lock.
        private readonly TextWriter writer;
        private readonly List<GatewayConnection> connections = new List<GatewayConnection>();

        public StandIn(bool withSystems = true, bool tls = false)
        {
            writer = TextWriter.Synchronized(log);
            Gateway = new StandInGateway { Port = 0, TlsPort = tls ? 0 : -1, Log = writer };
            if (withSystems)
            {
                Gateway.AddSystem("SYSA", "First system");
                Gateway.AddSystem("SYSB", "Second system");
            }
            Gateway.AddUser("ALICE", "SECRET1");
            Gateway.Start();
        }

        public StandInGateway Gateway { get; }

        public string Log
        {
            get { lock (writer) return log.ToString(); }
        }

        public GatewayConnection Connect()
        {
            var connection = new GatewayConnection("localhost", Gateway.Port);
            connections.Add(connection);
            return connection;
        }

        /// <summary>Waits up to five seconds for the condition.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        public void Dispose()
        {
            foreach (GatewayConnection connection in connections)
            {
                if (connection.IsOpen)
                    connection.Close();
            }
            Gateway.Stop();
        }
    }
}
