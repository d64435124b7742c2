namespace IBM.CTG
{
    /// <summary>
    /// This class defines the connection pool properties
    /// of an IBM CICS Transaction Gateway server.
    /// </summary>
    public class ConnectionPoolProperties
    {
        /// <summary>
        /// Gets or sets the minimum number of connections held in the connection pool.
        /// </summary>
        public int MinConnections { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of connections held in the connection pool.
        /// </summary>
        public int MaxConnections { get; set; }

        /// <summary>
        /// Gets or sets the APPLID for the gateway daemon to use when
        /// connecting to the CICS server.
        /// </summary>
        public string Applid { get; set; }

        /// <summary>
        /// Gets or sets the APPLID qualifier for the gateway daemon to use when
        /// connecting to the CICS server.
        /// </summary>
        public string ApplidQualifier { get; set; }

        /// <summary>
        /// Gets or sets the timeout value that the gateway daemon should
        /// wait if it cannot connect the CICS server.
        /// </summary>
        public int ConnectTimeout { get; set; }

        /// <summary>
        /// Gets or sets the maximum time that a connection can be idle
        /// before it is closed.
        /// </summary>
        public int IdleTimeout { get; set; }

        /// <summary>
        /// Gets or sets the maximum life time of a connection.
        /// </summary>
        public int AgedTimeout { get; set; }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ConnectionPoolProperties" />
        /// with the default values of 1 for
        /// MinConnections and 2147483647 for MaxConnections.
        /// </summary>
        public ConnectionPoolProperties()
            : this(1, int.MaxValue)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ConnectionPoolProperties" />
        /// with the specified values for
        /// MinConnections and MaxConnections.
        /// </summary>
        /// <param name="minConnections">
        /// The minimum number of connections held in the connection pool.
        /// </param>
        /// <param name="maxConnections">
        /// The maximum number of connections held in the connection pool.
        /// </param>
        public ConnectionPoolProperties(int minConnections, int maxConnections)
        {
            // Values are stored as given, with no check that minConnections is at most
            // maxConnections or that either is positive.
            MinConnections = minConnections;
            MaxConnections = maxConnections;
        }

        /// <summary>
        /// Constructs a clone of this ConnectionPoolProperties object.
        /// </summary>
        /// <returns>
        /// A clone of this ConnectionPoolProperties object.
        /// </returns>
        internal ConnectionPoolProperties Clone()
        {
            // MemberwiseClone copies every field; the string properties share references, which is
            // harmless because strings are immutable, so changing the clone never changes this
            // instance.
            return (ConnectionPoolProperties)MemberwiseClone();
        }
    }
}
