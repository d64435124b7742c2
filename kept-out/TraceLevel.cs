namespace IBM.CTG
{
    /// <summary>
    /// This is an enum that defines the level by which to control tracing.
    /// </summary>
    public enum TraceLevel
    {
        /// <summary>disabled tracing.</summary>
        CtgTrcDisabled = 0,
        /// <summary>Connection factory method entry/exit.</summary>
        CtgTrcLevel1 = 1,
        /// <summary>Connections method entry/exit.</summary>
        CtgTrcLevel2 = 2,
        /// <summary>ESI/ECI method entry/exit.</summary>
        CtgTrcLevel3 = 3,
        /// <summary>All network flows.</summary>
        CtgTrcLevel4 = 4,
    }
}
