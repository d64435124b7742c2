using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace IBM.CTG
{
	/// <summary>
	/// The SslProperties class allows properties such as the client certificate
	/// to be passed to the SslGatewayConnection and SslGatewayConnectionPool
	/// classes.
	/// </summary>
	public class SslProperties
	{
		/// <summary>
		/// Define the certificates that should be send to the gateway for authentication.
		/// </summary>
		public X509CertificateCollection ClientCertificates { get; set; }

		/// <summary>
		/// Define a callback to validation the certificate sent by the gateway.
		/// </summary>
		public RemoteCertificateValidationCallback GatewayCertificateValidationCallback { get; set; }

		/// <summary>
		/// Define a callback to use in both the client and server modes, If you want to perform all
		/// certificate checks in the SslGatewayConnection.GatewayCertificateValidationCallback, you can imply
		/// implement a certificate selection callback that always returns null. In this case, the function that authenticates
		/// and certificate is used to chose the appropriate certificate based upon the gateway requirements.
		/// </summary>
		public LocalCertificateSelectionCallback ClientCertificateSelectionCallback { get; set; }

		/// <summary>
		/// The protocols that may be used for this connection.
		/// </summary>
		public SslProtocols EnabledSslProtocols { get; set; }

		/// <summary>
		/// Creates an empty instance of SslProperties.
		/// </summary>
		public SslProperties()
			: this(SslProtocols.Tls | SslProtocols.Tls12)
		{
		}

		/// <summary>
		/// Creates an empty instance of SslProperties with a defined protocol.
		/// </summary>
		/// <param name="enabledSslProtocols">
		/// The SSL/TLS protocol(s) to be used.
		/// </param>
		public SslProperties(SslProtocols enabledSslProtocols)
		{
			// Only the protocols are set, so ClientCertificates and both callbacks stay null until
			// assigned. The parameterless constructor passes Tls | Tls12, but the certificate
			// constructors default to Tls | Tls11 | Tls12, so the constructor chosen decides
			// whether Tls11 may be negotiated.
			this.EnabledSslProtocols = enabledSslProtocols;
		}

		/// <summary>
		/// Creates an instance of SslProperties with the specified certificate.
		/// </summary>
		/// <param name="clientCertificate">
		/// The client-side certificate used when authenticating to the gateway.
		/// </param>
		public SslProperties(X509Certificate clientCertificate)
			: this(clientCertificate, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12)
		{
		}

		/// <summary>
		/// Creates an instance of SslProperties with the specified certificate and protocol.
		/// </summary>
		/// <param name="clientCertificate">
		/// The client-side certificate used when authenticating to the gateway.
		/// </param>
		/// <param name="enabledSslProtocols">
		/// The SSL/TLS protocol(s) to be used.
		/// </param>
		public SslProperties(X509Certificate clientCertificate, SslProtocols enabledSslProtocols)
		{
			// The single certificate goes into a one-element collection, so both certificate forms
			// end up in ClientCertificates the same way.
			this.ClientCertificates = new X509CertificateCollection(new X509Certificate[] { clientCertificate });
			this.EnabledSslProtocols = enabledSslProtocols;
		}

		/// <summary>
		/// Creates an instance of SslProperties with the specified certificate chain.
		/// </summary>
		/// <param name="clientCertificates">
		/// The client-side certificate chain used when authenticating to the gateway.
		/// </param>
		public SslProperties(X509CertificateCollection clientCertificates)
			: this(clientCertificates, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12)
		{
		}

		/// <summary>
		/// Creates an instance of SslProperties with the specified certificate chain and protocol.
		/// </summary>
		/// <param name="clientCertificates">
		/// The client-side certificate chain used when authenticating to the gateway.
		/// </param>
		/// <param name="enabledSslProtocols">
		/// The SSL/TLS protocol(s) to be used.
		/// </param>
		public SslProperties(X509CertificateCollection clientCertificates, SslProtocols enabledSslProtocols)
		{
			// The caller's collection is kept by reference, not copied, so later changes to it are
			// seen here. A null collection is not rejected and gives the same state as the
			// protocol-only constructor.
			this.ClientCertificates = clientCertificates;
			this.EnabledSslProtocols = enabledSslProtocols;
		}
	}
}
