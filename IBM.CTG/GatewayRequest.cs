using System;
using System.IO;
using System.Threading;
using Trace = IBM.CTG.Trace;

namespace IBM.CTG
{
    /// <summary>
    /// Base for every gateway message. WriteRootObject and ReadRootObject handle the common header,
    /// and subclasses supply the body through WriteObject and ReadObject.
    /// </summary>
    public abstract class GatewayRequest
    {
        // The text "Gate" in ASCII characters, used as the Gateway Eyecatcher
        private const int GatewayEyecatcher = 0x47617465;

        // Temporary addition to show client messages in gateway log
        private const int DotNETClientMask = 0x20000000;

        /// <summary>
        /// This is ORed with DotNETClientMask to form the version word of every header, so changing
        /// it changes what the gateway receives.
        /// </summary>
        public const int ProductVersionMask = 10489856;

        // Flow type field
        private FlowType flowType;

        // Outbound message ID field
        private int messageId;

        // The exception cache entries
        private String exception;

        // The Request Type cache entry
        private String requestType;

        // Whether the request carries security information
        private Boolean hasSecurity;

        // The content length
        private int dataLength;

        // Return code field
        private GatewayReturnCode gatewayReturnCode;

        /// <summary>
        /// Writes the subclass payload; the common header is not written here.
        /// </summary>
        internal abstract void WriteObject(JavaStreamWriter writer);
        /// <summary>
        /// Reads the subclass payload; ReadRootObject handles the common header.
        /// </summary>
        internal abstract void ReadObject(JavaStreamReader reader);

        /// <summary>
        /// The counter is shared by every request in the process and only changes through
        /// Interlocked, so concurrent requests get distinct numbers.
        /// </summary>
        private static int lastCorrelator = 0;
        private int correlator = 0;

        /*****************************************************/
        /* Locally Used Methods                              */
        /*****************************************************/

        internal int Correlator
        {
            // A correlator is assigned lazily on first read, and 0 means none is assigned yet.
            // Interlocked.Increment wraps from int.MaxValue to int.MinValue and can later produce
            // 0, so the loop skips 0.
            get
            {
                while (correlator == 0)
                    correlator = Interlocked.Increment(ref lastCorrelator);
                return correlator;
            }
            // Setting 0 makes the next read assign a fresh number from the shared counter.
            set
            {
                correlator = value;
            }
        }

        /*
         * This is the general constructor, all constructors delegate to this one either directly or indirectly
         */
        internal GatewayRequest(String requestType)
        {
            Trace.Entry(this, 0x1409, "GatewayRequest", requestType);

            this.requestType = requestType;
            flowType = FlowType.Request;

            Trace.Exit(this, 0x140a, "GatewayRequest");
        }

        /*
         * These are used for the common case of types of gateway request
         */
        internal GatewayRequest() : this("BASE") { }

       /// <summary>
       /// The chained constructor sets the type to "BASE" and the flow to Request, and this one
       /// then replaces the flow.
       /// </summary>
       internal GatewayRequest(FlowType flow) : this() {
            flowType = flow;
        }

        public GatewayReturnCode GatewayReturnCode {
            get {
                return gatewayReturnCode;
            }
        }

        /// <summary>
        /// This is the raw integer of the return code, so it works for values the enum does not
        /// define.
        /// </summary>
        public virtual int ReturnCode {
            get {
                return (int)gatewayReturnCode;
            }
        }

        /// <summary>
        /// This is the enum member name, or the plain number when the value read from the stream is
        /// not a defined member.
        /// </summary>
        public virtual String ReturnCodeString {
            get {
                return gatewayReturnCode.ToString();
            }
        }
        

        /*
         * Sets the return code
         */
        internal GatewayReturnCode SetGatewayReturnCode {
            set {
                gatewayReturnCode = value;
            }
        }

        /*
         * Gets the exception describing a local or remote error
         */
        internal String Exception {
            get {
                return exception;
            }
            set {
                exception = value;
            }
        }

        /*
         * Sets a unique identification for the request
         */
        internal int MessageId
        {
            get { return messageId; }
            set { messageId = value; }
        }

        /*
         * Sets the direction of data flow
         */
        internal FlowType FlowType {
            get {
                return flowType;
            }
            set {
                flowType = value;
            }
        }

        /// <summary>
        /// Only ReadRootObject sets this. WriteRootObject takes the length as a parameter and never
        /// stores it.
        /// </summary>
        internal int DataLength {
            get {
                return dataLength;
            }
        }

        /*
         * Gets the sections of the request that hold passwords
         */
        internal virtual MaskSection[] PasswordMasks
        {
            // By default a request has no password sections. A new empty array is returned on each
            // call, and subclasses that carry passwords override this.
            get { return new MaskSection[0]; }
        }


        /***************************************************/
        /* Root object serialization                       */
        /***************************************************/

        /*
         * This method writes the common root object consisting of;
         * Eyecatcher -> "Gate" in ASCII
         * Version id
         * Flow type
         * Message Id
         * Return Code
         * Request type code length
         * Request type code in ASCII
         * Security check flag
         * Data length
         */
        internal void WriteRootObject(JavaStreamWriter writer, int dataLength)
        {
            // The field order here must match ReadRootObject exactly, because the reader takes
            // fields by position. dataLength is the caller's value, not the DataLength field.
            Trace.Entry(this, 0x1406, "WriteRootObject", writer, dataLength);

            // Write the eyecatcher
            writer.WriteInt(GatewayEyecatcher);

            // Write the Library id and version id
            int versionId =
                ProductVersionMask
                | (DotNETClientMask);

            // The two bit patterns do not overlap. Worked example: 10489856 | 0x20000000 =
            // 547360768 (0x20A01000).
            writer.WriteInt(versionId);

            // Write the flow type
            writer.WriteInt((int)flowType);

            // Write the message id
            writer.WriteInt(messageId);

            // Write the gateway return code
            writer.WriteInt((int)GatewayReturnCode);

            // Write the request type code length and text
            writer.WriteInt(requestType.Length);
            // ReadRootObject passes the count written above straight to ReadString. WriteString
            // must therefore emit a form that ReadString consumes with that same character count.
            writer.WriteString(requestType);

            // Write security indicator
            writer.WriteBool(hasSecurity);

            // Write the data length
            writer.WriteInt(dataLength);

            Trace.Exit(this, 0x1407, "WriteRootObject");
        }


        /*
         * This method reads the common root object consisting of;
         * Eyecatcher -> "Gate" in ASCII
         * Version id
         * Flow type
         * Message Id
         * Return Code
         * Request type code length
         * Request type code in ASCII
         * Security check flag
         * Data length
         */
        internal void ReadRootObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 0x1400, "ReadRootObject", reader);

            // Verify the eye catcher is as expected
            int eyecatcher = reader.ReadInt();
            // Any mismatch stops the read before further fields are consumed, because the stream
            // position can no longer be trusted.
            if ( eyecatcher != GatewayEyecatcher )
            {
                // -1 is reported as end of stream instead of a bad eyecatcher. Both cases throw
                // IOException, so callers see the same exception type.
                if(eyecatcher == -1) {
                    IOException x = new IOException("End of stream");
                    Trace.Exc(this, 0x1408, x);
                    throw x;
                }
                

                // The eyecatcher that was received is shown in hex in the message.
                IOException exception = new IOException(String.Format("Bad eyecatcher: {0:x}", eyecatcher));
                Trace.Exc(this, 0x1402, exception);
                throw exception;
            }

            // Read the version number
            int versionId = reader.ReadInt();

            // Read the flow type 
            flowType = (FlowType)reader.ReadInt();
            // An unknown flow type is only traced, not rejected. The undefined value stays in
            // flowType.
            if (!Enum.IsDefined(typeof(FlowType), flowType)) {
                Trace.Line(this, 0x1403, "Unknown flow type: {0:x}", (int)flowType);
            }


            // Read the message id
            messageId = reader.ReadInt();

            // Read the gateway return code
            SetGatewayReturnCode = (GatewayReturnCode)reader.ReadInt();
            // As with the flow type, an undefined return code is kept and only traced.
            if (!Enum.IsDefined(typeof(GatewayReturnCode), (int)GatewayReturnCode)) {
                Trace.Line(this, 0x1404, "Unknown gateway return code: {0:x}", GatewayReturnCode);
            }

            // Read the request type length and value
            int requestTypeLength = reader.ReadInt();
            requestType = reader.ReadString(requestTypeLength);

            // Read security check flag
            hasSecurity = reader.ReadBool();

            // Read the data length
            dataLength = reader.ReadInt();

            // This trace runs only after every header field has been read.
            Trace.Line(this, 0x1405, "Flow={0}, Type={1}, MsgId={2}, GwyRc={3}", flowType, requestType, messageId, GatewayReturnCode);


            Trace.Exit(this, 0x1401, "ReadRootObject");
        }
    }

    /// <summary>
    /// A request made of the header alone, with an empty body in both directions.
    /// </summary>
    class BasicRequest : GatewayRequest
    {
        public BasicRequest() { }
        public BasicRequest(FlowType flow) : base(flow) { }

        internal override void WriteObject(JavaStreamWriter writer) { }
        internal override void ReadObject(JavaStreamReader reader) { }
    }
}
