namespace IBM.CTG
{
    /// <summary>
    /// List of security token types
    /// </summary>
    /// <remarks>
    /// New security tokens should be appended to the list as new tokens may be supported
    /// in later versions of the product
    /// </remarks>
    public enum SupportedSecurityTokens
    {
        /// <summary>
        /// No security token provided
        /// </summary>
        NONE_TOKEN,

        /// <summary>
        /// JSON Web Token
        /// </summary>
        JWT_TOKEN
    }
}
