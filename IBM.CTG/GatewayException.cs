using System;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace IBM.CTG
{
    /// <summary>
    /// <para>A GatewayException indicates that there was a problem in communicating with
    /// the CICS Transaction Gateway (or other low level client problem, e.g. config set up
    /// incorrectly or a low level networking problem.</para>
    ///
    /// <para>The Gateway return code can be determined by accessing the value of the
    /// ReturnCode property.</para>
    /// </summary>
    [Serializable()]
    public class GatewayException : Exception
    {
        /// <summary>
        /// The default applies to the message-only constructors, which set no code of their own.
        /// </summary>
        private GatewayReturnCode returnCode = GatewayReturnCode.CtgErrSystemError;
        private const String gwyRCSerializeName = "GatewayReturnCode";

        /// <summary>
        /// <para>Accesses the Gateway return code value.</para>
        /// </summary>
        public virtual GatewayReturnCode ReturnCode
        {
            get { return returnCode; }
        }

        /// <summary>
        /// <para>Constructs a GatewayException with return code CtgErrSystemError.</para>
        /// </summary>
        public GatewayException()
            : base()
        {
        }

        /// <summary>
        /// <para>Constructs a GatewayException with the specified return code.</para>
        /// </summary>
        /// <param name="returnCode">The Gateway return code.</param>
        public GatewayException(Int32 returnCode)
            : base(Messages.GetRCMessage((GatewayReturnCode)returnCode))
        {
            // The int is cast to the enum without any range check, so values outside the enum are
            // kept as they are.
            this.returnCode = (GatewayReturnCode)returnCode;
        }

        /// <summary>
        /// <para>Constructs a GatewayException with the specified return code and message.</para>
        /// </summary>
        /// <param name="message">An description of the exception.</param>
        public GatewayException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// <para>Constructs a GatewayException with the specified return code, message and
        /// inner exception.</para>
        /// </summary>
        /// <param name="message">An description of the exception.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public GatewayException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected GatewayException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The return code is stored as an Int32 under gwyRCSerializeName. This constructor and
            // GetObjectData must use the same name and type for round trips to work.
            returnCode = (GatewayReturnCode)info.GetInt32(gwyRCSerializeName);
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue(gwyRCSerializeName, (Int32)returnCode);
        }
    }
}
