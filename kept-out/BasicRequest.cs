namespace IBM.CTG
{
	/// <summary>
	/// Internal request class.
	/// </summary>
	class BasicRequest : GatewayRequest
	{
		public BasicRequest()
			: base()
		{
		}

		/// <summary>
		/// Passes the flow type straight to the base request; this class adds no state of its own.
		/// </summary>
		public BasicRequest(FlowType flow)
			: base(flow)
		{
		}

		/// <summary>
		/// Writes the request object to the JavaStreamWriter
		/// </summary>
		/// <param name="writer">The JavaStreamWriter to write to</param>
		internal override void WriteObject(JavaStreamWriter writer)
		{
			
		}

		/// <summary>
		/// Reads the request object from the JavaStreamReader.
		/// </summary>
		/// <param name="reader">The JavaStreamReader to read from.</param>
		internal override void ReadObject(JavaStreamReader reader)
		{
			
		}

	}

}
