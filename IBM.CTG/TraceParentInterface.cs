namespace IBM.CTG
{

    using System;

    ///<summary>
    /// Contract for OpenTelemetry traceparent header retrieval as used by IBM CICS [tm]
    /// Transaction Gateway.
    /// 
    /// Details of the traceparent header value and expected behavior can be found at
    /// https://w3c.github.io/trace-context/#traceparent-header-field-values
    /// </summary>
    public interface TraceParentInterface

    {
        /// <summary>
        /// Returns the OpenTelemetry traceparent header value
        /// </summary>
        /// <param name="requestEvent">Event for which the new traceparent value is generated</param>
        /// <returns>OpenTelemetry traceparent header value</returns>
        String getTraceParent(String requestEvent);
    }
}
