using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace IBM.CTG
{
    /// <summary>
    /// <para>A GatewayConnection object is used to connect to and communicate with a CICS Transaction Gateway.</para>
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public class GatewayConnection : IDisposable
    {
        private string gwyHost;
        private int gwyPort;
        private Socket socket;
        private Stream connStream;
        private Thread replyThread;
        private Dictionary<int, GatewayRequest> requestTable;
        private int nextId;
        private string applid;
        private string applidQualifier;
        private bool closeCalled = false;
        private GatewayConnectionPool pool = null;
        private DateTime openTime;
        private DateTime idleTime;
        private string tracingProgram = null;

        // Because we create an instance of this class ourselves, we need a way to prevent the default
        // constructor from being available.
        internal GatewayConnection()
        {
        }

        /// <summary>
        /// <para>Constructs a GatewayConnection object and connects it to the specified host and port.</para>
        /// </summary>
        /// <param name="hostName">The name of the host on which the CICS Transaction Gateway is running.</param>
        /// <param name="port">The port number on which the CICS Transaction Gateway is listening.</param>
        /// <exception cref="System.ArgumentNullException">If hostName is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">If port is not a valid port number.</exception>
        /// <exception cref="System.Net.Sockets.SocketException">If a socket level error occurs, such as failing to connect to the specified host/port pair.</exception>
        /// <exception cref="GatewayException">If any error occurs during the handshake with the Gateway daemon.</exception>
        public GatewayConnection(string hostName, int port)
        : this(hostName, port, 0, null, null)
        {
        }

        /// <summary>
        /// <para>Constructs a GatewayConnection object and connects it to the specified host and port.</para>
        /// </summary>
        /// <param name="hostName">The name of the host on which the CICS Transaction Gateway is running.</param>
        /// <param name="port">The port number on which the CICS Transaction Gateway is listening.</param>
        /// <param name="timeout">The connection timeout in seconds.</param>
        /// <exception cref="System.ArgumentNullException">If hostName is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">If port is not a valid port number or timeout is out of range (should be between 0 and 3600 secs inclusive).</exception>
        /// <exception cref="System.Net.Sockets.SocketException">If a socket level error occurs, such as failing to connect to the specified host/port pair.</exception>
        /// <exception cref="GatewayException">If any error occurs during the handshake with the Gateway daemon.</exception>
        public GatewayConnection(string hostName, int port, int timeout)
        : this(hostName, port, timeout, null, null)
        {
        }

        /// <summary>
        /// <para>Constructs a GatewayConnection object and connects it to the specified host and port.</para>
        /// </summary>
        /// <param name="hostName">The name of the host on which the CICS Transaction Gateway is running.</param>
        /// <param name="port">The port number on which the CICS Transaction Gateway is listening.</param>
        /// <param name="timeout">The connection timeout in seconds.</param>
        /// <param name="applid">The application identifier (ApplId) that will be used by the Gateway to secure our session with the CICS server (ECIRequest.Call, ECIRequest.Cancel, EPIRequest.GetState etc.).</param>
        /// <param name="applidQualifier">An optional applid qualifier that, when  applied to the ApplId, specifies an additional level of security for our server session.</param>
        /// <exception cref="System.ArgumentNullException">If hostName is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">If port is not a valid port number or timeout is out of range (should be between 0 and 3600 secs inclusive).</exception>
        /// <exception cref="ClientConfigurationException">If the CtgApplid or CtgApplidQualifier config file key is bigger than 8 characters.</exception>
        /// <exception cref="System.ArgumentException">If the Applid or ApplidQualifier is bigger than 8 characters.</exception>
        /// <exception cref="System.Net.Sockets.SocketException">If a socket level error occurs, such as failing to connect to the specified host/port pair.</exception>
        /// <exception cref="GatewayException">If any error occurs during the handshake with the Gateway daemon.</exception>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public GatewayConnection(string hostName, int port, int timeout, string applid, string applidQualifier)
        {
            // The whole connect, handshake and reply thread setup happens inside the constructor,
            // so a constructed object is either fully open or the constructor has thrown.
            Trace.Entry(this, 4352, "GatewayConnection", hostName, port, timeout, applid, applidQualifier);
            this.Connect(hostName, port, timeout, applid, applidQualifier);
            Trace.Exit(this, 4353, "GatewayConnection");
        }

        // Since these params can be specified either in the web.config/app.config or in the API, this method was split into another to
        // perform the validations, read the config file, etc.
        // All params are validated at this method except applid and applidQualifier, that are validated when read in the config file or
        // specified through arguments.
        internal void Connect(string hostName, int port, int timeout, string applid, string applidQualifier)
        {
            Trace.Entry(this, 4399, "Connect", hostName, port, timeout, applid, applidQualifier);

            // Validate hostName and port
            if (hostName == null)
            {
                ArgumentNullException e = new ArgumentNullException("hostName");
                Trace.Exc(this, 4388, e);
                throw e;
            }
            else
                this.gwyHost = hostName;
            // Ports run from 1 to 65535 inclusive, so 0 is rejected along with negatives.
            if (port < 1 || port > IPEndPoint.MaxPort)
            {
                ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("port", string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_Range, "port", 1, IPEndPoint.MaxPort));
                Trace.Exc(this, 4389, e);
                throw e;
            }
            else
                this.gwyPort = port;
            // The timeout is in seconds, from 0 to 3600. Zero means wait without limit, and 3600
            // becomes 3,600,000 ms after the conversion below, which still fits in an int.
            if (timeout < 0 || timeout > 3600)
            {
                ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("timeout", string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_Range, "timeout", 0, 3600));
                Trace.Exc(this, 4390, e);
                throw e;
            }

            // try to get applid and applidQualifier params (only applies to browser/standalone mode)
            this.applid = ConfigurationManager.AppSettings["CtgApplid"];
            // A CtgApplid value in the config file takes precedence over the applid argument. When
            // the key is present the argument is ignored entirely, even if it is longer than 8
            // characters.
            if (this.applid != null)
            {
                if (this.applid.Length > 8)
                {
                    ClientConfigurationException e = new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "CtgApplid"));
                    Trace.Exc(this, 4393, e);
                    throw e;
                }
                else
                    Trace.Line(this, 4397, "CtgApplid read from configuration file: {0}", this.applid);
            }
            else
            {
                // Used only when the config key is absent. A null value is allowed and is passed
                // through to the handshake as is.
                this.applid = applid;
                if (this.applid != null && this.applid.Length > 8 )
                {
                    ArgumentException e = new ArgumentException(string.Format(CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "applid"));
                    Trace.Exc(this, 4394, e);
                    throw e;
                }
            }

            // This follows the same precedence rule as the applid: the config key wins over the
            // argument, and the limit is 8 characters.
            this.applidQualifier = ConfigurationManager.AppSettings["CtgApplidQualifier"];
            if (this.applidQualifier != null)
            {
                if (this.applidQualifier.Length > 8)
                {
                    ClientConfigurationException e = new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "CtgApplidQualifier"));
                    Trace.Exc(this, 4395, e);
                    throw e;
                }
                else
                    Trace.Line(this, 4398, "CtgApplidQualifier read from configuration file: {0}", this.applidQualifier);
            }
            else
            {
                this.applidQualifier = applidQualifier;
                if (this.applidQualifier != null && this.applidQualifier.Length > 8)
                {
                    ArgumentException e = new ArgumentException(string.Format(CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "applidQualifier"));
                    Trace.Exc(this, 4396, e);
                    throw e;
                }
            }

            // When the TraceParent key is absent this is null, and FlowRequest then skips the
            // trace-parent lookup on every request.
            this.tracingProgram = ConfigurationManager.AppSettings["TraceParent"];
            Trace.Line(this, 13119, "tracingProgram is : {0} ", tracingProgram);

            // Each Connect starts a fresh request table, and message ids restart from 0 for each
            // new socket.
            this.requestTable = new Dictionary<int, GatewayRequest>();
            this.nextId = 0;

            // reuse integer timeout param locally. Need to convert it from secs to millisecs anyway.
            timeout = timeout * 1000;
            // One budget covers DNS, the TCP connect and CompleteConnection together. For example,
            // with a 10 s timeout, if DNS takes 3000 ms and the connect takes 4000 ms, 3000 ms are
            // left for CompleteConnection.
            int milliRemainingTimeout = timeout;
            DateTime clientConfigurationStarted = DateTime.Now;

            // Resolve the host name and cache the ip address.
            IAsyncResult asyncHostResolve = Dns.BeginGetHostAddresses(gwyHost, null, null);

            // A timeout of 0 falls through to an unbounded wait on the resolution.
            if (timeout > 0)
            {
                // Blocks until either the host name resolution completes or the timeout timer pops.
                if (!asyncHostResolve.AsyncWaitHandle.WaitOne(milliRemainingTimeout, false))
                {
                    SocketException e = new SocketException((int)SocketError.TimedOut); // 10060-ltcpcon.h (None of the other 3 overloads would return the exact ECI error code, we have to pass the native int and cast it to SocketError enum)
                    Trace.Exc(this, 4386, e);
                    throw e;
                }
            }
            else
                asyncHostResolve.AsyncWaitHandle.WaitOne();

            // EndGetHostAddresses rethrows any resolution failure. An empty result is reported as
            // HostNotFound instead.
            IPAddress[] hostAddresses = Dns.EndGetHostAddresses(asyncHostResolve);
            if (hostAddresses.Length < 1)
            {
                SocketException  e = new SocketException((int)SocketError.HostNotFound); // 11001-ltcpcon.h
                Trace.Exc(this, 4387, e);
                throw e;
            }

            // Open the connection socket.
            socket = new Socket(hostAddresses[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
            IAsyncResult asyncConnect = socket.BeginConnect(hostAddresses[0], gwyPort, null, null);

            // The remaining time is recomputed after each stage, so a timeout can fire between
            // stages as well as during a wait. Each failure path closes the socket before
            // throwing.
            if (timeout > 0)
            {
                // Update the time left to connect and throw if the timeout pops.
                milliRemainingTimeout = timeout - (int)(DateTime.Now.Subtract(clientConfigurationStarted).TotalMilliseconds);
                if (milliRemainingTimeout < 1)
                {
                    socket.Close();
                    SocketException e = new SocketException((int)SocketError.TimedOut); // 10060-ltcpcon.h
                    Trace.Exc(this, 4385, e);
                    throw e;
                }
                Trace.Line(this, 4383, "Connect started, {0} milliseconds left to complete the connect before the specified timeout.", milliRemainingTimeout);

                //  Blocks until either the connection completes or the timeout timer pops.
                if (!asyncConnect.AsyncWaitHandle.WaitOne(milliRemainingTimeout, false))
                {
                    socket.Close();
                    SocketException e = new SocketException((int)SocketError.TimedOut); // 10060-ltcpcon.h
                    Trace.Exc(this, 4384, e);
                    throw e;
                }

                // Update the time left to connect and throw if the timeout pops.
                milliRemainingTimeout = timeout - (int)(DateTime.Now.Subtract(clientConfigurationStarted).TotalMilliseconds);
                if (milliRemainingTimeout < 1)
                {
                    socket.Close();
                    SocketException e = new SocketException((int)SocketError.TimedOut);// 10060-ltcpcon.h
                    Trace.Exc(this, 4401, e);
                    throw e;
                }
            }
            else
                asyncConnect.AsyncWaitHandle.WaitOne();

            try
            {
                // EndConnect surfaces the connect failure, if any, only after the wait has
                // completed.
                socket.EndConnect(asyncConnect);
            }
            catch (Exception e)
            {
                Trace.Exc(this, 4354, e);
                throw;
            }

            // Make the network stream for the connection.
            this.connStream = CompleteConnection(new NetworkStream(socket), milliRemainingTimeout);

            // The reply thread must be running before the handshake is sent, because Flow blocks
            // until that thread pulses the request. It is a background thread so it does not keep
            // the process alive.
            this.replyThread = new Thread(new ThreadStart(this.ReplyThread));
            this.replyThread.Name = "Reply-" + this.replyThread.ManagedThreadId;
            this.replyThread.IsBackground = true;
            this.replyThread.Start();

            // Do the handshake.
            HandshakeRequest hshake = new HandshakeRequest(this.applid, this.applidQualifier);
            // A failed handshake closes the socket before throwing, which ends the reply thread.
            // The field is read once, because the reply thread may have cleared it already.
            try
            {
                Flow(hshake);
            }
            catch (IOException e)
            {
                socket?.Close();
                GatewayException g = new GatewayException(String.Format(CultureInfo.CurrentCulture, Messages.HandshakeFlowFailed, e.Message), e);
                Trace.Exc(this, 4355, g);
                throw g;
            }
            catch (Exception)
            {
                socket?.Close();
                throw;
            }

            if (hshake.GatewayReturnCode != GatewayReturnCode.CtgNoError)
            {
                socket?.Close();
                GatewayException e = new GatewayException(Messages.GetRCMessage(hshake.GatewayReturnCode));
                Trace.Exc(this, 4356, e);
                throw e;
            }

            // The gateway may rewrite the applid and qualifier, and the values it returns replace
            // the ones that were sent.
            this.applid = hshake.Applid;
            this.applidQualifier = hshake.ApplidQualifier;
            this.openTime = idleTime = DateTime.Now;

            Trace.Exit(this, 4400, "Connect");
        }

        /// <summary>
        /// This is an extension point that can wrap the raw network stream. The result becomes
        /// connStream for every read and write on the connection.
        /// </summary>
        internal virtual Stream CompleteConnection(NetworkStream networkStream, int remainingTimeoutMs)
        {
            return networkStream;
        }

        /// <summary>
        /// <para>Accesses the name of the CICS Transaction Gateway host to which the connection is open.</para>
        /// </summary>
        public string HostName
        {
            get { return gwyHost; }
        }

        /// <summary>
        /// <para>Accesses the port number of the CICS Transaction Gateway to which the connection is open.</para>
        /// </summary>
        public int Port
        {
            get { return gwyPort; }
        }

        /// <summary>
        /// True if this connection is still open (i.e. it has not been closed).
        /// </summary>
        public bool IsOpen
        {
            // The reply thread sets socket to null when the link fails, so this property becomes
            // false without Close having been called.
            get { return (socket != null); }
        }

        /// <summary>
        /// The Applid that will be used by the Gateway to secure our server session.
        /// </summary>
        public string Applid
        {
            get { return applid; }
        }

        /// <summary>
        /// The ApplidQualifier that, when  applied to the Applid, specifies an additional level of security for our server session.
        /// </summary>
        public string ApplidQualifier
        {
            get { return applidQualifier; }
        }

        /// <summary>
        /// <para>The GatewayConnectionPool object, if any, that this connection belongs to.  Null if this not a pooled connection.</para>
        /// </summary>
        public GatewayConnectionPool ConnectionPool
        {
            get { return pool; }
            internal set { pool = value; }
        }

        internal DateTime IdleTime
        {
            get { return idleTime; }
        }

        internal DateTime OpenTime
        {
            get { return openTime; }
        }

        /// <summary>
        /// <para>Closes this connection and cancels any outstanding requests made over it.</para>
        /// </summary>
        public void Close()
        {
            Trace.Entry(this, 4375, "Close");
            // Locking on replyThread serializes Close with socket writes in FlowRequest and with
            // the socket teardown in the reply thread. A pooled Close does not take it: it pulses
            // the waiting calls, and a Flow holds its request while it waits for this lock to
            // write, so taking both would deadlock.
            // If this connection belongs to a pool, return ourselves to our pool and fail any calls that might be waiting.
            if (pool != null)
            {
                lock (requestTable)
                {
                    Trace.Line(this, 4403, "Failing {0} in-progress requests", requestTable.Count);
                    foreach (GatewayRequest request in requestTable.Values)
                    {
                        request.SetGatewayReturnCode = GatewayReturnCode.CtgErrGatewayClosed;
                        lock (request)
                        {
                            Monitor.Pulse(request);
                        }
                    }
                }
                idleTime = DateTime.Now;
                pool.ReturnToPool(this);
            }
            else
            {
                lock (replyThread)
                {
                    // Otherwise, we're not part of a connection pool, so see how easy the connection destructor will be...
                    if (socket != null)
                    {
                        // This is set before the close flow so that FlowRequest and the reply thread
                        // can tell a user close from a lost link.
                        closeCalled = true;
                        try
                        {
                            BasicRequest request = new BasicRequest(FlowType.Close);
                            // A message id of -1 marks the close flow. Flow never assigns -1, and the
                            // reply thread treats -1 as the end of the connection.
                            request.MessageId = -1;
                            FlowRequest(request);
                        }
                        catch (IOException e)
                        {
                            Trace.Exc(this, 4377, e);
                        }
                    }
                }
            }

            // Only a non-pooled Close waits for the reply thread to finish. The Join happens
            // outside the lock because the reply thread needs that lock to tear down the socket.
            if (pool == null)
            {
                replyThread.Join();
            }
            Trace.Exit(this, 4376, "Close");
        }

        /// <summary>
        /// <para>Sends a GatewayRequest to the Gateway.</para>
        /// </summary>
        /// <returns>The value of the CTGRC variable from the request.</returns>
        /// <exception cref="System.ArgumentNullException">If request is null.</exception>
        /// <exception cref="GatewayException">If any error occurs that prevents the successful completion of the flow.</exception>
        public int Flow(GatewayRequest request)
        {
            Trace.Entry(this, 4359, "Flow", request);
            if (request == null)
            {
                ArgumentNullException e = new ArgumentNullException("request");
                Trace.Exc(this, 4391, e);
                throw e;
            }

            try
            {
                // The request monitor is held from registration until Monitor.Wait, so the reply
                // thread cannot pulse before this thread is waiting.
                lock (request)
                {
                    lock (requestTable)
                    {
                        // Ids skip -1, which is reserved for close, and any id still in use. After
                        // the counter wraps past int.MaxValue it goes negative and continues
                        // upward.
                        while (nextId == -1 || requestTable.ContainsKey(nextId))
                        {
                            nextId++;
                        }
                        Trace.Line(this, 4360, "Message Id={0}", nextId);
                        request.MessageId = nextId;
                        requestTable.Add(nextId, request);
                        nextId++;
                    }

                    FlowRequest(request);
                    Trace.Line(this, 4361, "Message {0} waiting for reply from Gateway", request.MessageId);
                    // Wait releases the request lock while blocked. Errors are reported here
                    // either through request.Exception or through a non-zero gateway return code.
                    Monitor.Wait(request);
                    // Check for an exception generated while trying to communicate with
                    // the gateway.  This is a client-side, rather that server-side, problem
                    // so it's not returned as a gateway return code.
                    if (request.Exception != null)
                    {
                        GatewayException e = new GatewayException(String.Format(CultureInfo.CurrentCulture, Messages.CTG_ERR_GATEWAY_EXCEPTION, request.Exception));
                        Trace.Exc(this, 4362, e);
                        throw e;
                    }

                    if (request.GatewayReturnCode != GatewayReturnCode.CtgNoError)
                    {
                        GatewayException e = new GatewayException((int)request.GatewayReturnCode);
                        Trace.Exc(this, 4363, e);
                        throw e;
                    }
                }
            }
            finally
            {
                // We should be removed from the request table, but if there was an exception
                // we won't have been, so be safe and remove ourselves regardless.
                Trace.Line(this, 4402, "Ensuring request removed from internal request table");
                lock (requestTable)
                {
                    // This also runs when registration or the send failed, so a stale id never
                    // blocks reuse. Removing an id that is not present does nothing.
                    requestTable.Remove(request.MessageId);
                }
            }
            Trace.Exit(this, 4359, "Flow", request.ReturnCode);
            return request.ReturnCode;
        }

        /// <summary>
        /// <para>Gets list of CICS systems that the Gateway is configured to connect to.</para>
        /// </summary>
        /// <exception cref="System.IO.IOException">If an I/O error occurs during the communication with the Gateway.</exception>
        /// <exception cref="GatewayException">If any error occurs that prevents the successful completion of the flow.</exception>
        public IList<CicsServer> ListSystems()
        {
            Trace.Entry(this, 4379, "ListSystems");
            // The initial capacity is 50 systems. If the reply is ECI_ERR_MORE_SYSTEMS the same
            // request object is flowed one more time, and only once.
            ListSystemsRequest request = new ListSystemsRequest(50);

            Flow(request);
            if (request.EciReturnCode == (int)EciReturnCode.ECI_ERR_MORE_SYSTEMS)
            {
                Trace.Line(this, 4381, "ECI_ERR_MORE_SYSTEMS returned, re-flowing request");
                Flow(request);
            }

            if (request.GatewayReturnCode != GatewayReturnCode.CtgNoError)
            {
                GatewayException e = new GatewayException(Messages.GetRCMessage(request.GatewayReturnCode));
                Trace.Exc(this, 4382, e);
                throw e;
            }

            Trace.Exit(this, 4380, "ListSystems", request.Servers);
            return request.Servers;
        }

        // Common code to flow a request to the Gateway.
        //
        // This method doesn't do anything to keep track of the request; that is left up to the caller.
        private void FlowRequest(GatewayRequest request)
        {
            Trace.Entry(this, 4370, "FlowRequest", request);

            // This checks that the connection is still open. The message differs depending on
            // whether Close was called or the link was lost.
            lock (replyThread)
            {
                if (socket == null)
                {
                    String s = (closeCalled) ? Messages.ObjectDisposed_ConnectionClosed : Messages.CTG_ERR_GATEWAY_CLOSED;
                    ObjectDisposedException e = new ObjectDisposedException("GatewayConnection", s);
                    Trace.Exc(this, 4372, e);
                    throw e;
                }

            }
            // Trace-parent injection applies only to outgoing Request flows. The type is loaded on
            // every call, and any failure is only traced, so it never blocks the send.
            if (tracingProgram != null && request.FlowType == FlowType.Request)
            {
                Trace.Entry(this, 4379, "tracingProgram is ", tracingProgram);
                try
                {
                    Type traceParentProgram = Type.GetType(tracingProgram);
                    TraceParentInterface trace = (TraceParentInterface)Activator.CreateInstance(traceParentProgram);
                    // A local, because threads flowing at once on this connection each need their own.
                    string traceParent = trace.getTraceParent(request.FlowType.ToString());
                    Trace.Line(this, 4381, "traceParent  is " + traceParent);

                    if (request.GetType() == typeof(EciRequest))
                    {
                        ((EciRequest)request).TraceParent = traceParent;
                    }
                }
                catch (Exception e)
                {
                    Trace.Line(this, 4381, "Exception happened in invoking the traceParent Program: " + tracingProgram + ". Exception: " + e.Message);
                }
                Trace.Exit(this, 4379, "tracingProgram");
            }

            // Since we are reusing the request objects in a ping-pong way, make sure we have a request...
            if (request.FlowType == FlowType.Reply)
            {
                request.FlowType = FlowType.Request;
            }

            // We need to write the payload first, so we know the length of the payload before writing the header.
            MemoryStream memStream = new MemoryStream();
            JavaStreamWriter writer = new JavaStreamWriter(memStream);
            request.WriteObject(writer);

            MemoryStream newStream = new MemoryStream();
            writer = new JavaStreamWriter(newStream);
            request.WriteRootObject(writer, (int)memStream.Length);

            if (Trace.TraceLevel >= TraceLevel.Detail)
            {
                // In order to correctly output the trace, create a new buffer with the root and the payload in it.
                byte[] allData = new byte[newStream.Length + memStream.Length];
                Array.Copy(newStream.GetBuffer(), allData, newStream.Length);
                Array.Copy(memStream.GetBuffer(), 0, allData, newStream.Length, memStream.Length);

                MaskSection[] maskSections = request.PasswordMasks;
                for (int i = 0; i < maskSections.Length; i++)
                {
                    // Mask offsets are relative to the payload. Shifting them by the header length
                    // makes the password bytes masked at the right place in the combined dump.
                    maskSections[i].Offset += (int)newStream.Length;
                }
                Trace.DataDump(this, 4373, allData, "Request data", maskSections);
            }

            try
            {
                // Header and payload are written under one lock, so that concurrent senders and
                // pong replies cannot interleave their bytes.
                lock (replyThread)
                {
                    // We need to write the header first, so we can be sure it is correctly set to the length and MID of the payload.
                    connStream.Write(newStream.GetBuffer(), 0, (int)newStream.Length);
                    connStream.Write(memStream.GetBuffer(), 0, (int)memStream.Length);
                }
            }
            catch (IOException e)
            {
                Trace.Exc(this, 4374, e);
                throw;
            }

            Trace.Exit(this, 4371, "FlowRequest");
        }

        // Thread that handles reading data from the connection and waking up
        // threads waiting for a reply.  One of these is created per connection and
        // started when a GatewayConnection object is created.
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ReplyThread()
        {
            Trace.Entry(this, 4357, "ReplyThread");
            JavaStreamReader reader = new JavaStreamReader(connStream);
            // A single BasicRequest is reused to read every root header. Ping replies are sent on
            // this same object.
            BasicRequest request = new BasicRequest();

            for ( ; socket != null; )
            {
                try
                {
                    request.ReadRootObject(reader);
                    // Message id -1 from the gateway means it has closed the connection. The
                    // exception jumps to the teardown path below.
                    if (request.MessageId == -1)
                    {
                        Trace.Line(this, 4392, "Gateway connection has been closed");
                        throw new GatewayException((int)(GatewayReturnCode.CtgErrGatewayClosed));
                    }

                    // Respond to a ping as soon as we find out that we've been pinged...
                    if (request.FlowType == FlowType.Ping)
                    {
                        Trace.Line(this, 4367, "Received PING from gateway, sending pong");
                        request.FlowType = FlowType.Pong;
                        FlowRequest(request);
                        continue;
                    }

                    GatewayRequest currentRequest;
                    lock (requestTable)
                    {
                        // An unknown id throws KeyNotFoundException. That handler then skips the
                        // payload so the stream stays aligned on the next header.
                        currentRequest = requestTable[request.MessageId];
                        requestTable.Remove(request.MessageId);
                    }
                    Trace.Line(this, 4368, "Processing reply for request with Id={0}", request.MessageId);
                    switch (request.FlowType)
                    {
                        case FlowType.Error:
                            {
                                // No data after the root for error flows, just set the Gateway RC on
                                // the reply.
                                currentRequest.SetGatewayReturnCode = request.GatewayReturnCode;
                                break;
                            }
                            // For some reason, we have to catch general exceptions otherwse we bomb out.
                            // To mitigate this, we create a trace file (to record the exception) and wake
                            // the calling thread with a bad return code.
                        case FlowType.Reply:
                        case FlowType.Handshake:
                            {
                                try
                                {
                                    currentRequest.ReadObject(reader);
                                }
                                catch (Exception e)
                                {
                                    Trace.Exc(this, 4369, e);
                                    currentRequest.FlowType = FlowType.Exception;
                                    currentRequest.Exception = e.Message;
                                }
                                break;
                            }
                        case FlowType.Exception:
                            {
                                // booleans are stored as "true" = 1, "false" = 0
                                bool hasPayload = reader.ReadBool();
                                // The boolean flag is read only to advance the stream past it; its
                                // value is not used.
                                currentRequest.Exception = reader.ReadUTF();
                                break;
                            }
                    }

                    // At this point we need to signal the thread waiting for the reply.
                    lock (currentRequest)
                    {
                        Monitor.Pulse(currentRequest);
                    }
                }
                catch (KeyNotFoundException)
                {
                    Trace.Line(this, 4364, "No request with MsgId={0}", request.MessageId);
                    // skip the up-coming payload for this request...
                    Trace.Line(this, 4365, "Discarding {0} bytes of data", request.DataLength);
                    try
                    {
                        // The bytes are drained one at a time. An IOException is traced only if
                        // the socket is still set, so it is not reported during teardown.
                        for (int i = 0; i < request.DataLength; i++)
                        {
                            connStream.ReadByte();
                        }
                    }
                    catch (IOException e)
                    {
                        if (socket != null)
                        {
                            Trace.Exc(this, 4378, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other failure ends the connection: the socket is nulled, which stops the
                    // loop, and a pooled connection is returned to its pool.
                    if (!closeCalled)
                    {
                        Trace.Exc(this, 4366, e);
                    }
                    lock (replyThread)
                    {
                        socket.Close();
                        socket = null;
                        if (pool != null)
                        {
                            pool.ReturnToPool(this);
                        }
                    }
                }
            }

            // After the loop ends, every request still waiting is woken with CtgErrGatewayClosed
            // so that no Flow call blocks forever.
            lock (requestTable)
            {
                foreach (GatewayRequest pendingRequest in requestTable.Values)
                {
                    pendingRequest.SetGatewayReturnCode = GatewayReturnCode.CtgErrGatewayClosed;
                    lock (pendingRequest)
                    {
                        Monitor.Pulse(pendingRequest);
                    }
                }
            }
            Trace.Exit(this, 4358, "ReplyThread");
        }

        /// <summary>
        /// <para>Releases the resources used by this object by closing the connection.</para>
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
        void IDisposable.Dispose()
        {
            // Dispose goes through Close, so the pooled and non-pooled rules there apply here too.
            Close();
            // No finalizer for this class, nothing to remove from finalize queue. Keeping the dispose pattern:
            GC.SuppressFinalize(this);
        }
    }
}
