using System;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using IBM.CTG;
using Xunit;

namespace IBMCTG.Tests
{
    public class TlsTests
    {
        private static SslProperties Trusting(StandIn standIn)
        {
            // The thumbprint is read once here, and the callback compares each presented
            // certificate with it, so a null certificate or any other certificate fails the
            // handshake.
            string thumbprint = standIn.Gateway.Certificate.GetCertHashString();
            return new SslProperties(SslProtocols.Tls12)
            {
                GatewayCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    certificate != null && certificate.GetCertHashString() == thumbprint
            };
        }

        [Fact]
        public void ATlsConnectionRunsEchoAndReportsItsCertificates()
        {
            // With tls: true, StandIn sets TlsPort to 0 rather than -1, so the gateway also picks
            // a free TLS port.
            using var standIn = new StandIn(tls: true);
            // Made directly rather than through standIn.Connect, so StandIn's Dispose doesn't
            // track it and the finally block must close it.
            var connection = new SslGatewayConnection("localhost", standIn.Gateway.TlsPort, Trusting(standIn));
            try
            {
                var request = new EciRequest { Program = "ECHO" };
                request.SetCommareaData(Encoding.ASCII.GetBytes("secure"));
                connection.Flow(request);

                // The ECHO program sends the commarea back upper-cased, so "secure" comes back as
                // "SECURE".
                Assert.Equal("SECURE", Encoding.ASCII.GetString(request.GetCommareaData()));
                Assert.True(connection.SslProtocol >= SslProtocols.Tls12);
                Assert.Equal(standIn.Gateway.Certificate.GetCertHashString(), connection.GatewayCertificate.GetCertHashString());
                // Trusting sets no client certificate, so none is reported.
                Assert.Null(connection.ClientCertificate);
                Assert.True(connection.CipherStrength >= 0);
            }
            finally
            {
                connection.Close();
            }
        }

        [Fact]
        public void DefaultValidationRefusesTheSelfSignedCertificate()
        {
            using var standIn = new StandIn(tls: true);
            // No validation callback is given, so the self-signed certificate fails on the client
            // side, and the message must name the certificate.
            var e = Assert.Throws<AuthenticationException>(() => new SslGatewayConnection("localhost", standIn.Gateway.TlsPort, new SslProperties(SslProtocols.Tls12)));
            Assert.Contains("certificate", e.Message);
            Assert.DoesNotContain("HANDSHAKE", standIn.Log);
        }

        [Fact]
        public void PropertiesWithNoProtocolAreRefused()
        {
            using var standIn = new StandIn(tls: true);
            var none = new SslProperties(SslProtocols.None);
            // Both the single connection and the pool check the protocol when they are built, the
            // pool even with null pool properties.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SslGatewayConnection("localhost", standIn.Gateway.TlsPort, none));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SslGatewayConnectionPool("localhost", standIn.Gateway.TlsPort, null, none));
        }

        [Fact]
        public void ConnectionsOpenedOneAfterAnotherKeepNoSettingsWatcher()
        {
            // Each settings read watches appsettings.json while reloading is on (the default), and
            // a machine allows only so many watchers (128 here).
            Assert.True(GatewayConnection.getCtgreloadonchange());
            using var standIn = new StandIn(tls: true);
            // The baseline is taken after the gateway has started, so only handles added by the
            // loop count.
            int watchers = Watchers();
            for (int i = 0; i < 20; i++)
            {
                new GatewayConnection("localhost", standIn.Gateway.Port).Close();
                new SslGatewayConnection("localhost", standIn.Gateway.TlsPort, Trusting(standIn)).Close();
            }
            // Twenty rounds open forty connections, and two handles of slack are allowed, so the
            // test fails if a connection keeps its watcher after closing.
            Assert.InRange(Watchers(), 0, watchers + 2);
        }

        /// <summary>The inotify handles that this process holds.</summary>
        private static int Watchers()
        {
            // Reads the Linux per-process descriptor table, and each inotify instance shows up as
            // a link with this target.
            return new System.IO.DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(fd => fd.LinkTarget == "anon_inode:inotify");
        }

        [Fact]
        public void ATlsPoolLendsTlsConnections()
        {
            using var standIn = new StandIn(tls: true);
            var pool = new SslGatewayConnectionPool("localhost", standIn.Gateway.TlsPort, new ConnectionPoolProperties(1, 2), Trusting(standIn));
            try
            {
                SslGatewayConnection connection = pool.GetConnection();
                // StandIn registers SYSA and SYSB by default.
                Assert.Equal(2, connection.ListSystems().Count);
                Assert.Equal(standIn.Gateway.Certificate.GetCertHashString(), connection.GatewayCertificate.GetCertHashString());
                connection.Close();
                // Closing a pooled connection lets the pool lend that same object again, which
                // Assert.Same checks.
                Assert.Same(connection, pool.GetConnection(5));
            }
            finally
            {
                // The pool isn't tracked by StandIn, so it is closed here even when an assertion
                // fails.
                pool.Close();
            }
        }
    }
}
