namespace IBM.CTG
{
	/// <summary>
	/// The valid values for an ECI call's ExtendMode property. This is only applicable
	/// when the colLuwToken field is also set in the call parameters.
	/// </summary>
	public enum EciExtendMode
	{
		/// <summary>
		/// The current call does not continue a logical unit of work (LUW).
		/// Any existing LUW is terminated as though the server issued the CICS SYNCPOINT command.
		/// 
		/// If this is also combined with a null LUW token on the call parameters, then any work done
		/// by the server will be processed as its own independent unit of work.
		/// </summary>
		EciNoExtend = 0,
		/// <summary>
		/// The current call is a part of a longer running logical unit of work (LUW).
		/// Unless the logical unit of work is terminated with another ECI call with the EciCommit
		/// or EciBackOut extend mode the unit of work will remain active in the server.
		/// </summary>
		EciExtended = 1,
		/// <summary>
		/// The current call signifies the end of the logical unit of work and should be committed
		/// in the server by acting as if the SERVER had issued a CICS SYNCPOINT command.
		/// </summary>
		EciCommit = 2,
		/// <summary>
		/// The current call signifies the end of the logical unit of work and should be rolled back
		/// in the server by acting as if the SERVER had issued a CICS SYNCPOINT ROLLBACK command.
		/// </summary>
		EciBackOut = 4
	}
}
