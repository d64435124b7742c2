namespace IBM.CTG
{
    /// <summary>
    /// The return code enumeration contains all the possible return codes for the ECI.
    /// </summary>
    public enum EciReturnCode
    {
        /// <summary>No error.</summary>
        EciNoError = 0, //(0) 
        /// <summary>Invalid Data Length.</summary>
        EciErrInvalidDataLength = -1, //(-1) 
        /// <summary>Invalid Extend Mode.</summary>
        EciErrInvalidExtendMode = -2, //(-2) 
        /// <summary>No CICS.</summary>
        EciErrNoCics = -3, //(-3) 
        /// <summary>CICS died.</summary>
        EciErrCicsDied = -4, //(-4) 
        /// <summary>Request timeout.</summary>
        EciErrRequestTimeout = -5, //(-5) 
        /// <summary>Response timeout.</summary>
        EciErrResponseTimeout = -6, //(-6) 
        /// <summary>Transaction abend.</summary>
        EciErrTransactionAbend = -7, //(-7) 
        /// <summary>Invalid Luw Token.</summary>
        EciErrLuwToken = -8, //(-8) 
        /// <summary>Invalid Program name, or invalid CommArea usage.</summary>
        EciErrInvalidCallType = -14, //(-14) 
        /// <summary>Resource Shortage.</summary>
        EciErrResourceShortage = -16, //(-16) 
        /// <summary>No Sessions available.</summary>
        EciErrNoSessions = -17, //(-17) 
        /// <summary>Unknown Server.</summary>
        EciErrUnknownServer = -22, //(-22) 
        /// <summary>Security error.</summary>
        EciErrSecurityError = -27, //(-27) 
        /// <summary>Max Systems Reached.</summary>
        EciErrMaxSystems = -28, //(-28) 
        /// <summary>Max Sessions Reached.</summary>
        EciErrMaxSessions = -29, //(-29) 
        /// <summary>Rolled back.</summary>
        EciErrRolledBack = -30, //(-30) 

    }

    /// <summary>
    /// More Return codes.
    /// </summary>
    public enum EciReturnCode2
    {
        /// <summary>
        /// Return code -40: JWT token is invalid.
        /// </summary>
        EciErr2JWTInvalid = -40,

        /// <summary>
        /// Return code -41: Received JWT has expired.
        /// </summary>
        EciErr2JWTExpired = -41,

        /// <summary>
        /// Return code -42: JWT has invalid algorithm in the header.
        /// </summary>
        EciErr2JWTInvalidAlgorithm = -42,
    }
}
