namespace IBM.CTG
{
    /// <summary>
    /// This ContainerType is used internally by the ECI.
    /// </summary>
    public enum ContainerType
    {
        /// <summary>
        /// Bit container type
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly")]
        BIT = 0x00,

        /// <summary>
        /// Character container type.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly")]
        CHAR = 0x01,
    }
}
