namespace IBM.CTG
{
    public enum TraceLevel
    {
        /// <summary>
        /// Zero turns tracing off; higher values select higher levels.
        /// </summary>
        CtgTrcDisabled = 0,
        CtgTrcLevel1   = 1,
        CtgTrcLevel2   = 2,
        CtgTrcLevel3   = 3,
        CtgTrcLevel4   = 4,
        /// <summary>
        /// The names the trace calls test: exceptions at level 1, lines at 2, entries and exits
        /// at 3, data dumps at 4.
        /// </summary>
        Error          = CtgTrcLevel1,
        Analysis       = CtgTrcLevel2,
        Entry          = CtgTrcLevel3,
        Terse          = CtgTrcLevel3,
        Debug          = CtgTrcLevel4,
        Data           = CtgTrcLevel4,
    }
}
