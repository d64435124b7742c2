using System;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Security.Authentication;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.Diagnostics;

namespace IBM.CTG
{
	/// <summary>
	/// SslGatewayConnection adds TLS support to the base GatewayConnection class
	/// </summary>
	public class SslGatewayConnection : GatewayConnection
	{
		private readonly SslProperties sslProps;

		private SslStream sslStream;

		/// <summary>
		/// Creates a connection to the gateway on the specified host and port.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port number of the gateway to connect to or zero for default</param>
		public SslGatewayConnection(string hostName, int port)
			: this(hostName, port, 0, null, null, null)
		{
		}

		/// <summary>
		/// Creates a connection to the gateway on the specified host and port.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port number of the gateway to connect to or zero for default</param>
		/// <param name="sslProperties">
		/// Use this constructor to set the SSL/TLS properties to be used.
		/// </param>
		public SslGatewayConnection(string hostName, int port, SslProperties sslProperties)
			: this(hostName, port, 0, null, null, sslProperties)
		{
		}

		/// <summary>
		/// Creates a connection to the gateway on the specified host and port.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port number of the gateway to connect to or zero for default</param>
		/// <param name="timeout">connect timeout in milliseconds or zero for system timeout</param>
		/// <param name="sslProperties">
		/// Use this constructor to set the SSL/TLS properties to be used.
		/// </param>
		public SslGatewayConnection(string hostName, int port, int timeout, SslProperties sslProperties)
			: this(hostName, port, timeout, null, null, sslProperties)
		{
		}

		/// <summary>
		/// Creates a connection to the gateway on the specified host and port with
		/// an optional applid.
		/// </summary>
		/// <param name="hostName">the host name of the gateway to connect to or null for default</param>
		/// <param name="port">the port number of the gateway to connect to or zero for default</param>
		/// <param name="timeout">connect timeout in milliseconds or zero for system timeout</param>
		/// <param name="applid">the APPLID to connect to or null for default</param>
		/// <param name="applidQualifier">the APPLID Qualifier to connect to or null for default</param>
		/// <param name="sslProperties">
		/// Use this constructor to set the SSL/TLS properties to be used.
		/// </param>
		public SslGatewayConnection(string hostName, int port, int timeout, string applid, string applidQualifier, SslProperties sslProperties)
		{
			Trace.Entry(this, 5376, "SslGatewayConnection", hostName, port, timeout, applid, applidQualifier, sslProperties);
			
			sslProps = sslProperties;
			if (sslProps == null)
			{
				sslProps = new SslProperties();
			}
			else if (sslProps.EnabledSslProtocols == SslProtocols.None)
			{
				ArgumentOutOfRangeException aore = new ArgumentOutOfRangeException("sslProperties", string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue, "sslProperties.EnabledSslProtocols", SslProtocols.None));
				Trace.Exc(this, 5383, aore);
				throw aore;
			}
			
			//
			// Retrieve the SSL Protocols from appsettings.json.. see the .NET documentation for SslStream.BeginAuthenticateAsClient.
			// The file provider, which holds any watcher that reloadOnChange starts, is disposed
			// when this constructor returns or throws.
			//
			using PhysicalFileProvider settingsFiles = new PhysicalFileProvider(Directory.GetCurrentDirectory());
			string sslProtocols = new ConfigurationBuilder().SetFileProvider(settingsFiles)
				.AddJsonFile("appsettings.json", optional: false, reloadOnChange: GatewayConnection.getCtgreloadonchange())
				.Build()["CtgSslProtocols"];
				
			if (sslProtocols != null)
			{
				if (Enum.IsDefined(typeof(SslProtocols), sslProtocols))
				{
					sslProps.EnabledSslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), sslProtocols);
				}
				else
				{
					ClientConfigurationException cce = new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue, "CtgSslProtocols", sslProtocols));
					Trace.Exc(this, 5382, cce);
					throw cce;
				}

				if (sslProps.EnabledSslProtocols == SslProtocols.None)
				{
					ClientConfigurationException cce = new ClientConfigurationException(string.Format(CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_BadValue, "CtgSslProtocols", sslProtocols));
					Trace.Exc(this, 5383, cce);
					throw cce;
				}
			}

			Connect(hostName, port, timeout, applid, applidQualifier);
			Trace.Exit(this, 5377, "SslGatewayConnection");
		}

		internal override Stream CompleteConnection(NetworkStream networkStream, int remainingTimeoutMs)
		{
			Trace.Entry(this, 5378, "CompleteConnection", networkStream, remainingTimeoutMs);
			Trace.Line(this, 5382, "ClientCertificates={0}, GatewayCertificateValidationCallback={1}, ClientCertificateSelectionCallback={2}, EnabledSslProtocols={3}", sslProps.ClientCertificates, sslProps.GatewayCertificateValidationCallback, sslProps.ClientCertificateSelectionCallback, sslProps.EnabledSslProtocols);
			sslStream = new SslStream(networkStream, false, sslProps.GatewayCertificateValidationCallback, sslProps.ClientCertificateSelectionCallback);
			// The gateway's certificate is also checked for revocation.
			IAsyncResult result = sslStream.BeginAuthenticateAsClient(HostName, sslProps.ClientCertificates, sslProps.EnabledSslProtocols, true, null, null);
			if (remainingTimeoutMs > 0)
			{
				if (!result.AsyncWaitHandle.WaitOne(remainingTimeoutMs, false))
				{
					sslStream.Close();
					SocketException se = new SocketException((int)SocketError.TimedOut);
					Trace.Exc(this, 5380, se);
					throw se;
				}
			}
			else
			{
				result.AsyncWaitHandle.WaitOne();
			}

			try
			{
				sslStream.EndAuthenticateAsClient(result);
			}
			catch (Exception exception)
			{
				Trace.Exc(this, 5381, exception);
				sslStream.Close();
				throw;
			}

			Trace.Exit(this, 5379, "CompleteConnection", sslStream);
			return sslStream;
		}

		/// <summary>
		/// The algorithm used to encrypt the SSL data.
		/// </summary>
		public CipherAlgorithmType CipherAlgorithm
		{
			get
			{
				return sslStream.CipherAlgorithm;
			}
		}

		/// <summary>
		/// The number of bits strength of the encryption cipher.  Applies to both client and gateway side encryption.
		/// </summary>
		public int CipherStrength
		{
			get
			{
				return sslStream.CipherStrength;
			}
		}

		/// <summary>
		/// The TLS certificate used to identify the client application to the gateway.
		/// </summary>
		public X509Certificate ClientCertificate
		{
			get
			{
				return sslStream.LocalCertificate;
			}
		}
		
		/// <summary>
		/// The TLS certificate used to identify the CICS gateway to the client application.
		/// </summary>
		public X509Certificate GatewayCertificate
		{
			get
			{
				return sslStream.RemoteCertificate;
			}
		}

		/// <summary>
		/// The TLS protocol (version) used to negotiate the TLS connection.
		/// </summary>
		public SslProtocols SslProtocol
		{
			get
			{
				return sslStream.SslProtocol;
			}
		}
	}
}
