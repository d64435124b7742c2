using System;
using System.Globalization;

namespace IBM.CTG
{
    /// <summary>
    /// This class represents a request to the CICS Transaction Gateway using ECI.
    /// </summary>
    public class EciRequest : GatewayRequest
    {
        internal const int EciSync = 1;
        internal const int EciSyncTpn = 12;
        private const int UsernameLength = 16;
        private const int MinPasswordLength = 16;
        private const int ProgramLength = 8;
        private const int TransIdLength = 4;
        private const int AbendCodeLength = 4;
        private byte[] eciCommarea;
        private int callType;
        private EciExtendMode extendMode;
        private string abendCode;
        private EciReturnCode eciReturnCode;
        private EciReturnCode2 eciReturnCode2;
        private MaskSection passwordMask;
        private short timeout;
        private string traceParent;
        private string jwtToken;
        private SupportedSecurityTokens tokenType;
        private string adapterId;
        private int maxJwtLength = 4096;
        private readonly object lockObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="EciRequest"/> class, with the
        /// default constructor. This attaches the request to the CICS Transaction Gateway.
        /// Use this default constructor to make a stateless ECI request.
        /// </summary>
        public EciRequest() : base("ECI")
        {
            // Requests default to synchronous calls with no extended unit of work. A length of -1
            // means no inbound or outbound override.
            callType = EciSync;
            ExtendMode = EciExtendMode.EciNoExtend;
            CommareaInboundLength = -1;
            CommareaOutboundLength = -1;
        }

        /// <summary>
        /// Gets the ECI abend code for this request.
        /// </summary>
        /// <value>The ECI abend code.</value>
        public string AbendCode
        {
            get
            {
                return abendCode;
            }
        }

        /// <summary>
        ///  Gets or sets the CTG <see cref="Channel"/> for this ECI request.
        /// If <see cref="EciRequest.Channel"/> is specified and non-null then only an ECI_CICS (ECI to CICS) server
        /// or a Gateway daemon recovery manager which understands ECI channels may be targeted by the request.
        /// </summary>
        public Channel Channel { get; set; }

        /// <summary>
        /// Returns if this request is using a channel.
        /// </summary>
        /// <value><c>true</c> if there is a channel; otherwise, <c>false</c>.</value>
        public bool HasChannel
        {
            get
            {
                return (this.Channel != null) && (!this.Channel.IsDisposed);
            }
        }

        /// <summary>
        /// Gets or sets the length of the inbound COMMAREA for this ECI request.
        /// </summary>
        public int CommareaInboundLength { get; set; }

        /// <summary>
        ///  Gets or sets the length of the outbound COMMAREA for this ECI request.
        /// </summary>
        public int CommareaOutboundLength { get; set; }

        /// <summary>
        /// Gets the commarea length for this ECI request.
        /// </summary>
        /// <value>The commarea length.</value>
        public int CommareaLength
        {
            get
            {
                // With no commarea held, the length is 0, which the serializer writes as the
                // length.
                if (eciCommarea == null)
                    return 0;
                else
                    return eciCommarea.Length;
            }
        }

        /// <summary>
        /// Gets the ECI return code from the ECI request.
        /// </summary>
        /// <value>The ECI return code.</value>
        public EciReturnCode EciReturnCode
        {
            get
            {
                return eciReturnCode;
            }
        }

        /// <summary>
        /// Gets the secondary ECI return code from the ECI request.
        /// </summary>
        /// <value>The ECI return code2.</value>
        public EciReturnCode2 EciReturnCode2
        {
            get
            {
                return eciReturnCode2;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="EciExtendMode"/> for the ECI request.
        /// </summary>
        /// <value>The ECI extend mode.</value>
        public EciExtendMode ExtendMode
        {
            get
            {
                return extendMode;
            }
            set
            {
                // Only named EciExtendMode members are accepted, because an undefined numeric
                // value would be written to the stream as is.
                if (!Enum.IsDefined(typeof(EciExtendMode), value))
                {
                    ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("value");
                    Trace.Exc(this, 4880, e);
                    throw e;
                }

                extendMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the LUW (Logical unit of work) token for this ECI request.
        /// </summary>
        public int LuwToken { get; set; }

        /// <summary>
        /// Gets or sets the transaction identifier to identify a transaction to mirror on z/OS.
        /// </summary>
        public string MirrorTransId { get; set; }

        /// <summary>
        /// Gets or sets the transaction identifier to be run on the CICS server for this ECI request. This must be exactly 4 characters.
        /// </summary>
        public string TransId { get; set; }

        /// <summary>
        /// Gets or sets the name of the program to run on the CICS server for this ECI request.
        /// This name must not be longer than 8 characters.
        /// </summary>
        public string Program { get; set; }

        /// <summary>
        /// Gets or sets the network name of the CICS server for this request.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets the user identifier for this ECI request.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the password for this ECI request.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Sets the TraceParent for adapter propagation
        /// </summary>
        public string TraceParent
        {
            set
            {
                Trace.Entry(this, 4887, "SetTraceParent, length=" + value.Length, new object[] { });
                // The limit is 64 characters. The adapter id is built here, so it exists whenever
                // a trace parent does.
                if (value.Length > 64)
                {
                    ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("length is above 64");
                    Trace.Exc(this, 4885, e);
                    throw e;
                }
                traceParent = value;
                adapterId = "IBM CICS Transaction Gateway " + ProductVersionMask;
            }
        }

        /// <summary>
        /// Sets the JSON Web Token for adapter authorisation
        /// </summary>
        public string JWTToken
        {
            set
            {
                SetJWTToken(value);
            }
        }

        /// <summary>
        /// Sets the JSON Web Token for adapter authorisation.
        /// </summary>
        /// <param name="tokenValue"></param>
        public void SetJWTToken(string tokenValue)
        {
            // Provide any user preference on JWT size
            Trace.Entry(this, 4895, "SetJWTToken, length=" + tokenValue.Length, new object[] { });
            // When CTG_JWT_MAX_LENGTH is set, it replaces the default limit of 4096 for this
            // instance, and it is read again on every call. The token is stored only after the
            // length check, so a rejected token leaves the previous one in place.
            string val = System.Environment.GetEnvironmentVariable("CTG_JWT_MAX_LENGTH");
            if (val != null)
            {
                maxJwtLength = int.Parse(val);
            }

            if (tokenValue.Length > maxJwtLength)
            {
                ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("array", string.Format(System.Globalization.CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_SetJWTToken, maxJwtLength));
                Trace.Exc(this, 4869, e);
                throw e;
            }
            jwtToken = tokenValue;
            tokenType = SupportedSecurityTokens.JWT_TOKEN;
        }

        /// <summary>
        /// Controls the amount of time the CICS Transaction Gateway will wait for a response, before timing out while retrying. The default value for this timeout is 0, which means that no timeout will occur.
        /// Only values >= 0 are permitted.
        /// This timeout is not used for TCP/IP.
        /// </summary>
        public short Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                // Zero means no timeout, and the upper bound is Int16.MaxValue.
                if (value < 0)
                {
                    ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("value", String.Format(System.Globalization.CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_Range, "Timeout", 0, Int16.MaxValue));
                    Trace.Exc(this, 4879, e);
                    throw e;
                }

                timeout = value;
            }
        }

        /// <summary>
        /// Gets the general ECI return code used for display and serialization.
        /// The value will be one of the values specified in the
        /// <see cref="EciReturnCode"/> or <see cref="GatewayReturnCode"/> enumerations.
        /// </summary>
        /// <value>The ECI or Gateway return code.</value>
        public override int ReturnCode
        {
            get
            {
                // A non-zero ECI code takes precedence, and the gateway code is reported only when
                // the ECI code is zero.
                if (this.EciReturnCode != 0)
                    return (int)this.EciReturnCode;
                return (int)this.GatewayReturnCode;
            }
        }

        /// <summary>
        /// Gets a string representation of the ECI return code. The string will be one
        /// of the values specified in the <see cref="EciReturnCode"/> or <see cref="GatewayReturnCode"/> enumerations.
        /// </summary>
        /// <value>The ECI or Gateway return code string.</value>
        public override string ReturnCodeString
        {
            get
            {
                if (this.EciReturnCode != 0)
                    return this.EciReturnCode.ToString();
                return this.GatewayReturnCode.ToString();
            }
        }

        internal override MaskSection[] PasswordMasks
        {
            get
            {
                return new MaskSection[] { passwordMask };
            }
        }

        /// <summary>
        /// Returns the commarea data from an ECI request.
        /// This may be the outbound or inbound COMMAREA.
        /// The commarea data is returned, as a byte array, which is a clone of the commarea.
        /// The Commarea Request data should first be set with <see cref="SetCommareaData"/>.
        /// The <see cref="CommareaLength"/> property contains the length of the returned byte array.
        /// The data may include trailing nulls if the data was padded on the inbound request.
        /// It is possible that the commarea returned to the gateway may not include significant trailing
        /// nulls due to data padding during transmission on some operating systems.
        /// The COMMAREA inbound and outbound length should also be considered if data padding occurs.
        /// The <see cref="CommareaInboundLength"/> and <see cref="CommareaOutboundLength"/> methods may be specified
        /// to pad the returned data.
        /// </summary>
        /// <returns></returns>
        public byte[] GetCommareaData()
        {
            Trace.Entry(this, 4864, "GetCommareaData");
            byte[] result = null;
            if (eciCommarea != null)
                result = (byte[])eciCommarea.Clone();
            Trace.Exit(this, 4881, "GetCommareaData", result);
            return result;
        }

        /// <summary>
        /// Copies the commarea data from the ECI request into the specified byte array starting at index 0.
        /// The Commarea Request data should first be set with <see cref="SetCommareaData"/>.
        /// The <see cref="CommareaLength"/> property contains the length of the returned bytes.
        /// The data may include trailing nulls if the data was padded on the inbound or outbound processing.
        /// It is possible that the commarea returned to the gateway may not include significant trailing
        /// nulls due to data padding during transmission on some operating systems.
        /// The COMMAREA inbound and outbound length should also be considered if data padding occurs.
        /// If the array is too small to contain the commarea then an ArgumentOutOfRangeException will be thrown.
        /// </summary>
        /// <param name="array">The array to copy the commarea data into.</param>
        public void GetCommareaData(byte[] array)
        {
            Trace.Entry(this, 4866, "GetCommareaData", new object[] { array });
            if (array == null)
            {
                ArgumentNullException e = new ArgumentNullException("array");
                Trace.Exc(this, 4868, e);
                throw e;
            }

            // The lock keeps the length check and the copy consistent with a concurrent
            // SetCommareaData.
            lock (lockObj)
            {
                // Only CommareaLength bytes are copied, and bytes of the target array past that
                // length are left untouched. When no commarea is held, nothing is copied.
                if (array.Length < this.CommareaLength)
                {
                    ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("array", string.Format(System.Globalization.CultureInfo.CurrentCulture, Messages.ArgumentOutOfRange_GetCommareaData, array.Length));
                    Trace.Exc(this, 4869, e);
                    throw e;
                }

                if (eciCommarea != null)
                    Array.Copy(eciCommarea, array, this.CommareaLength);
            }
            Trace.Exit(this, 4867, "GetCommareaData");
        }

        /// <summary>
        /// Sets the commarea data for the ECI request.
        /// This will be used to set the outbound COMMAREA data, for an ECI request.
        /// </summary>
        /// <param name="commarea">The commarea byte array.</param>
        public void SetCommareaData(byte[] commarea)
        {
            Trace.Entry(this, 4870, "SetCommareaData", new object[] { commarea });
            lock (lockObj)
            {
                if (commarea != null)
                {
                    // 32767 is the largest commarea accepted, and the same bound is applied to
                    // replies in ReadObject.
                    if (commarea.Length > 32767)
                    {
                        ArgumentOutOfRangeException e = new ArgumentOutOfRangeException("commarea", Messages.ArgumentOutOfRange_SetCommareaData);
                        Trace.Exc(this, 4872, e);
                        throw e;
                    }
                    // A copy is stored, so later changes to the caller's array do not affect the
                    // request. A null argument clears the data.
                    this.eciCommarea = (byte[])commarea.Clone();
                }
                else
                    this.eciCommarea = null;
                Trace.Line(this, 4873, "New COMMAREA length = {0}", this.CommareaLength);
            }
            Trace.Exit(this, 4871, "SetCommareaData");
        }

        internal override void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 4874, "WriteObject", new object[] { writer });
            // The correlator is reset to zero on every write and is also written near the end of
            // the stream.
            Correlator = 0;
            // A set MirrorTransId selects EciSyncTpn for this write, and a cleared one EciSync
            // again.
            callType = (MirrorTransId != null) ? EciSyncTpn : EciSync;
            // The call type is the first field of the request body, and ReadObject expects the
            // reply to start with it too.
            writer.WriteInt(callType);

            switch (callType)
            {
                case EciSync:
                case EciSyncTpn:

                    // Field order is fixed by the stream layout, and reordering any write breaks
                    // the peer's parsing. The zero int and false flag are written as constant
                    // placeholders.
                    writer.WriteInt((int)extendMode);
                    writer.WriteInt(this.LuwToken);
                    writer.WriteInt(0);
                    writer.WriteBool(false);

                    // The server name is written as a length prefix followed by its text. A null
                    // name is sent as length 0 with no text.
                    if (ServerName != null)
                    {
                        writer.WriteInt(ServerName.Length);
                        writer.WriteString(ServerName);
                    }
                    else
                        writer.WriteInt(0);

                    writer.WritePaddedString(UserId, EciRequest.UsernameLength);

                    // The writer returns the section it used for the password. It is kept so
                    // PasswordMasks can report it, and it is replaced on each write.
                    passwordMask = writer.WritePassword(Password);

                    writer.WritePaddedString(Program, EciRequest.ProgramLength);

                    // MirrorTransId takes precedence over TransId in the four-byte transaction
                    // field, and only one of them is ever sent.
                    if (MirrorTransId != null)
                        writer.WritePaddedString(MirrorTransId, EciRequest.TransIdLength);
                    else
                        writer.WritePaddedString(TransId, EciRequest.TransIdLength);

                    writer.WriteInt(0);
                    // The full commarea length is always sent. Each optional length that follows
                    // is flagged true only when it lies from zero up to, but not including, the
                    // full length. For example, with a 100-byte commarea and an outbound length of
                    // 20, the flag is true, 20 is written, and only the first 20 bytes are sent.
                    writer.WriteInt(this.CommareaLength);
                    if ((CommareaOutboundLength > -1) && (CommareaOutboundLength < CommareaLength))
                    {
                        writer.WriteBool(true);
                        writer.WriteInt(CommareaOutboundLength);
                    }
                    else
                        writer.WriteBool(false);

                    if ((CommareaInboundLength > -1) && (CommareaInboundLength < CommareaLength))
                    {
                        writer.WriteBool(true);
                        writer.WriteInt(CommareaInboundLength);
                    }
                    else
                        writer.WriteBool(false);

                    // Commit and backout calls carry no commarea bytes or channel, even when they
                    // are set. The lengths above are still written for them.
                    if ((eciCommarea != null) && ((extendMode != EciExtendMode.EciCommit) && (extendMode != EciExtendMode.EciBackOut)))
                    {
                        if ((CommareaOutboundLength > -1) && (CommareaOutboundLength < CommareaLength))
                            writer.WriteBytes(eciCommarea, 0, CommareaOutboundLength);
                        else
                            writer.WriteBytes(eciCommarea, 0, CommareaLength);
                    }

                    // A disposed channel is not serialized.
                    if (this.HasChannel && ((extendMode != EciExtendMode.EciCommit) && (extendMode != EciExtendMode.EciBackOut)))
                    {
                        writer.WriteBool(true);
                        this.Channel.WriteObject(writer);
                    }
                    else
                        writer.WriteBool(false);

                    break;
            }

            // The timeout, a false flag and a -1 int are written as fixed trailer fields before
            // the correlator.
            writer.WriteShort(this.Timeout);
            writer.WriteBool(false);
            writer.WriteInt(-1);
            writer.WriteInt(Correlator);

            // The trace context is optional. It is written as length-prefixed traceParent followed
            // by adapterId, and -1 marks its absence. An empty string counts as absent.
            if (traceParent != null && traceParent != "")
            {
                // Add the TraceParent value
                writer.WriteInt(traceParent.Length);
                writer.WritePaddedString(traceParent, traceParent.Length);

                // Add the ADAPTER ID value
                writer.WriteInt(adapterId.Length);
                writer.WritePaddedString(adapterId, adapterId.Length);
                Trace.Line(this, 4886, "Traceparent of length={0} adapterId Length ={1} ", traceParent.Length, adapterId.Length);
            }
            else
            {
                writer.WriteInt(-1);
            }

            // The token block is sent only once SetJWTToken has set the token type. It holds the
            // version mask, the token type and the length-prefixed token, and -1 marks its
            // absence.
            if (tokenType == SupportedSecurityTokens.JWT_TOKEN && jwtToken != null)
            {
                // Add the JWT token value
                Trace.Line(this, 4884, "JWT Request with token length={0} Server={1} User={2} Program={3}", jwtToken.Length, ServerName, UserId, Program);
                writer.WriteInt(ProductVersionMask);
                writer.WriteInt((int)tokenType);
                writer.WriteInt(jwtToken.Length);
                writer.WritePaddedString(jwtToken, jwtToken.Length);
            }
            else
            {
                writer.WriteInt(-1);
            }


            if (MirrorTransId != null)
                Trace.Line(this, 4881, "Correlator={0} Server={1} User={2} MirrorTransId={3} Program={4}", Correlator, ServerName, UserId, MirrorTransId, Program);
            else if (TransId != null)
                Trace.Line(this, 4882, "Correlator={0} Server={1} User={2} TransId={3} Program={4}", Correlator, ServerName, UserId, TransId, Program);
            else
                Trace.Line(this, 4883, "Correlator={0} Server={1} User={2} Program={3}", Correlator, ServerName, UserId, Program);

            Trace.Exit(this, 4875, "WriteObject");
        }

        internal override void ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 4876, "ReadObject", new object[] { reader });
            // The reply is parsed in strict field order. An unknown call type skips the whole
            // body, leaving the return codes and commarea from before.
            callType = reader.ReadInt();
            switch (callType)
            {
                case EciSync:
                case EciSyncTpn:
                    this.LuwToken = reader.ReadInt();
                    // This int is read and discarded.
                    reader.ReadInt();
                    eciReturnCode = (EciReturnCode)reader.ReadInt();
                    eciReturnCode2 = (EciReturnCode2)reader.ReadInt();
                    abendCode = reader.ReadString(EciRequest.AbendCodeLength);

                    // CommareaInboundLength defaults to the full reply length. The optional block
                    // replaces it, and the bool read inside that block is discarded.
                    int commLen = reader.ReadInt();
                    CommareaInboundLength = commLen;

                    if (reader.ReadBool())
                    {
                        reader.ReadBool();
                        CommareaInboundLength = reader.ReadInt();
                    }

                    // The reply is rejected if it exceeds 32767 bytes or if the inbound length is
                    // negative or larger than the total. This check runs before allocation, so a
                    // bad length cannot size the buffer or overrun it.
                    if ((commLen > 0) && ((extendMode != EciExtendMode.EciCommit) && (extendMode != EciExtendMode.EciBackOut)))
                    {
                        if ((commLen > 32767) || (CommareaInboundLength < 0) || (CommareaInboundLength > commLen))
                        {
                            System.IO.InvalidDataException e = new System.IO.InvalidDataException(string.Format(CultureInfo.InvariantCulture, "Invalid COMMAREA length in reply: length={0}, inbound length={1}", commLen, CommareaInboundLength));
                            Trace.Exc(this, 4888, e);
                            throw e;
                        }
                        // The buffer is sized to the full length, but only the inbound bytes are
                        // read. For example, with a length of 100 and an inbound length of 40, 40
                        // bytes are read and the last 60 stay zero.
                        eciCommarea = new byte[commLen];
                        reader.ReadBytes(eciCommarea, 0, CommareaInboundLength);
                    }
                    else
                        eciCommarea = null;

                    // A channel flag in the reply makes the reply data be read into the Channel
                    // already assigned to this request.
                    if (reader.ReadBool())
                        this.Channel.ReadObject(reader);
                    break;
            }

            Trace.Line(this, 4878, "Correlator={0}, EciReturnCode={1}, EciReturnCode2={2}, AbendCode={3}", Correlator, this.EciReturnCode, this.EciReturnCode2, AbendCode);
            Trace.Exit(this, 4877, "ReadObject");
        }
    }
}
