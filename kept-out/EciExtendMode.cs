namespace IBM.CTG
{
    /// <summary>
    /// This is an internal struct for the ECI.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags")]
    public enum EciExtendMode
    {
        /// <summary>No extended mode.</summary>
        EciNoExtend = 0,
        /// <summary>Extended mode.</summary>
        EciExtended = 1,
        /// <summary>Commit request.</summary>
        EciCommit = 2,
        /// <summary>BackOut request.</summary>
        EciBackOut = 4
    }
}
