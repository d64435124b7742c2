/*
 * Drives GatewayConnection against the StandIn gateway. Each test connects, flows ECI, ESI or
 * list-systems requests, and checks both the values written back into the request objects and the
 * text lines in standIn.Log. Log lines such as HANDSHAKE, LISTSYSTEMS and ECI show what the client
 * sent, so assertions on them check the outgoing encoding, while assertions on the request objects
 * check how replies are read. ECI and ESI failures come back as return codes on the request, but
 * error or exception replies and a refused handshake throw GatewayException. One test runs its own
 * listener to refuse the handshake, and the nested RawRequest sends arbitrary request and call
 * types.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using IBM.CTG;
using Xunit;

namespace IBMCTG.Tests
{
    public class GatewayConnectionTests
    {
        [Fact]
        public void ConnectsWithTheApplidGivenAndCloses()
        {
            using var standIn = new StandIn();
            // The third argument is range-checked: 0 and 10 are accepted here, while 3601 is
            // refused in a later test.
            var connection = new GatewayConnection("localhost", standIn.Gateway.Port, 10, "APPL1", "QUAL1");

            Assert.True(connection.IsOpen);
            Assert.Equal("APPL1", connection.Applid);
            Assert.Equal("QUAL1", connection.ApplidQualifier);
            // The handshake carries the language and region of the current culture together with
            // both applid values.
            Assert.Contains("HANDSHAKE language=en region=US applid=APPL1 qualifier=QUAL1", standIn.Log);

            connection.Close();
            // Close waits for the reply thread, which clears the socket as it ends.
            Assert.False(connection.IsOpen);
            Assert.Contains("CLOSE", standIn.Log);
            // After Close, Flow throws ObjectDisposedException rather than a gateway error.
            Assert.Throws<ObjectDisposedException>(() => connection.Flow(new EciRequest()));

            // The invariant culture, whose name is empty, sends no language or region.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is restored in finally so that a failing connect cannot leave the thread
            // running under the invariant culture.
            try
            {
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                standIn.Connect().Close();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Contains("HANDSHAKE language= region= applid=", standIn.Log);
        }

        [Fact]
        public void ARefusedHandshakeLeavesNoConnectionOpen()
        {
            // A gateway of the test's own that answers the handshake with an error flow.
            var listener = new TcpListener(Dns.GetHostAddresses("localhost")[0], 0);
            listener.Start();
            Task<bool> gateway = Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                var handshake = new BasicRequest();
                // The header read gives DataLength, and that many body bytes are then read and
                // dropped, so the refusal is written only after the whole handshake has arrived.
                handshake.ReadRootObject(new JavaStreamReader(stream));
                stream.ReadExactly(new byte[handshake.DataLength]);
                // The refusal carries the handshake's MessageId and the return code that the
                // client is expected to report.
                var refusal = new BasicRequest(FlowType.Error) { MessageId = handshake.MessageId, SetGatewayReturnCode = GatewayReturnCode.CtgErrWorkWasRefused };
                refusal.WriteRootObject(new JavaStreamWriter(stream), 0);
                // The client ends the connection, plainly or with a reset; a wait for it times out.
                stream.ReadTimeout = 5000;
                try
                {
                    // Draining to Stream.Null returns once the client closes its side, and a reset
                    // is caught below; a timeout is not caught, so it faults the task and fails
                    // the test through gateway.Result.
                    stream.CopyTo(System.IO.Stream.Null);
                }
                catch (System.IO.IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset })
                {
                }
                return true;
            });
            try
            {
                // The constructor must throw rather than return a connection, with the return code
                // taken from the refusal.
                var e = Assert.Throws<GatewayException>(() => new GatewayConnection("localhost", ((IPEndPoint)listener.LocalEndpoint).Port));
                Assert.Equal(GatewayReturnCode.CtgErrWorkWasRefused, e.ReturnCode);
                // Result waits for the listener task, so this also shows that the client ended the
                // connection.
                Assert.True(gateway.Result);
            }
            finally
            {
                // Stopping the listener in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void AnApplidOver8CharactersAndAPortOutOfRangeAreRefused()
        {
            using var standIn = new StandIn();
            // Applid and qualifier are each limited to 8 characters.
            Assert.Throws<ArgumentException>(() => new GatewayConnection("localhost", standIn.Gateway.Port, 0, "NINECHARS", null));
            Assert.Throws<ArgumentException>(() => new GatewayConnection("localhost", standIn.Gateway.Port, 0, null, "NINECHARS"));
            // Ports outside 1 to 65535 are refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new GatewayConnection("localhost", 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new GatewayConnection("localhost", 65536));
            Assert.Throws<ArgumentOutOfRangeException>(() => new GatewayConnection("localhost", standIn.Gateway.Port, 3601));
            // None of these refusals reach the gateway, since the log holds no handshake.
            Assert.DoesNotContain("HANDSHAKE", standIn.Log);
        }

        [Fact]
        public void ListSystemsGivesTheSystemsWithTheirDescriptions()
        {
            using var standIn = new StandIn();
            var systems = standIn.Connect().ListSystems();

            // A StandIn built without arguments offers two systems.
            Assert.Equal(new[] { "SYSA", "SYSB" }, systems.Select(s => s.Name));
            Assert.Equal(new[] { "First system", "Second system" }, systems.Select(s => s.Description));
        }

        [Fact]
        public void MoreThan50SystemsComeBackWhole()
        {
            // withSystems false starts the gateway with no systems, so the test controls the whole
            // list.
            using var standIn = new StandIn(withSystems: false);
            for (int i = 0; i < 60; i++)
                standIn.Gateway.AddSystem("SYS" + i, "System number " + i);

            var systems = standIn.Connect().ListSystems();

            Assert.Equal(60, systems.Count);
            Assert.Equal("SYS59", systems[59].Name);
            Assert.Equal("System number 59", systems[59].Description);
            // The first listing asks for 50 and is answered with a count of 60 and a nonzero rc;
            // the client then asks again for exactly 60, which succeeds.
            Assert.Contains("LISTSYSTEMS wanted=50 count=60 rc=-25", standIn.Log);
            Assert.Contains("LISTSYSTEMS wanted=60 count=60 rc=0", standIn.Log);
        }

        [Fact]
        public void NoSystemsGiveAnEmptyList()
        {
            using var standIn = new StandIn(withSystems: false);
            // No systems give an empty list rather than null.
            Assert.Empty(standIn.Connect().ListSystems());
        }

        [Fact]
        public void EchoReturnsTheCommareaUpperCased()
        {
            using var standIn = new StandIn();
            var request = new EciRequest { Program = "ECHO", ServerName = "SYSA", UserId = "ALICE", Password = "SECRET1" };
            request.SetCommareaData(Encoding.ASCII.GetBytes("hello"));

            int rc = standIn.Connect().Flow(request);

            Assert.Equal(0, rc);
            Assert.Equal(EciReturnCode.EciNoError, request.EciReturnCode);
            // The reply replaces the request's COMMAREA, so the same request object now holds the
            // upper-cased text.
            Assert.Equal("HELLO", Encoding.ASCII.GetString(request.GetCommareaData()));
        }

        [Fact]
        public void OutboundAndInboundLengthsAreHonoured()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            // CommareaOutboundLength 2 sends only 2 of the 5 bytes, logged as commarea=2/5; the
            // echo upper-cases those two, and the buffer keeps its length of 5 with zeros after
            // them.
            var outbound = new EciRequest { Program = "ECHO", CommareaOutboundLength = 2 };
            outbound.SetCommareaData(Encoding.ASCII.GetBytes("hello"));
            connection.Flow(outbound);
            Assert.Equal(new byte[] { (byte)'H', (byte)'E', 0, 0, 0 }, outbound.GetCommareaData());
            Assert.Contains("commarea=2/5", standIn.Log);

            // CommareaInboundLength 3 keeps 3 reply bytes, so the buffer ends as HEL followed by
            // two zeros, and the property still reads 3 afterwards.
            var inbound = new EciRequest { Program = "ECHO", CommareaInboundLength = 3 };
            inbound.SetCommareaData(Encoding.ASCII.GetBytes("hello"));
            connection.Flow(inbound);
            Assert.Equal(new byte[] { (byte)'H', (byte)'E', (byte)'L', 0, 0 }, inbound.GetCommareaData());
            Assert.Equal(3, inbound.CommareaInboundLength);
        }

        [Fact]
        public void AClearedMirrorTransIdGoesOutAsAPlainCallAgain()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();
            // With MirrorTransId set the call goes out as call type 12 with that id as transid;
            // clearing it and setting TransId sends call type 1, so one request object can be
            // reused.
            var request = new EciRequest { Program = "ECHO", MirrorTransId = "MIRR" };

            connection.Flow(request);
            request.MirrorTransId = null;
            request.TransId = "TRN1";
            connection.Flow(request);

            string log = standIn.Log;
            Assert.Contains("ECI calltype=12 server= program=ECHO transid=MIRR", log);
            Assert.Contains("ECI calltype=1 server= program=ECHO transid=TRN1", log);
        }

        [Fact]
        public void EciErrorsComeBackAsReturnCodes()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            var abend = new EciRequest { Program = "NOSUCH" };
            // Flow returns the ECI return code as an int, and the request also holds the abend
            // code and the enum name in ReturnCodeString.
            Assert.Equal((int)EciReturnCode.EciErrTransactionAbend, connection.Flow(abend));
            Assert.Equal("AEI0", abend.AbendCode);
            Assert.Equal("EciErrTransactionAbend", abend.ReturnCodeString);

            var unknownServer = new EciRequest { Program = "ECHO", ServerName = "NOSYS" };
            connection.Flow(unknownServer);
            Assert.Equal(EciReturnCode.EciErrUnknownServer, unknownServer.EciReturnCode);

            var wrongPassword = new EciRequest { Program = "ECHO", UserId = "ALICE", Password = "WRONG" };
            wrongPassword.SetCommareaData(new byte[] { 1 });
            connection.Flow(wrongPassword);
            Assert.Equal(EciReturnCode.EciErrSecurityError, wrongPassword.EciReturnCode);
            // After a security error the COMMAREA is null, not the byte that was sent.
            Assert.Null(wrongPassword.GetCommareaData());
        }

        [Fact]
        public void EchoOfAChannelModifiesDeletesAndAddsContainers()
        {
            using var standIn = new StandIn();
            using var channel = new Channel("CHAN");
            channel.CreateContainer("TEXT", "hello");
            channel.CreateContainer("BITS", new byte[] { 1, 2, 3 });
            channel.CreateContainer("DISCARD", "gone");
            var request = new EciRequest { Program = "ECHO", Channel = channel };

            // The reply updates the caller's Channel object in place, changing, removing and
            // adding containers by name.
            standIn.Connect().Flow(request);

            Assert.Equal(EciReturnCode.EciNoError, request.EciReturnCode);
            Assert.Equal("HELLO", channel.GetContainer("TEXT").GetCharData());
            Assert.Equal(new byte[] { 3, 2, 1 }, channel.GetContainer("BITS").GetBitData());
            Assert.Throws<ContainerNotFoundException>(() => channel.GetContainer("DISCARD"));
            Container summary = channel.GetContainer("SUMMARY");
            Assert.Equal(ContainerType.CHAR, summary.Type);
            // SUMMARY holds the comma-separated names of the three containers sent, DISCARD
            // included; their order is not fixed, so they are sorted before comparing.
            Assert.Equal(new[] { "BITS", "DISCARD", "TEXT" }, summary.GetCharData().Split(',').OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void ACharContainerInCcsid37KeepsItsTextBothWays()
        {
            using var standIn = new StandIn();
            using var channel = new Channel("CHAN");
            // "abc" in EBCDIC code page 37.
            channel.CreateContainer("EBCDIC", new byte[] { 0x81, 0x82, 0x83 }, 37);
            var request = new EciRequest { Program = "ECHO", Channel = channel };

            standIn.Connect().Flow(request);

            Container echoed = channel.GetContainer("EBCDIC");
            // The echoed container keeps CCSID 37 and its text reads back upper-cased, so the
            // conversion holds both outbound and inbound.
            Assert.Equal(37, echoed.Ccsid);
            Assert.Equal("ABC", echoed.GetCharData());
        }

        [Fact]
        public void ADisposedChannelIsNotSent()
        {
            using var standIn = new StandIn();
            var channel = new Channel("GONE");
            channel.CreateContainer("TEXT", "hello");
            channel.Dispose();
            // A disposed channel is left off the request: the call still succeeds and the log
            // shows channel=none.
            var request = new EciRequest { Program = "ECHO", Channel = channel };

            standIn.Connect().Flow(request);

            Assert.Equal(EciReturnCode.EciNoError, request.EciReturnCode);
            Assert.Contains("channel=none", standIn.Log);
            Assert.DoesNotContain("channel=GONE", standIn.Log);
        }

        [Fact]
        public void AUnitOfWorkIsOpenedContinuedAndCommitted()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            // EciExtended opens a unit of work, and the reply sets a nonzero LuwToken that later
            // requests pass back.
            var first = new EciRequest { Program = "ECHO", ExtendMode = EciExtendMode.EciExtended };
            connection.Flow(first);
            Assert.Equal(EciReturnCode.EciNoError, first.EciReturnCode);
            int token = first.LuwToken;
            Assert.NotEqual(0, token);

            // A continued call keeps the same token.
            var second = new EciRequest { Program = "ECHO", ExtendMode = EciExtendMode.EciExtended, LuwToken = token };
            connection.Flow(second);
            Assert.Equal(EciReturnCode.EciNoError, second.EciReturnCode);
            Assert.Equal(token, second.LuwToken);

            // EciCommit ends the unit of work; it names no program, and its 2-byte COMMAREA is not
            // sent.
            var commit = new EciRequest { ExtendMode = EciExtendMode.EciCommit, LuwToken = token };
            commit.SetCommareaData(new byte[] { 1, 2 });
            connection.Flow(commit);
            Assert.Equal(EciReturnCode.EciNoError, commit.EciReturnCode);
            // A commit carries no COMMAREA bytes.
            Assert.Contains("extend=2 token=" + token + " commarea=0/2", standIn.Log);

            var after = new EciRequest { Program = "ECHO", ExtendMode = EciExtendMode.EciExtended, LuwToken = token };
            connection.Flow(after);
            // Once committed, the token is no longer known, so a further extended call gets
            // EciErrLuwToken.
            Assert.Equal(EciReturnCode.EciErrLuwToken, after.EciReturnCode);
        }

        [Fact]
        public void AnUnknownTokenIsRefused()
        {
            using var standIn = new StandIn();
            // A token that was never issued is refused the same way.
            var request = new EciRequest { Program = "ECHO", ExtendMode = EciExtendMode.EciExtended, LuwToken = 4711 };
            standIn.Connect().Flow(request);
            Assert.Equal(EciReturnCode.EciErrLuwToken, request.EciReturnCode);
        }

        [Fact]
        public void VerifyGivesTheTimesAndTheInvalidCount()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            var wrong = new EsiVerifyRequest("ALICE", "WRONG", "SYSA");
            connection.Flow(wrong);
            Assert.Equal(EsiReturnCode.EsiErrPasswordInvalid, wrong.EsiReturnCode);
            // A failed verify leaves LastVerified null.
            Assert.Null(wrong.LastVerified);

            // The accepted window runs from one second before the call to one second after it.
            DateTime before = DateTime.Now.AddSeconds(-1);
            var verify = new EsiVerifyRequest("ALICE", "SECRET1", "SYSA");
            Assert.Equal(0, connection.Flow(verify));
            Assert.Equal(EsiReturnCode.EsiNoError, verify.EsiReturnCode);
            Assert.InRange(verify.LastVerified.Value, before, DateTime.Now.AddSeconds(1));
            Assert.True(verify.PasswordExpiresSet);
            // The password expiry lies more than 89 days after the verify time.
            Assert.True(verify.PasswordExpires > verify.LastVerified.Value.AddDays(89));
            Assert.True(verify.LastAccessed <= verify.LastVerified);
            // InvalidCount is 1 after the single wrong-password verify made earlier in this test.
            Assert.Equal(1, verify.InvalidCount);
        }

        [Fact]
        public void VerifyErrorsComeBackAsReturnCodes()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            var unknownUser = new EsiVerifyRequest("BOB", "SECRET1", "SYSA");
            connection.Flow(unknownUser);
            Assert.Equal(EsiReturnCode.EsiErrUseridInvalid, unknownUser.EsiReturnCode);
            // ReturnCodeString gives the enum member name of the ESI return code.
            Assert.Equal("EsiErrUseridInvalid", unknownUser.ReturnCodeString);

            var unknownServer = new EsiVerifyRequest("ALICE", "SECRET1", "NOSYS");
            connection.Flow(unknownServer);
            Assert.Equal(EsiReturnCode.EsiErrUnknownServer, unknownServer.EsiReturnCode);

            var noPassword = new EsiVerifyRequest("ALICE", null, "SYSA");
            connection.Flow(noPassword);
            // A null password is reported as a return code, not thrown.
            Assert.Equal(EsiReturnCode.EsiErrNullPassword, noPassword.EsiReturnCode);
        }

        [Fact]
        public void ChangeReplacesThePassword()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            var change = new EsiChangeRequest("ALICE", "SECRET1", "NEWSECRET", "SYSA");
            connection.Flow(change);
            Assert.Equal(EsiReturnCode.EsiNoError, change.EsiReturnCode);

            // After the change, the old password is refused and the new one accepted.
            var oldPassword = new EsiVerifyRequest("ALICE", "SECRET1", "SYSA");
            connection.Flow(oldPassword);
            Assert.Equal(EsiReturnCode.EsiErrPasswordInvalid, oldPassword.EsiReturnCode);

            var newPassword = new EsiVerifyRequest("ALICE", "NEWSECRET", "SYSA");
            connection.Flow(newPassword);
            Assert.Equal(EsiReturnCode.EsiNoError, newPassword.EsiReturnCode);

            var noNewPassword = new EsiChangeRequest("ALICE", "NEWSECRET", null, "SYSA");
            connection.Flow(noNewPassword);
            // A null new password is reported as EsiErrNullNewPassword.
            Assert.Equal(EsiReturnCode.EsiErrNullNewPassword, noNewPassword.EsiReturnCode);
        }

        [Fact]
        public void AnErrorReplyThrowsWithTheGatewayReturnCode()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            // The unknown request type XYZ is answered with an error reply, which Flow turns into
            // a GatewayException that carries the return code.
            var e = Assert.Throws<GatewayException>(() => connection.Flow(new RawRequest("XYZ", 1)));
            Assert.Equal(GatewayReturnCode.CtgErrInvalidRequestType, e.ReturnCode);

            // The connection goes on working.
            Assert.Equal(2, connection.ListSystems().Count);
        }

        [Fact]
        public void AnExceptionReplyThrowsWithItsText()
        {
            using var standIn = new StandIn();
            // Call type 99 gets an exception reply, and its text becomes the exception message.
            var e = Assert.Throws<GatewayException>(() => standIn.Connect().Flow(new RawRequest("ECI", 99)));
            Assert.Contains("Unsupported ECI call type 99", e.Message);
        }

        [Fact]
        public void AStoppedGatewayClosesTheConnection()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            standIn.Gateway.Stop();

            // The connection notices the stopped gateway on its own, so IsOpen is polled with
            // Eventually rather than checked once.
            Assert.True(StandIn.Eventually(() => !connection.IsOpen));
            var e = Assert.Throws<ObjectDisposedException>(() => connection.Flow(new EciRequest { Program = "ECHO" }));
            // The message tells a close by the gateway apart from a local Close.
            Assert.Contains("closed by the gateway", e.Message);
        }

        [Fact]
        public void ThePingIsAnsweredAndRequestsGoOn()
        {
            using var standIn = new StandIn();
            var connection = standIn.Connect();

            // The log line shows the client answered the gateway's ping; the request afterwards
            // shows that answering did not disturb normal flows.
            Assert.True(StandIn.Eventually(() => standIn.Log.Contains("PONG id=2147483647")));
            Assert.Equal(2, connection.ListSystems().Count);
            Assert.True(connection.IsOpen);
        }

        /// <summary>A request of any type whose body is one call type.</summary>
        private sealed class RawRequest : GatewayRequest
        {
            /// <summary>
            /// The single int written as the request body.
            /// </summary>
            private readonly int callType;

            /// <summary>
            /// The base constructor receives the request type string, which can be one the gateway
            /// does not know.
            /// </summary>
            public RawRequest(string requestType, int callType) : base(requestType)
            {
                this.callType = callType;
            }

            internal override void WriteObject(JavaStreamWriter writer)
            {
                // The body holds nothing but the call type, whatever the request type.
                writer.WriteInt(callType);
            }

            /// <summary>
            /// Nothing is read from a reply body, since these requests are used only where the
            /// reply is an error or exception.
            /// </summary>
            internal override void ReadObject(JavaStreamReader reader)
            {
            }
        }
    }
}
