using System;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.IO;

namespace IBM.CTG
{
	/// <summary>
	/// SslGatewayConnectionPool maintains a pool of GatewayConnection objects ready for 
	/// use by multiple threads.  GatewayConnections can be taken out of the pool and 
	/// returned when finished.  This means the application does not need to establish a 
	/// connection each time it needs to communicate with the gateway.
	/// </summary>
	public class SslGatewayConnectionPool : GatewayConnectionPool
	{
		private readonly SslProperties sslProps;

		/// <summary>
		/// Creates a new SslGatewayConnectionPool for the specified gateway.  This
		/// classes default values for connection pool properties.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port of the gateway to connect to or zero for default</param>
		public SslGatewayConnectionPool(string hostName, int port)
			: this(hostName, port, null, null)
		{
		}

		/// <summary>
		/// Creates a new SslGatewayConnectionPool for the specified gateway.  This
		/// classes default values for SSL properties.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port of the gateway to connect to or zero for default</param>
		/// <param name="poolProperties">
		/// Use this constructor to set the pool specific properties.
		/// </param>
		public SslGatewayConnectionPool(string hostName, int port, ConnectionPoolProperties poolProperties)
			: this(hostName, port, poolProperties, null)
		{
		}

		/// <summary>
		/// Creates a new SslGatewayConnectionPool for the specified gateway and
		/// overwrites the default SSL properties.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port of the gateway to connect to or zero for default</param>
		/// <param name="poolProperties">
		/// Use this constructor to set the pool specific properties.
		/// </param>
		/// <param name="sslProperties">
		/// Use this constructor to set the SSL/TLS properties to be used.
		/// </param>
		public SslGatewayConnectionPool(string hostName, int port, ConnectionPoolProperties poolProperties, SslProperties sslProperties)
		{
			Trace.Entry(this, 7424, "SslGatewayConnectionPool", poolProperties, sslProperties);
			
			sslProps = sslProperties;
			if (sslProps == null)
			{
				sslProps = new SslProperties();
			}
			else if (sslProps.EnabledSslProtocols == SslProtocols.None)
			{
				ArgumentOutOfRangeException aore = new ArgumentOutOfRangeException("sslProperties", string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue, "sslProperties.EnabledSslProtocols", SslProtocols.None));
				Trace.Exc(this, 7425, aore);
				throw aore;
			}
			
			//
			// Retrieve the SSL Protocols from appsettings.json.. see the .NET documentation for SslStream.BeginAuthenticateAsClient.
			// The file provider, which holds any watcher that reloadOnChange starts, is disposed
			// when this constructor returns or throws.
			//
			using PhysicalFileProvider settingsFiles = new PhysicalFileProvider(Directory.GetCurrentDirectory());
			string sslProtocolsString = new ConfigurationBuilder().SetFileProvider(settingsFiles)
				.AddJsonFile("appsettings.json", optional: false, reloadOnChange: GatewayConnectionPool.getCtgreloadonchange())
				.Build()["CtgSslProtocols"];
				
			if (sslProtocolsString != null)
			{
				if (Enum.IsDefined(typeof(SslProtocols), sslProtocolsString))
				{
					sslProps.EnabledSslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), sslProtocolsString);
				}
				else
				{
					ClientConfigurationException cce = new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue, "CtgSslProtocols", sslProtocolsString));
					Trace.Exc(this, 7426, cce);
					throw cce;
				}
				
				if (sslProps.EnabledSslProtocols == SslProtocols.None)
				{
					ClientConfigurationException cce = new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue, "CtgSslProtocols", sslProtocolsString));
					Trace.Exc(this, 7427, cce);
					throw cce;
				}
			}
						
			Initialize(hostName, port, poolProperties);
			Trace.Exit(this, 7428, "SslGatewayConnectionPool");
		}

		/// <summary>
		/// This method will return a SslGatewayConnection object from the pool of connections
		/// If there is not one readily available in the pool and the pool has not reached it's
		/// maximum size then a new connection will be returned.  
		/// If MaxConnections are reached this method will block waiting for a connection to 
		/// be returned to the pool or until the CheckoutTimeout is reached.  If the CheckoutTimeout
		/// is reached this method will throw a TimeoutException
		/// </summary>
		/// <returns>SslGatewayConnection</returns>
		public new SslGatewayConnection GetConnection()
		{
			return (SslGatewayConnection)base.GetConnection();
		}

		/// <summary>
		/// This method will return a SslGatewayConnection object from the pool of connections
		/// If there is not one readily available in the pool and the pool has not reached it's
		/// maximum size then a new connection will be returned.  
		/// 
		/// The timeout specified overrides the value in CheckoutTimeout
		/// </summary>
		/// <param name="timeout">the connect timeout in milliseconds to use or zero for system timeout</param>
		/// <returns>SslGatewayConnection</returns>
		public new SslGatewayConnection GetConnection(int timeout)
		{
			return (SslGatewayConnection)base.GetConnection(timeout);
		}

		internal override GatewayConnection CreateConnection(int timeout)
		{
			return new SslGatewayConnection(HostName, Port, timeout, Applid, ApplidQualifier, sslProps);
		}
	}
}
