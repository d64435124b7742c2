using System;

namespace IBM.CTG
{
    /// <summary>
    /// This is the base interface that defines the methods for diffrent trace methods
    /// i.e. file / console / event log
    /// </summary>
    internal interface ITrace
    {
        /// <summary>
        /// Print the Product header to the trace destination.
        /// </summary>
        void PrintHeader();

        /// <summary>
        /// Trace an exception.
        /// </summary>
        /// <param name="source">manages tace source</param>
        /// <param name="traceID">the trace ID</param>
        /// <param name="ex">the exception to trace</param>
        void Exc(object source, int traceID, System.Exception ex);

        /// <summary>
        /// Trace a methodE entry.
        /// </summary>
        /// <param name="source">manages tace source</param>
        /// <param name="traceID">the trace ID</param>
        /// <param name="method">the name of the method</param>
        /// <param name="args">the argumennts of the method</param>
        void Entry(object source, int traceID, string method, params object[] args);

        /// <summary>
        /// Trace exit of methodE.
        /// </summary>
        /// <param name="source">manages tace source</param>
        /// <param name="traceID">the trace ID</param>
        /// <param name="method">the name of the method that is exitting</param>
        void Exit(object source, int traceID, string method);

        /// <summary>
        /// Trace exit of methodE.
        /// </summary>
        /// <param name="source">manages tace source</param>
        /// <param name="traceID">the trace ID</param>
        /// <param name="method">the name of the method that is exitting</param>
        /// <param name="retVal">the return value / retval / result of the method</param>
        void Exit(object source, int traceID, string method, object retVal);

        /// <summary>
        /// Trace a general line of data. including an array of inserts.
        /// </summary>
        /// <param name="source">source of the trace</param>
        /// <param name="traceID">the trace id</param>
        /// <param name="message">the general message</param>
        /// <param name="inserts">the array of inserts (extra data</param>
        void Line(object source, int traceID, String message, params object[] inserts);

        /// <summary>
        /// Dump a group of raw data.
        /// </summary>
        /// <param name="source">source of the trace</param>
        /// <param name="traceID">the trace id</param>
        /// <param name="data">the raw data</param>
        /// <param name="caption">the title of this dump</param>
        /// <param name="masks">an array of masks which masks sections of data</param>
        void DataDump(object source, int traceID, byte[] data, String caption, params MaskSection[] masks);
    }
}
