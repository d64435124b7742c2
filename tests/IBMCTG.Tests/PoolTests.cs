/*
 * Tests GatewayConnectionPool against a StandIn gateway: lending and returning connections,
 * opening up to the maximum, waiting with a timeout, closing idle and aged connections, replacing
 * failed ones, and shutting down. Calling Close on a lent connection returns it to the pool and
 * keeps it open, while the pool's own Close really closes connections. Several tests race threads
 * against each other and use FixedTraceParent's events, the HeldPool subclass and the reflected
 * socket field to fix the order of events or to fail a connection from outside its API.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using IBM.CTG;
using Xunit;

namespace IBMCTG.Tests
{
    public class PoolTests
    {
        [Fact]
        public void ThePoolLendsTheLastReturnedConnectionAndOpensUpToTheMaximum()
        {
            using var standIn = new StandIn();
            // ConnectionPoolProperties(2, 3) gives a minimum of 2 and a maximum of 3, and the 2
            // are opened when the pool is built.
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(2, 3));
            try
            {
                Assert.Equal(2, pool.ConnectionCount);
                Assert.Equal(2, pool.AvailableCount);

                GatewayConnection a = pool.GetConnection();
                GatewayConnection b = pool.GetConnection();
                // The third borrow opens a new connection because none is free and the count is
                // below the maximum.
                GatewayConnection c = pool.GetConnection();
                Assert.Equal(3, pool.ConnectionCount);
                Assert.Equal(0, pool.AvailableCount);
                Assert.Equal(2, c.ListSystems().Count);

                // Close on a lent connection hands it back to the pool, which leaves it open.
                b.Close();
                a.Close();
                Assert.True(a.IsOpen);
                Assert.Equal(2, pool.AvailableCount);
                // Free connections are lent last returned first: a was returned after b, so it
                // comes out first.
                Assert.Same(a, pool.GetConnection());
                Assert.Same(b, pool.GetConnection());
            }
            finally
            {
                pool.Close();
            }
        }

        [Fact]
        public void GetConnectionTimesOutWhenEveryConnectionIsLent()
        {
            using var standIn = new StandIn();
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1));
            try
            {
                pool.GetConnection();
                var watch = Stopwatch.StartNew();
                // With the only connection lent, GetConnection(1) waits before throwing; the
                // elapsed range of 900 to 5000 ms shows that it waited about a second rather than
                // failing at once or hanging.
                Assert.Throws<GatewayException>(() => pool.GetConnection(1));
                Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
            }
            finally
            {
                pool.Close();
            }
        }

        [Fact]
        public void IdleConnectionsAboveTheMinimumAreClosed()
        {
            using var standIn = new StandIn();
            // Once all three are returned and idle, the pool shrinks back to its minimum of 1, and
            // the remaining connection still works.
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 3) { IdleTimeout = 1 });
            try
            {
                GatewayConnection[] lent = { pool.GetConnection(), pool.GetConnection(), pool.GetConnection() };
                foreach (GatewayConnection connection in lent)
                    connection.Close();
                Assert.Equal(3, pool.ConnectionCount);

                Assert.True(StandIn.Eventually(() => pool.ConnectionCount == 1));
                Assert.Equal(2, pool.GetConnection().ListSystems().Count);
            }
            finally
            {
                pool.Close();
            }
        }

        [Fact]
        public void AgedConnectionsAreReplaced()
        {
            using var standIn = new StandIn();
            // The returned connection ages out, so the pool closes it and opens a new one to keep
            // its minimum of 1 free.
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1) { AgedTimeout = 1 });
            try
            {
                GatewayConnection first = pool.GetConnection();
                first.Close();

                Assert.True(StandIn.Eventually(() => !first.IsOpen && pool.AvailableCount == 1));
                GatewayConnection second = pool.GetConnection();
                Assert.NotSame(first, second);
                Assert.Equal(2, second.ListSystems().Count);
            }
            finally
            {
                pool.Close();
            }
        }

        [Fact]
        public void CloseClosesEveryConnectionAndFailsWaitingCalls()
        {
            using var standIn = new StandIn();
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1));
            GatewayConnection lent = pool.GetConnection();
            // Set on the waiter thread and read only after Join, which orders the write before the
            // read.
            Exception caught = null;
            var waiter = new Thread(() =>
            {
                try { pool.GetConnection(); }
                catch (Exception e) { caught = e; }
            });
            waiter.Start();
            // The sleep lets the waiter block in GetConnection before Close runs.
            Thread.Sleep(300);

            pool.Close();

            Assert.True(waiter.Join(5000));
            Assert.IsType<ObjectDisposedException>(caught);
            // The pool's Close also closes a connection that is still lent out.
            Assert.False(lent.IsOpen);
            Assert.Equal(0, pool.ConnectionCount);
            Assert.Throws<ObjectDisposedException>(() => pool.GetConnection());
        }

        [Fact]
        public void CloseEndsThePoolThreadThatAReturnJustWoke()
        {
            using var standIn = new StandIn();
            // The race is repeated 100 times so that both orders of the pool thread and Close are
            // likely to be exercised.
            for (int i = 0; i < 100; i++)
            {
                var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1));
                // Returning pulses the pool thread, which then races Close for the lock.
                pool.GetConnection().Close();
                // Close runs on a task with a five-second wait, so a hang fails the test with its
                // pass number instead of blocking the run.
                Assert.True(System.Threading.Tasks.Task.Run(() => pool.Close()).Wait(5000), "Close hung in pass " + i);
            }
        }

        [Fact]
        public void ReturningAConnectionFailsARequestThatIsBeingSent()
        {
            using var standIn = new StandIn();
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1));
            GatewayConnection connection = pool.GetConnection();
            Exception failure = null;
            var flow = new Thread(() =>
            {
                try { connection.Flow(new EciRequest { Program = "ECHO" }); }
                catch (Exception e) { failure = e; }
            });
            var close = new Thread(() => connection.Close());
            // Entered signals that the flow has reached its trace parent, and Hold keeps it there
            // until set.
            FixedTraceParent.Entered = new ManualResetEventSlim();
            FixedTraceParent.Hold = new ManualResetEventSlim();
            bool ended = false;
            try
            {
                // The request is being sent, held in its trace parent, when Close starts.
                flow.Start();
                Assert.True(FixedTraceParent.Entered.Wait(5000));
                close.Start();
                // The sleep lets Close start while the request is still held, and only then is the
                // request released.
                Thread.Sleep(300);
                FixedTraceParent.Hold.Set();

                ended = close.Join(5000) && flow.Join(5000);
                Assert.True(ended, "Close and Flow deadlocked");
                // The request in progress fails with CtgErrGatewayClosed, and the connection still
                // goes back to the pool, which lends the same object again.
                Assert.Equal(GatewayReturnCode.CtgErrGatewayClosed, Assert.IsType<GatewayException>(failure).ReturnCode);
                Assert.Same(connection, pool.GetConnection());
            }
            finally
            {
                // Hold is static, so clearing it keeps later flows from being held.
                FixedTraceParent.Hold = null;
                // A deadlocked connection would hang the pool's Close too.
                if (ended)
                    pool.Close();
            }
        }

        [Fact]
        public void AWaitingBorrowerGetsTheRoomThatAFailedConnectionLeaves()
        {
            using var standIn = new StandIn();
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 2));
            try
            {
                GatewayConnection failing = pool.GetConnection();
                // Both connections allowed by the maximum of 2 are now lent, so the next borrower
                // has to wait.
                pool.GetConnection();
                GatewayConnection borrowed = null;
                var borrower = new Thread(() =>
                {
                    try { borrowed = pool.GetConnection(); }
                    catch (ObjectDisposedException) { }
                });
                borrower.Start();
                Thread.Sleep(300);

                // The pool thread waits too, and the failed connection leaves the pool at its minimum.
                Socket(failing).Shutdown(SocketShutdown.Both);

                // The failed connection frees a place under the maximum, so the pool can open one
                // more for the waiting borrower.
                Assert.True(borrower.Join(5000), "The borrower was not woken");
                Assert.Equal(2, borrowed.ListSystems().Count);
            }
            finally
            {
                pool.Close();
            }
        }

        [Fact]
        public void CloseWhileThePoolThreadOpensAConnectionClosesThatConnection()
        {
            using var standIn = new StandIn();
            var pool = new HeldPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1));
            GatewayConnection first = pool.GetConnection();
            first.Close();
            // first has already been returned; once its socket is shut down the pool replaces it,
            // and that opening blocks in HeldPool after setting Opening.
            pool.Hold = true;
            Socket(first).Shutdown(SocketShutdown.Both);
            Assert.True(pool.Opening.Wait(5000));

            // Close starts while the opening is still blocked, and Release then lets the opening
            // finish.
            var close = System.Threading.Tasks.Task.Run(() => pool.Close());
            Thread.Sleep(300);
            pool.Release.Set();

            Assert.True(close.Wait(5000), "Close hung");
            // The connection opened after Close began is closed rather than kept in the pool;
            // Opened is polled because the pool thread finishes it on its own.
            Assert.Equal(0, pool.ConnectionCount);
            Assert.True(StandIn.Eventually(() => pool.Opened != null && !pool.Opened.IsOpen));
        }

        private static Socket Socket(GatewayConnection connection)
        {
            // Reads the private socket field by reflection so a test can shut the socket down and
            // fail the connection without going through its API.
            return (Socket)typeof(GatewayConnection).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        }

        /// <summary>A pool whose next opening, once Hold is set, waits for Release.</summary>
        private sealed class HeldPool : GatewayConnectionPool
        {
            /// <summary>
            /// Opening tells the test that a held opening has begun; Release lets it go on.
            /// </summary>
            public readonly ManualResetEventSlim Opening = new ManualResetEventSlim(), Release = new ManualResetEventSlim();
            /// <summary>
            /// Volatile because the test thread sets it and the pool thread reads it.
            /// </summary>
            public volatile bool Hold;
            /// <summary>
            /// Written by the pool thread when a held opening completes.
            /// </summary>
            public GatewayConnection Opened;

            public HeldPool(string hostName, int port, ConnectionPoolProperties properties) : base(hostName, port, properties)
            {
            }

            internal override GatewayConnection CreateConnection(int timeout)
            {
                // Without Hold, opening works as in the base pool.
                if (!Hold)
                    return base.CreateConnection(timeout);
                Opening.Set();
                Release.Wait();
                // The connection is kept in Opened so the test can check that Close shut it.
                return Opened = base.CreateConnection(timeout);
            }
        }

        [Fact]
        public void CloseWithATimeoutWaitsForLentConnections()
        {
            using var standIn = new StandIn();
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 1));
            GatewayConnection lent = pool.GetConnection();
            var returner = new Thread(() => { Thread.Sleep(500); lent.Close(); });
            returner.Start();

            var watch = Stopwatch.StartNew();
            // Close(10) waits for the lent connection to come back instead of ending at once; it
            // returns after the returner's half-second sleep and well within the limit.
            pool.Close(10);

            Assert.InRange(watch.ElapsedMilliseconds, 400, 9000);
            returner.Join();
            // The connection returned during Close ends up closed.
            Assert.False(lent.IsOpen);
        }

        [Fact]
        public void AFailedConnectionLeavesTheOthersInTheirOrder()
        {
            using var standIn = new StandIn();
            var pool = new GatewayConnectionPool("localhost", standIn.Gateway.Port, new ConnectionPoolProperties(1, 3));
            try
            {
                GatewayConnection x = pool.GetConnection();
                GatewayConnection y = pool.GetConnection();
                GatewayConnection z = pool.GetConnection();
                // Returned in the order x, y, z, so z is on top of the free stack.
                x.Close();
                y.Close();
                z.Close();

                // The middle connection of the free stack fails.
                Socket(y).Shutdown(SocketShutdown.Both);

                // Once y is dropped, z and x remain and are still lent last returned first.
                Assert.True(StandIn.Eventually(() => pool.ConnectionCount == 2));
                Assert.Same(z, pool.GetConnection());
                Assert.Same(x, pool.GetConnection());
            }
            finally
            {
                pool.Close();
            }
        }
    }
}
