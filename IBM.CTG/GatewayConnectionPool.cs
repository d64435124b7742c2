#define CODE_ANALYSIS

using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;

namespace IBM.CTG
{
  /// <summary>A pool of CICS gateway connections.</summary>
  [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
  public class GatewayConnectionPool : IDisposable
  {
    private string hostName;
    private int port;

    private ConnectionPoolProperties poolProps;

    private readonly List<GatewayConnection> allConns = new List<GatewayConnection>();
    /// <summary>
    /// This is a stack, so the most recently returned connection is lent first. Less used
    /// connections stay at the bottom, where their idle time can pass IdleTimeout.
    /// </summary>
    private readonly Stack<GatewayConnection> freeConns = new Stack<GatewayConnection>();
    /// <summary>
    /// This counts connections being opened outside the lock. It is added to allConns.Count
    /// whenever the pool is checked against MaxConnections.
    /// </summary>
    private int connAttempts;
    private bool closing;

    private Thread poolThread;

    /// <summary>
    /// This leaves the pool empty, with no thread. A derived class must call Initialize itself.
    /// </summary>
    internal GatewayConnectionPool()
    {
    }

    /// <summary>Initializes a new instance of the
    /// <see cref="GatewayConnectionPool"/> class.</summary>
    /// <param name="hostName">Host name of the gateway daemon.</param>
    /// <param name="port">TCP/IP port number of the gateway daemon.  The well-known
    /// port number is <see cref="Gateway.DefaultPort"/>.</param>
    /// <exception cref="ArgumentNullException"> <paramref name="hostName"/> is
    /// <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="port"/> is less than 1 or greater than 65535.</para>
    /// </exception>
    public GatewayConnectionPool(string hostName, int port) : this(hostName, port, null)
    {
    }

    /// <summary>Initializes a new instance of the
    /// <see cref="GatewayConnectionPool"/> class.</summary>
    /// <param name="hostName">Host name of the gateway daemon.</param>
    /// <param name="port">TCP/IP port number of the gateway daemon.  The well-known
    /// port number is <see cref="Gateway.DefaultPort"/>.</param>
    /// <param name="poolProperties">The <see cref="ConnectionPoolProperties"/>
    /// instance containing the gateway connection pool properties.</param>
    /// <exception cref="ArgumentNullException"> <paramref name="hostName"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="port"/> is less than 1 or greater than 65535.</para>
    /// </exception>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    public GatewayConnectionPool(string hostName, int port, ConnectionPoolProperties poolProperties)
    {
      Initialize(hostName, port, poolProperties);
    }

    internal void Initialize(string hostName, int port, ConnectionPoolProperties poolProperties)
    {
      Trace.Entry(this, 7168, "Initialize", hostName, port, poolProperties);

      if (hostName == null) {
        ArgumentNullException e = new ArgumentNullException("hostName");
        Trace.Exc(this, 7169, e);
        throw e;
      }

      if (port < 1 || port > IPEndPoint.MaxPort) {
        ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("port",
          string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_Range,
                        "port", 1, IPEndPoint.MaxPort));
        Trace.Exc(this, 7170, e);
        throw e;
      }

      this.hostName = hostName;
      this.port = port;

      if (poolProperties == null) {
        poolProps = new ConnectionPoolProperties();
      }
      else {
        // Only a supplied properties object is checked. A null one is replaced by a default
        // instance.
        if (poolProperties.MaxConnections < 1) {
          ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("MaxConnections",
            string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue,
                          "MaxConnections", poolProperties.MaxConnections));
          Trace.Exc(this, 7232, e);
          throw e;
        }

        if (poolProperties.MinConnections < 1) {
          ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("MinConnections",
            string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue,
                          "MinConnections", poolProperties.MinConnections));
          Trace.Exc(this, 7233, e);
          throw e;
        }

        if (poolProperties.AgedTimeout < 0) {
          ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("AgedTimeout",
            string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue,
                          "AgedTimeout", poolProperties.AgedTimeout));
          Trace.Exc(this, 7233, e);
          throw e;
        }

        if (poolProperties.IdleTimeout < 0) {
          ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("IdleTimeout",
            string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue,
                          "IdleTimeout", poolProperties.IdleTimeout));
          Trace.Exc(this, 7233, e);
          throw e;
        }

        // Cloning the properties means later changes the caller makes to their object do not
        // affect this pool.
        poolProps = poolProperties.Clone();
      }

      // A CtgApplid application setting overrides the properties. Either value is limited to 8
      // characters, and an over-long value is reported against its source. The file provider,
      // which holds any watcher that reloadOnChange starts, is disposed when Initialize ends.
      using PhysicalFileProvider settingsFiles = new PhysicalFileProvider(Directory.GetCurrentDirectory());
      IConfigurationRoot configuration = new ConfigurationBuilder()
        .SetFileProvider(settingsFiles)
        .AddJsonFile("appsettings.json", optional: false, reloadOnChange: GatewayConnection.getCtgreloadonchange()).Build();
      string applid = configuration["CtgApplid"];
      if (applid != null) {
        if (applid.Length > 8) {
          ClientConfigurationException e =
            new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture,
                                                           Messages.ClientConfiguration_ApplidTooLong,
                                                           "CtgApplid"));
          Trace.Exc(this, 7172, e);
          throw e;
        }

        Trace.Line(this, 7173, "CtgApplid read from configuration file: {0}", applid);
        poolProps.Applid = applid;
      }
      else {
        applid = poolProps.Applid;
        if (applid != null && applid.Length > 8) {
          ArgumentException e =
            new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                                                Messages.ClientConfiguration_ApplidTooLong,
                                                "poolProperties.Applid"), "poolProperties");
          Trace.Exc(this, 7174, e);
          throw e;
        }
      }

      string applidQualifier = configuration["CtgApplidQualifier"];
      if (applidQualifier != null) {
        if (applidQualifier.Length > 8) {
          ClientConfigurationException e =
            new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture,
                                                           Messages.ClientConfiguration_ApplidTooLong,
                                                           "CtgApplidQualifier"));
          Trace.Exc(this, 7175, e);
          throw e;
        }

        Trace.Line(this, 7176, "CtgApplidQualifier read from configuration file: {0}",
                   applidQualifier);
        poolProps.ApplidQualifier = applidQualifier;
      }
      else {
        applidQualifier = poolProps.ApplidQualifier;
        if (applidQualifier != null && applidQualifier.Length > 8) {
          ArgumentException e =
            new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                                                Messages.ClientConfiguration_ApplidTooLong,
                                                "poolProperties.ApplidQualifier"), "poolProperties");
          Trace.Exc(this, 7177, e);
          throw e;
        }
      }

      try {
        Trace.Line(this, 7178, "Min conns={0}, max conns={1}, idle timeout={2}, aged timeout={3}",
                   poolProps.MinConnections, poolProps.MaxConnections, poolProps.IdleTimeout, poolProps.AgedTimeout);
        // The minimum is opened synchronously, so a connect failure reaches the constructor's
        // caller. Close then clears what was opened, and skips the Join because no thread exists
        // yet.
        while (allConns.Count < poolProps.MinConnections) {
          GatewayConnection conn = CreateConnection(poolProps.ConnectTimeout);
          allConns.Add(conn);
          freeConns.Push(conn);
          conn.ConnectionPool = this;
          Trace.Line(this, 7179, "Added connection to pool; pool size={0}",
                     allConns.Count);
        }
      }
      catch (SocketException e) {
        Trace.Exc(this, 7221, e);
        Close();
        throw;
      }
      catch (GatewayException e) {
        Trace.Exc(this, 7222, e);
        Close();
        throw;
      }

      // The maintenance thread starts only after the initial fill succeeds. As a background thread
      // it does not keep the process alive.
      poolThread = new Thread(ConnectionPoolThread);
      poolThread.Name = "ConnPool-" + poolThread.ManagedThreadId;
      poolThread.IsBackground = true;
      poolThread.Start();

      Trace.Exit(this, 7180, "Initialize");
    }

    /// <summary>Gets the host name of this instance.</summary>
    public string HostName { get { return hostName; } }

    /// <summary>Gets the TCP/IP port number of this instance.</summary>
    public int Port { get { return port; } }

    /// <summary>Gets the CICS application ID (APPLID) of this instance.</summary>
    public string Applid { get { return poolProps.Applid; } }

    /// <summary>Gets the CICS APPLID qualifier of this instance.</summary>
    public string ApplidQualifier { get { return poolProps.ApplidQualifier; } }

    /// <summary>Gets the minimum number of connections in the pool.</summary>
    public int MinConnections { get { return poolProps.MinConnections; } }

    /// <summary>Gets the maximum number of connections in the pool.</summary>
    public int MaxConnections { get { return poolProps.MaxConnections; } }

    /// <summary>Gets the number of connections in the pool.</summary>
    public int ConnectionCount
    {
      get { return allConns.Count; }
    }

    /// <summary>Gets the number of connections in the pool currently available.</summary>
    public int AvailableCount
    {
      get { return freeConns.Count; }
    }

    /// <summary>Gets the idle timeout in seconds for connections in the pool.</summary>
    public int IdleTimeout { get { return poolProps.IdleTimeout; } }

    /// <summary>Gets the aged timeout in seconds for connections in the pool.</summary>
    public int AgedTimeout { get { return poolProps.AgedTimeout; } }

    /// <summary>Gets a <see cref="GatewayConnection"/> instance from the pool.
    /// If necessary, the method blocks until one is available.</summary>
    /// <returns>The free requested instance.  Never <see langword="null"/>.</returns>
    /// <exception cref="ObjectDisposedException">The connection pool has been closed
    /// with <see cref="Close"/>. Any waiting callers of <see cref="GetConnection()"/>
    /// will receive this exception. </exception>
    public GatewayConnection GetConnection()
    {
      Trace.Entry(this, 7181, "GetConnection");

      // The freeConns monitor guards all pool state: both collections, connAttempts and closing.
      // Every change to them and every wait or pulse happens under it.
      lock (freeConns) {
        while (!closing && !ConnectionAvailable(0)) {
          Trace.Line(this, 7182, "Waiting for a connection");
          Monitor.Wait(freeConns);
        }

        if (closing) {
          ObjectDisposedException e =
            new ObjectDisposedException("GatewayConnectionPool",
                                        string.Format(CultureInfo.CurrentCulture, Messages.ConnectionPool_Closed));
          Trace.Exc(this, 7183, e);
          throw e;
        }

        GatewayConnection conn = freeConns.Pop();

        Trace.Exit(this, 7184, "GetConnection", conn);
        return conn;
      }
    }

    /// <summary>Gets a <see cref="GatewayConnection"/> instance from the pool.
    /// If necessary, the method blocks until one is available or the timeout expires.</summary>
    /// <param name="timeout">Number of seconds to wait for a connection to become available.</param>
    /// <returns>The free requested instance.  Never <see langword="null"/>.</returns>
    /// <exception cref="ObjectDisposedException">The connection pool has been closed
    /// with <see cref="Close()"/>. Any waiting callers of <see cref="GetConnection()"/>
    /// will receive this exception. </exception>
    /// <exception cref="GatewayException">No connection available in the
    /// given timeout.</exception>
    public GatewayConnection GetConnection(int timeout)
    {
      Trace.Entry(this, 7185, "GetConnection", timeout);

      DateTime start = DateTime.Now;

      // int.MaxValue milliseconds is the maximum for a wait.
      if (timeout < int.MaxValue / 1000) {
        timeout = timeout * 1000;
      }

      int remainingTime = timeout;

      lock (freeConns) {
        // ConnectionAvailable may open a new connection itself, and while doing so it releases the
        // lock. The loop therefore checks closing again after it returns.
        while (!closing && remainingTime > 0 && !ConnectionAvailable(remainingTime)) {
          Trace.Line(this, 7186, "Waiting {0}ms for a connection", remainingTime);
          Monitor.Wait(freeConns, remainingTime);
          // The remaining time is recomputed from the start time on every pass, so early or
          // spurious wakeups do not stretch the total wait. For example, a 5 s timeout becomes
          // 5000 ms, and after 1200 ms it is 3800.
          remainingTime = timeout - (int) (DateTime.Now - start).TotalMilliseconds;
        }

        if (closing) {
          ObjectDisposedException e =
            new ObjectDisposedException("GatewayConnectionPool",
                                        string.Format(CultureInfo.CurrentCulture, Messages.ConnectionPool_Closed));
          Trace.Exc(this, 7187, e);
          throw e;
        }

        // Leaving the loop without closing means either a free connection exists or the time ran
        // out.
        if (freeConns.Count == 0) {
          GatewayException e = new GatewayException(
            string.Format(CultureInfo.CurrentCulture, Messages.ConnectionPool_timedout));
          Trace.Exc(this, 7188, e);
          throw e;
        }

        GatewayConnection conn = freeConns.Pop();

        Trace.Exit(this, 7189, "GetConnection", conn);
        return conn;
      }
    }

    /// <summary>Waits up to the specified number of seconds for all connections to be returned to the pool,
    /// then closes the pool.</summary>
    /// <param name="closeTimeout">Number of seconds to wait.</param>
    public void Close(int closeTimeout)
    {
      Trace.Entry(this, 7190, "Close", closeTimeout);

      lock (freeConns) {
        // Only the first call sets closing and pulses. A repeat call still waits for outstanding
        // connections.
        if (!closing) {
          closing = true;
          Monitor.PulseAll(freeConns);
        }

        // Close(int) waits only once, until ReturnToPool pulses after the last connection comes
        // back or until closeTimeout passes. Close() then runs either way.
        if (freeConns.Count < allConns.Count) {
          if (closeTimeout < int.MaxValue / 1000) {
            closeTimeout = closeTimeout * 1000;
          }
          Trace.Line(this, 7191,
                     "Waiting {0}ms for {1} connections to be returned to pool",
                     closeTimeout, allConns.Count - freeConns.Count);
          Monitor.Wait(freeConns, closeTimeout);
        }
      }

      Close();

      Trace.Exit(this, 7192, "Close");
    }

    /// <summary>Closes all the free connections in the pool and cancels any waiting calls to
    /// <see cref="GetConnection()"/> or <see cref="GetConnection(int)"/>.</summary>
    public void Close()
    {
      Trace.Entry(this, 7193, "Close");

      // Setting closing and pulsing wakes both borrowers, which then throw
      // ObjectDisposedException, and the pool thread, which then exits.
      lock (freeConns) {
        closing = true;
        Monitor.PulseAll(freeConns);
        Trace.Line(this, 7194, "Closing {0} connections",
                   allConns.Count);

        // Every connection is closed here, including ones still on loan. Each is detached from the
        // pool first.
        foreach (GatewayConnection conn in allConns) {
          conn.ConnectionPool = null;
          try {
            conn.Close();
          }
          catch (GatewayException e) {
            Trace.Exc(this, 7195, e);
          }
        }
        
        freeConns.Clear();
        allConns.Clear();
      }

      // Join happens outside the lock, because the pool thread needs the lock to wake, see closing
      // and leave its loop.
      if (poolThread != null) {
        poolThread.Join();
      }

      Trace.Exit(this, 7196, "Close");
    }

    /// <summary>Releases any resources held by this instance.</summary>
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    void IDisposable.Dispose()
    {
      Close();
      GC.SuppressFinalize(this);
    }

    private bool ConnectionAvailable(int remainingTime)
    {
      Trace.Entry(this, 7197, "ConnectionAvailable", remainingTime);

      bool result = false;

      if (!closing) {
        if (freeConns.Count > 0) {
          result = true;
        }
        else {
          // A wait of 1 to 999 ms would truncate to a 0-second connect timeout, which is the value
          // used for an untimed connect. No connection is opened then; the caller keeps waiting on
          // the monitor instead.
          if (remainingTime > 0 && remainingTime < 1000) {
            // timeout is non-zero and less than a second
            Trace.Line(this, 7198, "Less than one second timeout left, cannot open a new connection");
          }
          else {
            if (allConns.Count + connAttempts < poolProps.MaxConnections) {
              Trace.Line(this, 7199, "Total connections={0} is less than max={1}, opening connection",
                         allConns.Count, poolProps.MaxConnections);
              // The wait is in milliseconds but the connect timeout is in whole seconds, so 2500
              // ms becomes 2 s. A remainingTime of 0 comes from the untimed GetConnection and
              // passes 0 through.
              OpenConnection(remainingTime / 1000);
              result = true;
            }
          }
        }
      }

      Trace.Exit(this, 7200, "ConnectionAvailable", result);
      return result;
    }

    private void OpenConnection(int timeout)
    {
      Trace.Entry(this, 7201, "OpenConnection", timeout);

      connAttempts++;
      // The lock is released while the connection is opened, so other threads can borrow and
      // return connections meanwhile. The connAttempts count, raised first, stops concurrent
      // callers from opening past MaxConnections. The caller must hold the freeConns lock on
      // entry.
      Monitor.Exit(freeConns);

      GatewayConnection conn;
      try {
        conn = CreateConnection(timeout);
      }
      finally {
        // Re-entering in finally keeps the caller's lock statement balanced even when
        // CreateConnection throws. The exception then reaches the caller with the lock held again
        // and no connection added.
        Monitor.Enter(freeConns);
        connAttempts--;
      }

      // Close may have run while the lock was released; the new connection then joins no pool.
      if (closing) {
        Trace.Line(this, 7226, "Connection pool is closing, closing the new connection");
        conn.Close();
        Trace.Exit(this, 7203, "OpenConnection");
        return;
      }

      conn.ConnectionPool = this;
      allConns.Add(conn);
      freeConns.Push(conn);
      Trace.Line(this, 7202, "Added connection to pool; available={0}, total={1}, max={2}",
                 freeConns.Count, allConns.Count, poolProps.MaxConnections);
      Monitor.PulseAll(freeConns);

      Trace.Exit(this, 7203, "OpenConnection");
    }

    /// <summary>
    /// Both the initial fill and later openings go through here, so an override decides the
    /// connection type for the whole pool. The timeout is in seconds.
    /// </summary>
    internal virtual GatewayConnection CreateConnection(int timeout)
    {
      return new GatewayConnection(hostName, port, timeout, poolProps.Applid, poolProps.ApplidQualifier);
    }

    internal void ReturnToPool(GatewayConnection conn)
    {
      Trace.Entry(this, 7204, "ReturnToPool", conn);

      lock (freeConns) {
        // While closing, a returned connection is counted as free. Once the free count equals the
        // total, Close(int) can stop waiting.
        if (closing) {
          Trace.Line(this, 7205, "Connection pool is closing");
          if (!freeConns.Contains(conn)) {
            freeConns.Push(conn);
          }

          if (freeConns.Count == allConns.Count) {
            Trace.Line(this, 7206, "All connections returned to pool, can now close");
            Monitor.PulseAll(freeConns);
          }
        }
        else if (!conn.IsOpen) {
          Trace.Line(this, 7207, "Connection is closed, removing from pool");
          RemoveConnection(conn);
          // Both a borrower and the pool thread may be waiting; each must see the room this makes.
          Monitor.PulseAll(freeConns);
        }
        else if (freeConns.Contains(conn)) {
          Trace.Line(this, 7208, "Connection is already in pool");
        }
        else {
          freeConns.Push(conn);
          Trace.Line(this, 7209, "Connection returned to pool; available={0}, total={1}, max={2}",
                     freeConns.Count, allConns.Count, poolProps.MaxConnections);
          Monitor.PulseAll(freeConns);
        }
      }

      Trace.Exit(this, 7210, "ReturnToPool");
    }

    private void RemoveConnection(GatewayConnection conn)
    {
      Trace.Entry(this, 7211, "RemoveConnection", conn);

      lock (freeConns) {
        allConns.Remove(conn);

        if (freeConns.Contains(conn)) {
          // Stack has no way to remove an item from the middle. If the connection is not on top,
          // the stack is rebuilt without it. The list holds the top first, so it is reversed to
          // push the bottom first and keep the order.
          if (freeConns.Peek() == conn) {
            freeConns.Pop();
          }
          else {
            List<GatewayConnection> tmp = new List<GatewayConnection>(freeConns);
            tmp.Remove(conn);
            tmp.Reverse();
            freeConns.Clear();
            foreach (GatewayConnection tconn in tmp) {
              freeConns.Push(tconn);
            }
          }
        }

        conn.ConnectionPool = null;
        Trace.Line(this, 7212, "Connection removed from pool; available={0}, total={1}, min={2}, max={3}",
                   freeConns.Count, allConns.Count, poolProps.MinConnections, poolProps.MaxConnections);
      }

      Trace.Exit(this, 7213, "RemoveConnection");
    }

    private void ConnectionPoolThread()
    {
      Trace.Entry(this, 7214, "ConnectionPoolThread");
      List<GatewayConnection> remList = new List<GatewayConnection>();

      while (!closing) {
        lock (freeConns) {
          // Close may set closing and pulse between the loop test and this lock; the pulse is
          // then lost, so closing is tested again before this pass can wait.
          if (closing) {
            break;
          }

          try {
            // This loop refills the pool to MinConnections, including after an idle or aged
            // removal left it short, but never past MaxConnections. A connect failure is only
            // traced, and the next pass of the outer loop tries again.
            while (!closing && allConns.Count < poolProps.MinConnections && allConns.Count + connAttempts < poolProps.MaxConnections) {
              Trace.Line(this, 7215, "Total connections={0} is below min={1}",
                         allConns.Count, poolProps.MinConnections);
              OpenConnection(poolProps.ConnectTimeout);
            }
          }
          catch (SocketException e) {
            Trace.Exc(this, 7223, e);
          }
          catch (GatewayException e) {
            Trace.Exc(this, 7224, e);
          }

          // Close may have run while OpenConnection released the lock, and its pulse is gone.
          if (closing) {
            break;
          }

          // waitTime is in seconds. int.MaxValue stands for no idle deadline and leads to an
          // untimed wait below.
          int waitTime = poolProps.IdleTimeout > 0 ? poolProps.IdleTimeout : int.MaxValue;

          // Idle connections are trimmed only while the pool holds more than MinConnections. Any
          // shortfall this causes is refilled at the top of the next pass.
          if (poolProps.IdleTimeout > 0 && allConns.Count > poolProps.MinConnections) {
            int idle;
            foreach (GatewayConnection conn in freeConns) {
              idle = (int) Math.Truncate(DateTime.Now.Subtract(conn.IdleTime).TotalSeconds);
              if (idle >= poolProps.IdleTimeout) {
                Trace.Line(this, 7216, "Connection {0} has been idle for {1}s, idle timeout={2}s",
                           conn, idle, poolProps.IdleTimeout);
                if (!remList.Contains(conn)) {
                  remList.Add(conn);
                }
              }
              else {
                // The thread sleeps until the earliest idle deadline. For example, with a 60 s
                // timeout and 45 s idle, it sleeps 15 s.
                waitTime = Math.Min(waitTime, poolProps.IdleTimeout - idle);
              }
            }
          }

          // The aged timeout applies even at or below MinConnections. At most one newly aged
          // connection is added per pass because of the break.
          if (poolProps.AgedTimeout > 0) {
            waitTime = Math.Min(waitTime, poolProps.AgedTimeout);

            int openTime;
            foreach (GatewayConnection conn in freeConns) {
              openTime = (int)Math.Truncate(DateTime.Now.Subtract(conn.OpenTime).TotalSeconds);
              if (openTime >= poolProps.AgedTimeout) {
                Trace.Line(this, 7217, "Connection {0} has been open for {1}s, aged timeout={2}s",
                           conn, openTime, poolProps.AgedTimeout);
                if (!remList.Contains(conn)) {
                  remList.Add(conn);
                  break;
                }
              }
              else {
                waitTime = Math.Min(waitTime, poolProps.AgedTimeout - openTime);
              }
            }
          }

          if (remList.Count > 0) {
            Trace.Line(this, 7218, "Closing {0} connections that have passed idle/aged timeout",
                        remList.Count);
            // Removal happens after the loops over freeConns finish, because RemoveConnection
            // changes the stack.
            foreach (GatewayConnection conn in remList) {
              conn.ConnectionPool = null;
              try {
                conn.Close();
              }
              catch (GatewayException e) {
                Trace.Exc(this, 7227, e);
              }
              RemoveConnection(conn);
            }
            remList.Clear();
          }
          else if (waitTime > int.MaxValue / 1000) {
            Trace.Line(this, 7225, "Sleeping");
            Monitor.Wait(freeConns);
          }
          else {
            Trace.Line(this, 7219, "Sleeping for {0} seconds",
                       waitTime);
            // Monitor.Wait releases the lock, so callers can borrow and return connections while
            // this thread sleeps.
            Monitor.Wait(freeConns, waitTime * 1000);
          }
        }
      }

      Trace.Exit(this, 7220, "ConnectionPoolThread");
    }
  }

  /// <summary>A pool of SSL-enabled CICS gateway connections.</summary>
  public class SslGatewayConnectionPool : GatewayConnectionPool
  {
    private readonly SslProperties sslProps;

    /// <summary>Initializes a new instance of the <see cref="SslGatewayConnectionPool"/>
    /// class.</summary>
    /// <param name="hostName">Host name of the gateway daemon.</param>
    /// <param name="port">TCP/IP port number of the gateway daemon.  The well-known
    /// port number is <see cref="Gateway.DefaultSslPort"/>.</param>
    /// <exception cref="ArgumentNullException"> <paramref name="hostName"/> is
    /// <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="port"/> is less than 1 or greater than 65535.</para>
    /// </exception>
    public SslGatewayConnectionPool(string hostName, int port) : this(hostName, port, null, null)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="SslGatewayConnectionPool"/>
    /// class.</summary>
    /// <param name="hostName">Host name of the gateway daemon.</param>
    /// <param name="port">TCP/IP port number of the gateway daemon.  The well-known
    /// port number is <see cref="Gateway.DefaultSslPort"/>.</param>
    /// <param name="poolProperties">The <see cref="ConnectionPoolProperties"/>
    /// instance containing the gateway connection pool properties.</param>
    /// <exception cref="ArgumentNullException"> <paramref name="hostName"/> is
    /// <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="port"/> is less than 1 or greater than 65535.</para>
    /// </exception>
    public SslGatewayConnectionPool(string hostName, int port,
                                    ConnectionPoolProperties poolProperties) : this(hostName, port,
                                                                                    poolProperties, null)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="SslGatewayConnectionPool"/>
    /// class.</summary>
    /// <param name="hostName">Host name of the gateway daemon.</param>
    /// <param name="port">TCP/IP port number of the gateway daemon.  The well-known
    /// port number is <see cref="Gateway.DefaultSslPort"/>.</param>
    /// <param name="poolProperties">The <see cref="ConnectionPoolProperties"/>
    /// instance containing the gateway connection pool properties.</param>
    /// <param name="sslProperties">The <see cref="SslProperties"/> instance
    /// containing the client SSL configuration.</param>
    /// <exception cref="ArgumentNullException"> <paramref name="hostName"/> is
    /// <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="port"/> is less than 1 or greater than 65535.</para>
    /// </exception>
    public SslGatewayConnectionPool(string hostName, int port, ConnectionPoolProperties poolProperties,
                                    SslProperties sslProperties)
    {
      Trace.Entry(this, 7424, "SslGatewayConnectionPool", poolProperties,
                  sslProperties);

      this.sslProps = sslProperties;
      if (sslProps == null) {
        sslProps = new SslProperties();
      }
      else {
        // A supplied SslProperties with no protocol enabled is rejected. A default instance is
        // used when none is given.
        if (sslProps.EnabledSslProtocols == SslProtocols.None) {
          ArgumentOutOfRangeException e =
            new ArgumentOutOfRangeException("sslProperties",
                                            string.Format(CultureInfo.CurrentCulture,
                                                          Messages.ArgumentOutOfRange_BadValue,
                                                          "sslProperties.EnabledSslProtocols",
                                                          SslProtocols.None));
          Trace.Exc(this, 7425, e);
          throw e;
        }
      }

      // The file provider, which holds any watcher that reloadOnChange starts, is disposed when
      // this constructor ends.
      using PhysicalFileProvider settingsFiles = new PhysicalFileProvider(Directory.GetCurrentDirectory());
      string sslProtocols = new ConfigurationBuilder().SetFileProvider(settingsFiles)
        .AddJsonFile("appsettings.json", optional: false, reloadOnChange: GatewayConnection.getCtgreloadonchange())
        .Build()["CtgSslProtocols"];
      if (sslProtocols != null) {
        // Enum.IsDefined with a string matches a single member name exactly. A combined value such
        // as a comma list is therefore rejected as a configuration error.
        if (Enum.IsDefined(typeof(SslProtocols), sslProtocols)) {
          sslProps.EnabledSslProtocols = (SslProtocols) Enum.Parse(typeof(SslProtocols), sslProtocols);
        }
        else {
          ClientConfigurationException e =
            new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture,
                                                           Messages.ArgumentOutOfRange_BadValue,
                                                           "CtgSslProtocols", sslProtocols));
          Trace.Exc(this, 7426, e);
          throw e;
        }

        // The setting overrides the properties but may not name None.
        if (sslProps.EnabledSslProtocols == SslProtocols.None) {
          ClientConfigurationException e =
            new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture,
                                                           Messages.ArgumentOutOfRange_BadValue,
                                                           "CtgSslProtocols", sslProtocols));
          Trace.Exc(this, 7427, e);
          throw e;
        }
      }

      // Initialize must run last because it opens the initial connections through the overridden
      // CreateConnection, which reads sslProps. Setting sslProps first means those first
      // connections already use the SSL settings.
      Initialize(hostName, port, poolProperties);

      Trace.Exit(this, 7428, "SslGatewayConnectionPool");
    }

    /// <summary>Gets a <see cref="SslGatewayConnection"/> instance from the pool.
    /// If necessary, the method blocks until one is available.</summary>
    /// <returns>The requested instance.  Never <see langword="null"/>.</returns>
    /// <exception cref="ObjectDisposedException">The connection pool has been closed
    /// with <see cref="GatewayConnectionPool.Close()"/>. Any waiting callers of
    /// <see cref="GatewayConnectionPool.GetConnection()"/> will receive this exception. </exception>
    public new SslGatewayConnection GetConnection()
    {
      return (SslGatewayConnection) base.GetConnection();
    }

    /// <summary>Gets a <see cref="SslGatewayConnection"/> instance from the pool.
    /// If necessary, the method blocks until one is available or the timeout expires.</summary>
    /// <param name="timeout">Number of seconds to wait for a connection to become available.</param>
    /// <returns>The requested instance.  Never <see langword="null"/>.</returns>
    /// <exception cref="ObjectDisposedException">The connection pool has been closed
    /// with <see cref="GatewayConnectionPool.Close()"/>. Any waiting callers of
    /// <see cref="GatewayConnectionPool.GetConnection()"/> will receive this exception. </exception>
    /// <exception cref="GatewayException">No connection available in the
    /// given timeout.</exception>
    public new SslGatewayConnection GetConnection(int timeout)
    {
      return (SslGatewayConnection) base.GetConnection(timeout);
    }

    /// <summary>
    /// This makes every connection in this pool an SslGatewayConnection, which is what makes the
    /// casts in the GetConnection overloads hold.
    /// </summary>
    internal override GatewayConnection CreateConnection(int timeout)
    {
      return new SslGatewayConnection(HostName, Port, timeout, Applid, ApplidQualifier, sslProps);
    }
  }
}
