using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IBM.CTG;
using Microsoft.Win32;

using System.Diagnostics;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.Diagnostics.Contracts;
using System.Globalization;


namespace IBM.CTG
{
	/// <summary>
	/// Represents a socket connection to a CICS Transaction Gateway
	/// </summary>
	/// <remarks>
	/// The GatewayConnection class encapsulates a socket connection to a CICS Transaction Gateway. It 
	/// provides the ability to flow requests to the CICS Transaction Gateway and registers for receiving
	/// asynchronous replies from the CICS Transaction Gateway.
	/// </remarks>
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
		private bool closeCalled;
		private GatewayConnectionPool pool;
		private DateTime openTime;
		private DateTime idleTime;

        /// <summary>
        /// This is read once per process and defaults to true. Convert.ToBoolean throws
        /// FormatException for any value other than "true" or "false", ignoring case, so a bad
        /// setting fails type initialisation.
        /// </summary>
        protected static bool ctgReloadonchange = Convert.ToBoolean(Environment.GetEnvironmentVariable("CTG_RELOAD_ON_CHANGE") ?? "true");

        private string tracingProgram;

        #region Class Declarations
        internal GatewayConnection() { }

        #endregion                


        #region IBM Internal
        public static bool getCtgreloadonchange()
        {
            return ctgReloadonchange;
        }
        
		/// <summary>
		/// Initializes a new instance of the GatewayConnection class.
		/// </summary>
		/// <param name="hostName">The hostname of the machine on which the CICS Transaction Gateway is running</param>
		/// <param name="port">The TCP port on which the gateway daemon is listening</param>
		public GatewayConnection(string hostName, int port) : this(hostName, port, 0, null, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the GatewayConnection class.
		/// </summary>
		/// <param name="hostName">The hostname of the machine on which the CICS Transaction Gateway is running</param>
		/// <param name="port">The TCP port on which the gateway daemon is listening</param>
		/// <param name="timeout">The maximum time allowed to elapse when connecting to a gateway</param>
		/// <exception cref="GatewayException">Thrown when an error is returned by the Gateway</exception>
		/// <exception cref="System.Net.Sockets.SocketException">Thrown if the connection cannot be established</exception>
		public GatewayConnection(string hostName, int port, int timeout) : this(hostName, port, timeout, null, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the GatewayConnection class.
		/// </summary>
		/// <param name="hostName">The hostname of the machine on which the CICS Transaction Gateway is running</param>
		/// <param name="port">The TCP port on which the gateway daemon is listening</param>
		/// <param name="timeout">The maximum time allowed to elapse when connecting to a gateway</param>
		/// <param name="applid">Default ECI8_Generic_Applid to use if one is not defined in appsettings.json or by client configuration</param>
		/// <param name="applidQualifier">Default ECI8_Generic_Applid_Qualifier to use if one is not defined in appsettings.json or by client configuration</param>
		/// <exception cref="GatewayException">Thrown when an error is returned by the Gateway</exception>
		/// <exception cref="System.Net.Sockets.SocketException">Thrown if the connection cannot be established</exception>
        /// <exception cref="ClientConfigurationException">Thrown when the configuration in appsettings.json is incomplete or incorrect</exception>
		public GatewayConnection(string hostName, int port, int timeout, string applid, string applidQualifier)
		{
			Trace.Entry(this, 4352, "GatewayConnection", hostName, port, timeout, applid, applidQualifier);
			Connect(hostName, port, timeout, applid, applidQualifier);
			Trace.Exit(this, 4353, "GatewayConnection");
		}

		/// <summary>
		/// Initializes this instance of the GatewayConnection class.
		/// </summary>
		/// <param name="hostName">The hostname of the machine on which the CICS Transaction Gateway is running</param>
		/// <param name="port">The TCP port on which the gateway daemon is listening</param>
		/// <param name="timeout">The maximum time allowed to elapse when connecting to a gateway</param>
		/// <param name="applid">Default ECI8_Generic_Applid to use if one is not defined in appsettings.json or by client configuration</param>
		/// <param name="applidQualifier">Default ECI8_Generic_Applid_Qualifier to use if one is not defined in appsettings.json or by client configuration</param>
		/// <exception cref="GatewayException">Thrown when an error is returned by the Gateway</exception>
		/// <exception cref="System.Net.Sockets.SocketException">Thrown if the connection cannot be established</exception>
        /// <exception cref="ClientConfigurationException">Thrown when the configuration in appsettings.json is incomplete or incorrect</exception>
		internal void Connect(string hostName, int port, int timeout, string applid, string applidQualifier)
		{
			Trace.Entry(this, 4399, "Connect", hostName, port, timeout, applid, applidQualifier);

            if (hostName == null)
			{
				ArgumentNullException ane = new ArgumentNullException("hostName");
				Trace.Exc(this, 4388, ane);
				throw ane;
			}
			else
				gwyHost = hostName;

			if (port < 1 || port > IPEndPoint.MaxPort)
			{
				ArgumentOutOfRangeException aoore = new ArgumentOutOfRangeException("port", string.Format(
					CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_Range, "port", 1, IPEndPoint.MaxPort));
				Trace.Exc(this, 4389, aoore);
				throw aoore;
			}
			else
				gwyPort = port;

			// The timeout is in seconds, from 0 to 3600; 0 means every wait below is made without
			// a limit.
			if (timeout < 0 || timeout > 3600)
			{
				ArgumentOutOfRangeException aoore = new ArgumentOutOfRangeException("timeout", string.Format(
					CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_Range, "timeout", 0, 3600));
				Trace.Exc(this, 4390, aoore);
				throw aoore;
			}

            //read the appsettings.json to customize settings
            Trace.Line(this, 4404, "Value of CTG_RELOAD_ON_CHANGE :  {0}" , getCtgreloadonchange());
            
            // The file is required, so a missing appsettings.json makes Build throw before any
            // network work is done. The file is looked up in the current directory, not the
            // application directory. The file provider holds the watcher that reloadOnChange
            // starts, and is disposed when Connect returns or throws.
            using PhysicalFileProvider settingsFiles = new PhysicalFileProvider(Directory.GetCurrentDirectory());
            IConfigurationRoot configuration = new ConfigurationBuilder()
				.SetFileProvider(settingsFiles)
				.AddJsonFile("appsettings.json", optional: false, reloadOnChange: GatewayConnection.getCtgreloadonchange()).Build();

            // Get values from the configuration file
            this.applid = configuration["CtgApplid"];
			// A CtgApplid in appsettings.json takes precedence over the parameter. Either source
			// is limited to 8 characters, and null from both leaves applid null.
			if (this.applid != null)
			{
				if (this.applid.Length > 8)
				{
					ClientConfigurationException cce = new ClientConfigurationException(string.Format(
						CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "CtgApplid"));
					Trace.Exc(this, 4393, cce);
					throw cce;
				}
				else
					Trace.Line(this, 4397,
                        "CtgApplid read from configuration file: {0}", this.applid);
            }
            else  //Using the applid , applidqulifier values from the parameter for further process
            {
                this.applid = applid;
                if (this.applid != null && this.applid.Length > 8)
                {
                    ArgumentException ae = new ArgumentException(string.Format(
                        CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "applid"));
                    Trace.Exc(this, 4394, ae);
                    throw ae;
                }
            }

            this.applidQualifier = configuration["CtgApplidQualifier"];
			// The qualifier follows the same rule as applid: the file first, then the parameter,
			// with at most 8 characters.
			if (this.applidQualifier != null)
			{
				if (this.applidQualifier.Length > 8)
				{
					ClientConfigurationException cce = new ClientConfigurationException(string.Format(
						CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "CtgApplidQualifier"));
					Trace.Exc(this, 4395, cce);
					throw cce;
				}
				else
					Trace.Line(this, 4398, 
                        "CtgApplidQualifier read from configuration file: {0}", this.applidQualifier);
			}
			else
			{
				this.applidQualifier = applidQualifier;
				if (this.applidQualifier != null && this.applidQualifier.Length > 8)
				{
					ArgumentException ae = new ArgumentException(string.Format(
						CultureInfo.CurrentCulture, Messages.ClientConfiguration_ApplidTooLong, "applidQualifier"));
					Trace.Exc(this, 4396, ae);
					throw ae;
				}
			}
            
            this.tracingProgram = configuration["TraceParent"];
            
            Trace.Line(this , 13119 , "tracingProgram is : {0} ", tracingProgram);
            
			requestTable = new Dictionary<int, GatewayRequest>();
			nextId = 0;

			/*
			 * We need to calculate how much time is remaining before we timeout on our connect. We
			 * have already spent some time loading the config data, and we now don't want to spend
			 * that time again whilst connecting to the gateway.
			 */
			timeout *= 1000;
			int timeRemaining = timeout;

			// Record the current time so that we can calculate the remaining timeout amount
			DateTime start = DateTime.Now;

			// Lookup the hostname on the network (may be remote)
			IAsyncResult lookupHost = Dns.BeginGetHostAddresses(gwyHost, null, null);
			if (timeout > 0)
			{
				if (!lookupHost.AsyncWaitHandle.WaitOne(timeRemaining, false))
				{
					// This is the Winsock timed-out code, raised when the name lookup does not
					// finish in time.
					SocketException se = new SocketException((int)SocketError.TimedOut);
					Trace.Exc(this, 4386, se);
					throw se;      
				}
			}
			else
				lookupHost.AsyncWaitHandle.WaitOne();

			IPAddress[] hostAddresses = Dns.EndGetHostAddresses(lookupHost);
			if (hostAddresses.Length < 1)
			{
				// This is the Winsock host-not-found code, raised when the lookup returns no
				// addresses.
				SocketException se = new SocketException((int)SocketError.HostNotFound);
				Trace.Exc(this, 4387, se);
				throw se;
			}

			// Only the first resolved address is tried, and the socket family is chosen to match
			// it.
			socket = new Socket(hostAddresses[0].AddressFamily, SocketType.Stream,
				ProtocolType.Tcp);
			// Ensure that the gateway end of this connection is traceable
			// on the gateway.
			socket.SetSocketOption(SocketOptionLevel.Tcp,
				SocketOptionName.Debug, true);

			// Attempt our socket connection
			IAsyncResult beginConnect= socket.BeginConnect(hostAddresses[0], gwyPort, null, null);
			if (timeout > 0)
			{
				// Time spent on the DNS lookup comes off the budget. For example, a timeout of 30
				// becomes 30000 ms, and if the lookup took 1200 ms then 28800 ms are left for the
				// connect.
				timeRemaining = timeout - (int)(DateTime.Now.Subtract(start).TotalMilliseconds);
				if (timeRemaining < 1)
				{
					// We're out of time!
					socket.Close();
					SocketException se = new SocketException((int)SocketError.TimedOut);
					Trace.Exc(this, 4385, se);
					throw se;
				}
				Trace.Line(this, 4383, "Connect started, {0} milliseconds left to complete the connect before the specified timeout.", timeRemaining);
				if (!beginConnect.AsyncWaitHandle.WaitOne(timeRemaining, false))
				{
					// We're out of time!
					socket.Close();
					SocketException se = new SocketException((int)SocketError.TimedOut);
					Trace.Exc(this, 4384, se);
					throw se;
				}
				// This is measured again after the connect so that CompleteConnection receives
				// only what is left; an exhausted budget fails here rather than handing it 0 or
				// less.
				timeRemaining = timeout - (int)(DateTime.Now.Subtract(start).TotalMilliseconds);
				if (timeRemaining < 1)
				{
					// We're out of time!
					socket.Close();
					SocketException se = new SocketException((int)SocketError.TimedOut);
					Trace.Exc(this, 4401, se);
					throw se;
				}
			} else
				beginConnect.AsyncWaitHandle.WaitOne();

			try
			{
				socket.EndConnect(beginConnect);
			}
			catch (Exception socketException)
			{
				Trace.Exc(this, 4354, socketException);
				throw; // re-throw
			}

			// When timeout is 0, timeRemaining is still 0 here, and the value is passed on
			// unchanged.
			connStream = CompleteConnection(new NetworkStream(socket), timeRemaining);

			// Start a thread to handle replies from the gateway
			replyThread = new Thread(ReplyThread);
			replyThread.Name = "Reply-"  + replyThread.ManagedThreadId.ToString();
			replyThread.IsBackground = true;
			replyThread.Start();

			// Flow the handshake
            HandshakeRequest hs = new HandshakeRequest(this.applid , this.applidQualifier);
			// A failed handshake closes the socket before the constructor throws; the reply thread
			// then fails its read and ends. The field is read once, because the reply thread may
			// have cleared it already.
			try
			{
				Flow(hs);
			}
			catch (IOException ioe)
			{
				socket?.Close();
				GatewayException ge =
					new GatewayException(string.Format(CultureInfo.CurrentCulture, Messages.HandshakeFlowFailed, ioe.Message), ioe);
				Trace.Exc(this, 4355, ge);
				throw ge;
			}
			catch (Exception)
			{
				socket?.Close();
				throw;
			}

			// Handshake request failed
			if (hs.GatewayReturnCode != GatewayReturnCode.CtgNoError)
			{
				socket?.Close();
				GatewayException ge = new GatewayException(Messages.GetRCMessage(hs.GatewayReturnCode));
				Trace.Exc(this, 4356, ge);
				throw ge;
			}

			// Update local instance with the final values we arrived at
			this.applid = hs.Applid;
			this.applidQualifier = hs.ApplidQualifier;

			this.openTime = this.idleTime = DateTime.Now;

			Trace.Exit(this, 4400, "Connect");          
		}

		/// <summary>
		/// Completes the connection to the Gateway after a socket has been established.  For example, this method
		/// is overridden by the SslGatewayConnection class to provide SSL handshaking via an SslStream over the
		/// provided networkStream.
		/// </summary>
		/// <param name="networkStream">The NetworkStream associated with a connected socket</param>
		/// <param name="remainingTimeoutMs">Time remaining on the connection timeout (milliseconds)</param>
		/// <returns>The Stream which will be used to communicate with the Gateway</returns>
		internal virtual Stream CompleteConnection(NetworkStream networkStream, int remainingTimeoutMs)
		{
			return networkStream;
		}

		/// <summary>
		/// Gets the hostname of the CICS Transaction Gateway
		/// </summary>
		public string HostName 
		{ 
			get { return gwyHost; } 
		}
			
		/// <summary>
		/// Gets the TCP port on which the gateway daemon is listening
		/// </summary>
		public int Port 
		{ 
			get { return gwyPort; } 
		}
			
		/// <summary>
		/// Gets a Boolean value indicating whether the connection is open 
		/// </summary>
		public bool IsOpen
		{
			// This is false only after the reply thread has torn the socket down; a pooled
			// connection returned by Close still reads as open.
			get { return socket != null; }
		}

		/// <summary>
		/// Gets the server's applid eye-catcher
		/// </summary>
		/// <remarks>
		/// This returns the applid used when the connection was created,
		/// it cannot be set.
		/// </remarks>
		public string Applid
		{
			get { return applid; }
		}
		
		/// <summary>
		/// Gets the server's applid qualifier
		/// </summary>
		/// <remarks>
		/// This returns the applid qualifier used when the connection was created,
		/// it cannot be set.
		/// </remarks>
		public string ApplidQualifier
		{
			get { return applidQualifier; }
		}
		
		/// <summary>
		/// Gets or sets the GatewayConnectionPool of which this instance is a part
		/// </summary>
		public GatewayConnectionPool ConnectionPool
		{
			get { return pool; }
			internal set { pool = value; }
		}
		
		/// <summary>
		/// Gets the last time the connection was used
		/// </summary>
		internal DateTime IdleTime
		{
			get { return idleTime; }
		}
		
		/// <summary>
		/// Gets the time the connection was opened
		/// </summary>
		internal DateTime OpenTime
		{
			get { return openTime; }
		}
		/// <summary>
		/// Closes the connection to the gateway
		/// </summary>
		/// <remarks>
		/// When a GatewayConnection in constructed, it registers to receive asynchronous
		/// replies from the CICS Transaction Gateway. This method unregisters from 
		/// receiving replies and closes the connection with the gateway.
		/// </remarks>
		public void Close()
		{
			Trace.Entry(this, 4375, "Close");

			// replyThread serves as the lock for the socket state and for writes, which keeps
			// Close, FlowRequest and the reply thread's teardown from interleaving. A pooled Close
			// does not take it: it pulses the waiting requests, and a Flow holds its request
			// while it waits for this lock to write, so taking both would deadlock.
			// If we're using connection pooling, don't actually close
			// the connection, just return it to the pool.
			if (pool != null)
			{
				// First, if there are any outstanding request on this
				// connection at the moment, fail them.
				lock(requestTable)
				{
					Trace.Line(this, 4403, "Failing {0} in-progress requests", requestTable.Count);
					foreach (GatewayRequest request in requestTable.Values)
					{
						request.SetGatewayReturnCode = GatewayReturnCode.CtgErrGatewayClosed;
						lock (request) { Monitor.Pulse(request); }
					}
				}
				
				idleTime = DateTime.Now;
				pool.ReturnToPool(this);
			}
			else
			{
				lock(replyThread)
				{
					if (socket != null)
					{
						// closeCalled is set before the close flow so that the reply thread's
						// resulting exception is not traced as an error, and so that later calls
						// report a closed connection rather than a gateway failure.
						closeCalled = true;
						try 
						{
							// Trigger the reply thread to complete by sending a flow
							// that has MsgId set to -1, so we don't hang around waiting
							// for the socket to be closed when we do it.
							BasicRequest br = new BasicRequest(FlowType.Close);
							// Message id -1 tells the gateway to close its end; the reply thread
							// then reads -1 or an IO error and tears the socket down.
							br.MessageId = -1;
							FlowRequest(br);
						}
						catch (IOException ioe)
						{
							Trace.Exc(this, 4377,ioe);
						}
					}
				}
			}

			/*
			 * Wait for the reply thread to terminate, which will be triggered by closing
			 * the socket.
			 */
			if (pool == null)
				replyThread.Join();

			Trace.Exit(this, 4376, "Close");
		}

		/// <summary>
		/// Flows a request to the gateway and processes the reply.
		/// </summary>
		/// <param name="request">The GatewayRequest to flow to the gateway</param>
		/// <returns>The ECI return code resulting from the operation</returns>
		/// <remarks>
		/// The Flow method provides a mechanism for flowing the requests that are defined by
		/// the ECI (the gateway provides extensions to the standard ECI calls). The request to
		/// be flown is supplied as a parameter. All of the derived classes of GatewayRequest
		/// serve to wrap the ECI calls, so typical parameters to this method are EciRequest
		/// or ListSystemsRequest.
		/// <para>
		/// Flow is synchronous in respect of the request it flows, however requests are asynchronously
		/// processed by the CICS Transaction Gateway. Any number of threads may use the same GatewayConnection
		/// instance to flow concurrent requests to the same gateway.
		/// </para>
		/// </remarks>
		/// <exception cref="GatewayException">Thrown when an error occurs whilst retrieving data from the gateway</exception>
		public int Flow(GatewayRequest request)
		{
			Trace.Entry(this, 4359, "Flow", request);

			if (request == null)
			{
				ArgumentNullException ane = new ArgumentNullException("request");
                Trace.Exc(this, 4391, ane);
                throw ane;
			}

			try
			{
				// The request object itself is the monitor; the reply thread wakes it with
				// lock(gr) and Monitor.Pulse(gr).
				lock (request) 
				{
					// Give the request a messageId so that we can route the reply back
					lock(requestTable)
					{
						/*
						 * Allocate the next available messageId
						 */
						while (nextId == -1 || requestTable.ContainsKey(nextId))
							nextId++;

						Trace.Line(this, 4360, "Message Id={0}", nextId);
						request.MessageId = nextId;

						// The id is registered before the request is written, so that a reply
						// arriving at once can already be routed to this request.
						requestTable.Add(nextId, request);
						nextId++;
					}
					
					// Flow the request, asynchronous replies driven from a 
					// different thread
					FlowRequest(request);

					// Suspend this thread until the request has been serviced
					Trace.Line(this, 4361, "Message {0} waiting for reply from Gateway", request.MessageId);
					// The lock on the request is taken before the request is written, so the reply
					// thread cannot reach its Pulse until this Wait has released the lock. Without
					// that ordering, a fast reply could pulse before anyone is waiting and this
					// thread would block forever.
					Monitor.Wait(request);

					// Check for exceptions that may have been flown back by
					// the gateway
					if (request.Exception != null)
					{
						GatewayException ge = new GatewayException(
							string.Format(CultureInfo.CurrentCulture, Messages.CTG_ERR_GATEWAY_EXCEPTION, request.Exception));
						Trace.Exc(this, 4362, ge);
						throw ge;
					}

					// Check whether the gateway has flown back an error
					if (request.GatewayReturnCode != GatewayReturnCode.CtgNoError)
					{
						GatewayException ge = new GatewayException((int) request.GatewayReturnCode);
						Trace.Exc(this, 4363, ge);
						throw ge;
					} 					
				}
			}
			finally
			{
				/*
				 * Cleanup, remove the request from the table. It could have been removed
				 * already in ReplyThread, but our request here has not completed, which
				 * means it hasn't returned on ReplyThread, hence it won't already have
				 * been removed anyway.
				 */
				Trace.Line(this, 4402, "Ensuring request removed from internal request table");
				lock (requestTable)
				{
					// This runs on every path, including exceptions. Removing an id the reply
					// thread has already taken out has no effect.
					requestTable.Remove(request.MessageId);
				}
			}
			Trace.Exit(this, 4359, "Flow", request.ReturnCode);
			return request.ReturnCode;
		}

		/// <summary>
		/// Returns a list of servers on the gateway
		/// </summary>
		/// <returns>List of CicsServer</returns>
		/// <remarks>
		/// <para>
		/// The returned list contains instances of the <seealso cref="CicsServer"/> structure
		/// which holds a server's name and description.
		/// </para>
		/// </remarks>
		/// <exception cref="GatewayException">Thrown when an error occurs whilst retrieving the list of servers</exception>
		public IList<CicsServer> ListSystems()
		{
			Trace.Entry(this, 4379, "ListSystems");

			ListSystemsRequest lsr = new ListSystemsRequest(50);
			Flow(lsr);

			// If we found more systems than we asked for originally, flow the search again to
			// get the additional entries in the system list.
			if (lsr.EciReturnCode == ListSystemsRequest.ECI_ERR_MORE_SYSTEMS)
			{
				Trace.Line(this, 4381, "ECI_ERR_MORE_SYSTEMS returned, re-flowing request");
				Flow(lsr);
			}

			// An error was returned by the gateway, throw an exception
			if (lsr.GatewayReturnCode != GatewayReturnCode.CtgNoError)
			{
				GatewayException ge = new GatewayException(Messages.GetRCMessage(lsr.GatewayReturnCode));
				Trace.Exc(this, 4382, ge);
				throw ge;
			}

			Trace.Exit(this, 4380, "ListSystems", lsr.Servers);
			return lsr.Servers;
		}
#endregion

		/// <summary>
		/// Sends a GatewayRequest across the socket to the Gateway
		/// </summary>
		/// <param name="request">The GatewayRequest to flow</param>
		/// <exception cref="ObjectDisposedException">Thrown when the connection with the gateway has been closed</exception>
		/// <remarks>
		/// The request is reformatted into a form that can be flown to the gateway. The
		/// consequence of this method is that the ReplyThread will eventually receive
		/// a response for the request.
		/// </remarks>
		private void FlowRequest(GatewayRequest request)
		{
			Trace.Entry(this, 4370, "FlowRequest", request);

			lock(replyThread)
			{
				// The socket is set to null only under this same lock in the reply thread, so a
				// connection that has been torn down is reported as disposed instead of failing on
				// a dead stream.
				if (socket == null)
				{
					string reason = (closeCalled) ? Messages.ObjectDisposed_ConnectionClosed : Messages.CTG_ERR_GATEWAY_CLOSED;
					ObjectDisposedException ode = new ObjectDisposedException("GatewayConnection", reason);
					Trace.Exc(this, 4372, ode);
					throw ode;
				}
			}
            
            //Tracing of reply and request only if the traceParent programme is valid
            
            if (tracingProgram != null && (request.FlowType == FlowType.Request))
            {
                Trace.Entry(this , 4379 , "tracingProgram is ", tracingProgram);        
                try
                {
                    TraceParentInterface obj = (TraceParentInterface)Activator.CreateInstance(Type.GetType(tracingProgram));
                    // A local, because threads flowing at once on this connection each need their own.
                    string traceParent = obj.getTraceParent(request.FlowType.ToString());
                    Trace.Line(this, 4381, "traceParent  is " + traceParent);
                    
                    // For an EciRequest, pass the traceParent on with the request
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
            
			/*
			 * If we're resending a reply for some reason, set the
			 * flow type back to request so that we get the mask sections
			 * in there if necessary.
			 */
			if (request.FlowType == FlowType.Reply)
				request.FlowType = FlowType.Request;

     

			/*
			 * Create a memory stream to receive our request and populate
			 * it with the object to flow to the gateway. We do this because
			 * we want to size the entire buffer before flowing it, and the 
			 * request object will flow its size from the additional bytes
			 * provided by its content.
			 */
			MemoryStream bodyStream = new MemoryStream();
			// The body is written first so that its length is known; WriteRootObject then puts
			// that length in the header, which must go on the wire ahead of the body.
			JavaStreamWriter jsw = new JavaStreamWriter(bodyStream);
			request.WriteObject(jsw);

			// Create another stream to contain the wrapping structure.
			MemoryStream headerStream = new MemoryStream();
			jsw = new JavaStreamWriter(headerStream);
			request.WriteRootObject(jsw, (int)bodyStream.Length);

			if (Trace.TraceLevel >= TraceLevel.Data)
			{
				// Combine the two arrays to provide formatting logic with the
				// whole request.
				byte[] data = new byte[headerStream.Length + bodyStream.Length];
				Array.Copy(headerStream.GetBuffer(), data, headerStream.Length);
				Array.Copy(bodyStream.GetBuffer(), 0, data, headerStream.Length, bodyStream.Length);

				/*
				 * The mask sections are relative to the start of the bodyStream array, so we offset
				 * them all by headerStream.Length so that they align with the data in the
				 * combined array before dumping to the trace.
				 */
				MaskSection[] masks = request.PasswordMasks;
				// The masks are relative to the body, so each is shifted by the header length to
				// line up with the combined trace buffer. For example, with a 12-byte header a
				// mask at offset 40 becomes 52.
				for(int i=0 ; i < masks.Length ; i++)
					masks[i].Offset += (int)headerStream.Length;

				Trace.DataDump(this, 4373, data, "Request data", masks);
			}

			/*
			 * Now we have the array formatted with the request and the
			 * root container object, so flow it to the gateway.
			 */
			try
			{
				// Both writes sit under one lock so that header and body from concurrent threads
				// never interleave on the stream.
				lock(replyThread)
				{
					connStream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);
					connStream.Write(bodyStream.GetBuffer(), 0, (int)bodyStream.Length);
				}
			}
			catch (IOException ioe)
			{
				Trace.Exc(this, 4374, ioe);
				throw; // re-throw
			}
			
			Trace.Exit(this, 4371, "FlowRequest");
		}

		/// <summary>
		/// Listens for replies from the gateway
		/// </summary>
		/// <remarks>
		/// On its async thread, ReplyThread blocks waiting to read a message back from the gateway.
		/// When Close is called, a message is sent by the client with message id set to -1 flagging
		/// that the reply thread should stop blocking and preparing for the connection to be closed.
		/// When the gateway sees this flag it closes the connection, causing an exception to be thrown
		/// in ReplyThread. If this is a result of a connection close, then we will go through the
		/// clean up code and normally exit the thread permanently.
		/// <para>
		/// If the gateway sends a ping, a pong is flowed back to the gateway.
		/// </para>
		///	<para>
		/// Exceptions thrown in this thread are terminal. We have to clean up the resources allocated
		/// when the connection was initialised.
		/// </para>
		/// </remarks>
		private void ReplyThread()
		{
			Trace.Entry(this, 4357, "ReplyThread");

			JavaStreamReader jis = new JavaStreamReader(connStream);
			BasicRequest br = new BasicRequest();
			GatewayRequest gr;
			
			// Loop here until we get closed by calling Close or in case of error
			while (socket != null)
			{
				try 
				{	
					/*
					 * First, read the part of the reply object that tells us the 
					 * number of the request
					 */
					br.ReadRootObject(jis);

					/*
					 * If we managed to read a basic flow object but it has messageId -1
					 * then the gateway has closed the connection from its side.
					 * This is a normal response to our socket close.
					 */
					if (br.MessageId == -1)
					{
						Trace.Line(this, 4392, "Gateway connection has been closed");
						/*
						 * Throw so that the connection is tidied up below.
						 */
						throw new GatewayException((int)GatewayReturnCode.CtgErrGatewayClosed);
					}

					// Handle ping
					if (br.FlowType == FlowType.Ping)
					{
						Trace.Line(this, 4367, "Received PING from gateway, sending pong");
						br.FlowType = FlowType.Pong;
						// The pong is written from the reply thread. continue skips the
						// request-table lookup, because a ping has no waiting caller.
						FlowRequest(br);
						continue;
					}

					// Map the reply to the request based on the message id
					lock(requestTable)
					{
						// The Dictionary indexer throws KeyNotFoundException for an unknown id.
						// The matching catch below then skips that reply's DataLength bytes so the
						// stream stays aligned on the next message.
						gr = requestTable[br.MessageId];
						requestTable.Remove(br.MessageId);
					}

					Trace.Line(this, 4368, "Processing reply for request with Id={0}", br.MessageId);
					switch (br.FlowType)
					{
						case FlowType.Error :
							gr.SetGatewayReturnCode = br.GatewayReturnCode;
							break;
							
						case FlowType.Reply :
						case FlowType.Handshake :
							/*
							 * If we receive a reply without error, there is stuff back on the stream to unpack
							 * for the given request. Read that stuff back from the stream.
							 */
							try
							{
								// A failure while decoding is given to the waiting caller as an
								// exception text instead of ending the reply thread. Flow then
								// raises it as a GatewayException.
								gr.ReadObject(jis);
							}
							catch(Exception e)
							{
								Trace.Exc(this, 4369, e);
								gr.FlowType = FlowType.Exception;
								gr.Exception = e.Message;
							}				
							break;
							
						case FlowType.Exception :
							// The exception payload is a boolean followed by a UTF string; the
							// boolean is read only to move past it.
							jis.ReadBool(); // Skip the boolean
							gr.Exception = jis.ReadUTF();
							break;
					}

					// Awake the thread that is waiting for the request
					lock (gr) { Monitor.Pulse(gr); }
				}
				catch (KeyNotFoundException)
				{
					/*
					 * This is a bit messy, if we get a reply with a messageId that
					 * is not valid, we can't read the stream to clean it up, so just
					 * read enough sequential bytes from the stream to get past it.
					 */
					Trace.Line(this, 4364, "No request with MsgId={0}", br.MessageId);
					Trace.Line(this, 4365, "Discarding {0} bytes of data", br.DataLength);
					try
					{
						// Discarding reads exactly DataLength bytes, so with a DataLength of 0
						// nothing is consumed.
						for (int i = 0; i < br.DataLength; i++)
							connStream.ReadByte();
					}
					catch (IOException ioe)
					{
						/*
						 * Don't panic if this happens because the socket's in
						 * an unknown state, because it may have been caused
						 * by Close() being called on another thread or by the
						 * problem that led to us getting the KeyNotFoundException
						 * getting worse as we're reading.  During this read of
						 * the socket the other thread may close the socket.
						 */
						if (socket != null)
						{
							Trace.Exc(this, 4378, ioe);
						}
					}
				}
				catch (Exception e)
				{       
					/*
					 * If this exception wasn't caused by Close being called, we should
					 * log it to a trace. It would be highly irregular for this exception to occur
					 * unless Close was called.
					 */
					if (!closeCalled)
					{
						Trace.Exc(this, 4366, e);
					}

					/*
					 * It's curtains for this connection so tidy up after the socket's been 
					 * closed by either party.  This isn't be user visible because at the point
					 * it arises we've abandoned this request and come out here to stop the
					 * ReplyThread.
					 */
					lock(replyThread)
					{
						// This is done under the same lock as FlowRequest's check, so senders see
						// either the live socket or null, never a closed socket that is still set.
						socket.Close();
							
						socket = null;
									
						// A connection that fails while in a pool is handed back to the pool with
						// socket null, so IsOpen reads false for it.
						if (pool != null)
						{
							pool.ReturnToPool(this);
						}				
					}
				}
			}

			/*
			 * Iterate over in-progress requests and flow an error on the thread
			 * that is waiting for it.
			 */
			lock(requestTable)
			{
				// Any caller still waiting when the thread ends is woken with a gateway-closed
				// code, so Flow returns with an error instead of hanging.
				foreach (GatewayRequest request in requestTable.Values)
				{
					request.SetGatewayReturnCode = GatewayReturnCode.CtgErrGatewayClosed;
					lock (request) { Monitor.Pulse(request); }
				}
			}

			Trace.Exit(this, 4358, "ReplyThread");
		}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			// Dispose behaves exactly like Close, so a pooled connection is returned to the pool
			// rather than shut down.
			Close();
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
