namespace IBM.CTG
{
	/// <summary>
	/// The valid container types for a CICS transaction input or output container.
	/// </summary>
	public enum ContainerType
	{
		/// <summary>
		/// Bit container
		/// </summary>
		BIT = 0,
		/// <summary>
		/// Character container (default CCSID)
		/// </summary>
		CHAR = 1
	}
}
