namespace IBM.CTG
{
    /// <summary>
    /// This enum represents the supported security token types.
    /// </summary>
    public enum SupportedSecurityTokens
    {
        /// <summary>
        /// security token type not specified.
        /// </summary>
        NONE_TOKEN  = 0x00,

        /// <summary>
        /// JWT Token type has been specified.
        /// </summary>
        JWT_TOKEN   = 0x01,
    }
}
