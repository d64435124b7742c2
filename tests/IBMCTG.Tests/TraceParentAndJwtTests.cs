using System;
using System.Text;
using System.Threading;
using IBM.CTG;
using Xunit;

namespace IBMCTG.Tests
{
    /// <summary>The type that the tests' appsettings.json names as TraceParent.</summary>
    public class FixedTraceParent : TraceParentInterface
    {
        public const string Value = "00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01";

        /// <summary>When a test sets Hold, each call sets Entered and then waits for Hold.</summary>
        internal static ManualResetEventSlim Hold, Entered;

        public string getTraceParent(string requestEvent)
        {
            // Entered is set before waiting so a test learns that a call is parked, and Entered
            // must not be null whenever Hold is set.
            if (Hold != null)
            {
                Entered.Set();
                Hold.Wait();
            }
            return Value;
        }
    }

    public class TraceParentAndJwtTests
    {
        [Fact]
        public void EachEciRequestCarriesTheTraceParentAndTheAdapterId()
        {
            using var standIn = new StandIn();
            standIn.Connect().Flow(new EciRequest { Program = "ECHO" });

            // The adapter id must start with a non-space and contain no '=', and with no token set
            // the log shows jwt=none.
            Assert.Matches("traceparent=" + FixedTraceParent.Value + @" adapterid=\S[^=]* " + GatewayRequest.ProductVersionMask + " jwt=none rc=0", standIn.Log);
        }

        [Fact]
        public void AJwtGoesOutWithTheNextCall()
        {
            using var standIn = new StandIn();
            var request = new EciRequest { Program = "ECHO" };
            request.SetJWTToken("aaa.bbb.ccc");
            request.SetCommareaData(Encoding.ASCII.GetBytes("jwt"));

            standIn.Connect().Flow(request);

            Assert.Equal(EciReturnCode.EciNoError, request.EciReturnCode);
            Assert.Equal("JWT", Encoding.ASCII.GetString(request.GetCommareaData()));
            // The gateway logs the accepted token as it was set.
            Assert.Contains("jwt=aaa.bbb.ccc rc=0", standIn.Log);
        }

        [Fact]
        public void AMalformedJwtIsASecurityError()
        {
            using var standIn = new StandIn();
            var request = new EciRequest { Program = "ECHO", JWTToken = "not-a-token" };

            standIn.Connect().Flow(request);

            Assert.Equal(EciReturnCode.EciErrSecurityError, request.EciReturnCode);
            // The bad token doesn't throw, and the failure comes back in the two return codes of
            // the request.
            Assert.Equal(EciReturnCode2.EciErr2JWTInvalid, request.EciReturnCode2);
        }

        [Fact]
        public void ATokenOverTheConfiguredLimitLeavesTheAcceptedOneInPlace()
        {
            using var standIn = new StandIn();
            // The variable is process-wide, which is why it is cleared in finally: "aaa.bbb.ccc"
            // is 11 characters and fits the limit of 12, while "aaaa.bbbb.cccc" is 14 and is
            // refused.
            Environment.SetEnvironmentVariable("CTG_JWT_MAX_LENGTH", "12");
            try
            {
                var request = new EciRequest { Program = "ECHO" };
                request.SetJWTToken("aaa.bbb.ccc");
                Assert.Throws<ArgumentOutOfRangeException>(() => request.SetJWTToken("aaaa.bbbb.cccc"));

                // The refused set left the 11-character token on the request, and that token is
                // the one that flows.
                standIn.Connect().Flow(request);

                Assert.Equal(EciReturnCode.EciNoError, request.EciReturnCode);
                Assert.Contains("jwt=aaa.bbb.ccc rc=0", standIn.Log);
            }
            finally
            {
                // Setting null removes the variable, so later tests see the default limit again.
                Environment.SetEnvironmentVariable("CTG_JWT_MAX_LENGTH", null);
            }
        }
    }
}
