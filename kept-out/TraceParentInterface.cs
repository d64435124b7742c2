namespace IBM.CTG
{
    /// <summary>
    /// Supplies the trace parent id for a request.
    /// </summary>
    public interface TraceParentInterface
    {
        /// <summary>
        /// Get the trace parent id.
        /// </summary>
        /// <param name="requestEvent">The request event.</param>
        /// <returns>The trace id.</returns>
        string getTraceParent(string requestEvent);
    }
}
