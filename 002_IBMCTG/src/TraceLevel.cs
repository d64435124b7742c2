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
    }
}
