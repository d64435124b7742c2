using System;

namespace IBM.CTG
{
    /// <summary>
    /// This class represents a request, to the CICS Transaction Gateway to verify the password of a specified user,
    /// on a certain CICS server, using ESI.
    /// </summary>
    public class EsiVerifyRequest : GatewayRequest
    {
        /// <summary>
        /// The call type stays 0 unless a subclass changes it, because the constructor never sets
        /// it.
        /// </summary>
        internal const int EsiVerifyPassword = 0;
        internal const int PasswordLengthMultiple = 16;
        /// <summary>
        /// The user id is padded to 10 characters and the server name to 8. Both lengths differ
        /// from those ECI uses.
        /// </summary>
        private const int UsernameLength = 10;
        private const int ServerNameLength = 8;
        internal int callType;
        internal MaskSection[] passwordMasks;
        private DateTime? lastVerified;
        private DateTime? lastAccessed;
        private DateTime? passwordExpires;
        private bool? passwordExpiresSet;
        private int? invalidCount;
        private EsiReturnCode esiReturnCode;

        /// <summary>
        /// Constructs a new instance of the <see cref="EsiVerifyRequest" /> class, with the required parameters.
        /// </summary>
        /// <param name="userId">The identifier for the user whose password is to be verified.</param>
        /// <param name="password">The password for the specified identifier.</param>
        /// <param name="serverName">The identifier of the CICS server for which the ESI password is to be verified.</param>
        public EsiVerifyRequest(string userId, string password, string serverName) : base("ESI")
        {
            Trace.Entry(this, 6656, "EsiVerifyRequest", new object[] { userId, "********", serverName });
            this.UserId = userId;
            this.Password = password;
            this.ServerName = serverName;
            passwordMasks = new MaskSection[1];
            Trace.Exit(this, 6657, "EsiVerifyRequest");
        }

        /// <summary>
        /// Gets or sets the identifier of the CICS server for this ESI request.
        /// </summary>
        public String ServerName { get; set; }

        /// <summary>
        /// Gets or sets the user identifier for this request.
        /// </summary>
        public String UserId { get; set; }

        /// <summary>
        /// Gets or sets the password, to authenticate the user against the CICS server, for this request.
        /// </summary>
        public String Password { get; set; }

        /// <summary>
        /// Gets the date the password was verified. This value is only returned if the ESI request returns with a code of <see cref="EsiReturnCode.EsiNoError"/>.
        /// </summary>
        public DateTime? LastVerified
        {
            get { return lastVerified; }
        }

        /// <summary>
        /// Gets the date the password was last accessed for a signon request. This value is only returned if the ESI request returns with a code of <see cref="EsiReturnCode.EsiNoError"/>.
        /// </summary>
        public DateTime? LastAccessed
        {
            get { return lastAccessed; }
        }

        /// <summary>
        /// Gets the date the password expires. This value is only returned if the ESI request returns with a
        /// code of <see cref="EsiReturnCode.EsiNoError"/>.
        /// If there is no expiration date, for the password then this value will be <see cref="DateTime.MinValue"/> and <see cref="EsiVerifyRequest.PasswordExpiresSet" /> will be false.
        /// This method of determining if the password has an expiry date, needs to be checked agains <see cref="EsiVerifyRequest.PasswordExpiresSet" />.
        /// </summary>
        public DateTime? PasswordExpires
        {
            get { return passwordExpires; }
        }

        /// <summary>
        /// Gets whether the password expires. This value is only returned if the ESI request returns with a
        /// code of <see cref="EsiReturnCode.EsiNoError"/>.
        /// This method of determining if the password has an expiry date, needs to be checked with this property.
        /// </summary>
        public bool? PasswordExpiresSet
        {
            get { return passwordExpiresSet; }
        }

        /// <summary>
        /// Gets the invalid count of the ESI request. This value is only returned if the ESI request returns with a code of <see cref="EsiReturnCode.EsiNoError"/>.
        /// </summary>
        public int? InvalidCount
        {
            get { return invalidCount; }
        }

        /// <summary>
        /// Gets the return code of the ESI request.
        /// </summary>
        public EsiReturnCode EsiReturnCode
        {
            get
            {
                return esiReturnCode;
            }
        }

        /// <summary>
        /// Gets the general ESI return code used for display and serialization.
        /// The value will be one of the values specified in the
        /// <see cref="EsiReturnCode"/> or <see cref="GatewayReturnCode"/> enumerations.
        /// </summary>
        /// <value>The ESI or Gateway return code.</value>
        public override int ReturnCode
        {
            get
            {
                if (this.EsiReturnCode != 0)
                    return (int)this.EsiReturnCode;
                return (int)this.GatewayReturnCode;
            }
        }

        /// <summary>
        /// Gets a String representation of the ESI return code.
        /// The value will be one of the values specified in the
        /// <see cref="EsiReturnCode"/> or <see cref="GatewayReturnCode"/> enumerations.
        /// </summary>
        /// <value>The ESI or Gateway return code.</value>
        public override string ReturnCodeString
        {
            get
            {
                if (this.EsiReturnCode != 0)
                    return this.EsiReturnCode.ToString();
                return this.GatewayReturnCode.ToString();
            }
        }

        internal override MaskSection[] PasswordMasks
        {
            get
            {
                return passwordMasks;
            }
        }

        internal override void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 6660, "WriteObject", new object[] { writer });
            writer.WriteInt(callType);
            writer.WritePaddedString(UserId, UsernameLength);
            // The returned section is stored in slot 0 for PasswordMasks.
            passwordMasks[0] = writer.WritePassword(Password);
            writer.WritePaddedString(ServerName, ServerNameLength);
            Trace.Exit(this, 6661, "WriteObject");
        }

        internal override void ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 6662, "ReadObject", new object[] { reader });
            esiReturnCode = (EsiReturnCode)(reader.ReadInt());
            // Any non-zero return code clears every detail field to null, so stale values from an
            // earlier reply cannot remain.
            if (esiReturnCode != 0)
            {
                lastVerified = null;
                passwordExpires = null;
                passwordExpiresSet = null;
                lastAccessed = null;
                invalidCount = null;
            }
            else
            {
                // The timestamps must be read in the order last verified, expiry, last accessed,
                // followed by the invalid count, because that is the reply layout.
                lastVerified = ReadDateTime(reader, false);
                // Expiry is assumed set before it is read. ReadDateTime turns it to false when the
                // expiry year is 0.
                passwordExpiresSet = true;
                passwordExpires = ReadDateTime(reader, true);
                lastAccessed = ReadDateTime(reader, false);
                invalidCount = reader.ReadInt();
            }
            Trace.Exit(this, 6663, "ReadObject");
        }

        private DateTime ReadDateTime(JavaStreamReader reader, bool isPasswordExpires)
        {
            Trace.Entry(this, 6664, "ReadDateTime", new object[] { reader, isPasswordExpires });
            int year = reader.ReadInt();
            int month = reader.ReadInt();
            int day = reader.ReadInt();
            int hour = reader.ReadInt();
            int minute = reader.ReadInt();
            int second = reader.ReadInt();
            int hundredths = reader.ReadInt();
            Trace.Line(this, 6666, "Timestamp data read, Year: {0}, Month: {1}, Day: {2}, Hour: {3}, Minute: {4}, Second: {5}, Hundreth: {6}", new object[] { year, month, day, hour, minute, second, hundredths });
            DateTime result;
            // A year of 0 is treated as "no expiry" only for the expiry timestamp. For the other
            // timestamps, the DateTime constructor throws on year 0.
            if (isPasswordExpires && year == 0)
            {
                result = DateTime.MinValue;
                passwordExpiresSet = false;
            }
            else
            {
                // The month is zero-based on the stream and hundredths are converted to
                // milliseconds. For example, month 0 with hundredths 45 becomes January with 450 ms.
                result = new DateTime(year, month + 1, day, hour, minute, second, hundredths * 10);
            }
            Trace.Exit(this, 6665, "ReadDateTime", result);
            return result;
        }
    }
}
