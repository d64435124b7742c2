/*
 * Tracing contract in which every call names the traced source object and a trace ID, then reports
 * an exception, a method entry or exit, a message line, or a byte dump.
 */
#nullable enable

using System;

namespace IBM.CTG
{
    internal interface ITrace
    {
        #region Public Methods

        public void PrintHeader();
        public void Exc(Object? source, int traceID, Exception ex);
        public void Entry(Object? source, int traceID,
                   String method, params Object[]? args);
        public void Exit(Object? source, int traceID, String method);
        public void Exit(Object? source, int traceID, String method, Object retVal);
        /// <summary>
        /// Both the inserts array and its elements may be null.
        /// </summary>
        public void Line(Object? source, int traceID,
                     String message, params Object?[]? inserts);
        public void DataDump(Object? source, int traceID, Byte[] data, String caption, params MaskSection[] masks);
        #endregion
    }
}
