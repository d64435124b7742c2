using System;

namespace IBM.CTG
{
    /// <summary>
    /// This class lets the user change the behaviour of the Connection Pooling support by the ECI and ESI
    /// </summary>
    public class ConnectionPoolProperties
    {
        /// <summary>
        /// This initializer only applies when a constructor leaves the field alone; both
        /// constructors here set it, and the parameterless one sets it to 1.
        /// </summary>
        private int minConnections = 0;
        /// <summary>
        /// The Minimum number of Connections that will be left open to the Gateway.
        /// 
        /// Note: Even if the connections have timed out, if they are now below the minimum, then they will be re-established.
        /// </summary>
        public int MinConnections
        {
            get { return minConnections; }
            // The value is stored without a range check, so zero or negative values are accepted
            // here.
            set { minConnections = value; }
        }

        /// <summary>
        /// The parameterless constructor sets this to Int32.MaxValue. No setter checks it against
        /// MinConnections, so a maximum below the minimum is stored as given.
        /// </summary>
        private int maxConnections;
        /// <summary>
        /// The Maximum number of Connections that will be left open to the Gateway at any one time.
        /// 
        /// Note: This value is evaluated on a per process basis, as well as on a per application domain basis.
        /// </summary>
        public int MaxConnections
        {
            get { return maxConnections; }
            set { maxConnections = value; }
        }

        private string applid = null;
        /// <summary>
        /// This value will override what ever is set in the target name in property TargetSystem
        /// If this value is set then the final target with be "ApplIDQualifier ApplID" unless applid qualifier is not set
        /// </summary>
        public string Applid
        {
            get { return applid; }
            set { applid = value; }
        }

        private string applidQualifier = null;
        /// <summary>
        /// This value will override what ever is set in the target name in property TargetSystem.
        /// This value will only be used if the Property ApplID is also set.
        /// </summary>
        public string ApplidQualifier
        {
            get { return applidQualifier; }
            set { applidQualifier = value; }
        }

        /// <summary>
        /// A value of zero is stored like any other; nothing in this class gives zero a special
        /// meaning.
        /// </summary>
        private int connectTimeout = 0;
        /// <summary>
        /// There would be no connections and a request is made it will wait this time in milliseconds for a connection to become available
        /// If connections exists and are all in use, requests will queue until either timeout or an connection become available
        /// </summary>
        public int ConnectTimeout
        {
            get { return connectTimeout; }
            set { connectTimeout = value; }
        }

        private int idleTimeout = 0;
        /// <summary>
        /// If the connection has been idle for this given time in milliseconds then it will be removed to a minimum number of connections
        /// </summary>
        public int IdleTimeout
        {
            get { return idleTimeout; }
            set { idleTimeout = value; }
        }

        private int agedTimeout = 0;
        /// <summary>
        /// If the connection has been open for this amount of time in milliseconds then it will be removed to a minimum number of connections
        /// </summary>
        public int AgedTimeout
        {
            get { return agedTimeout; }
            set { agedTimeout = value; }
        }

        /// <summary>
        /// Create new ConnectionPoolProperties
        /// </summary>
        public ConnectionPoolProperties()
            : this(1, Int32.MaxValue)
        {
        }

        /// <summary>
        /// Create new ConnectionPoolProperties
        /// </summary>
        /// <param name="minConnections">min number of connections</param>
        /// <param name="maxConnections">max number of connections</param>
        public ConnectionPoolProperties(int minConnections, int maxConnections)
        {
            // These calls go through the property setters rather than the fields, so any check
            // later added to a setter also covers construction.
            this.MinConnections = minConnections;
            this.MaxConnections = maxConnections;
        }

        /// <summary>
        /// clone all the properties in this connection pool
        /// </summary>
        /// <returns></returns>
        internal ConnectionPoolProperties Clone()
        {
            // MemberwiseClone is shallow, which is enough here because every field is an int or an
            // immutable string, so the copy shares no state that a later setter could change.
            return (ConnectionPoolProperties)this.MemberwiseClone();
        }
    }
}
