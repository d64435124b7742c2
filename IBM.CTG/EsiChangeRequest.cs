using System;

namespace IBM.CTG
{
    /// <summary>
    /// This class represents a request, to the CICS Transaction Gateway to change a user password on the CICS server system, using ESI.
    /// </summary>
    public class EsiChangeRequest : EsiVerifyRequest
    {
        /// <summary>
        /// Call type 1 selects a password change, while the base class uses 0 for verify.
        /// </summary>
        internal const int EsiChangePassword = 1;

        /// <summary>
        /// Constructs a new instance of the <see cref="EsiChangeRequest"/> class, with the specified username, current password, new password,
        /// and CICS server to change the password on.
        /// </summary>
        /// <param name="userId">The identifier for the user whose password is to be changed.</param>
        /// <param name="currentPassword">The current password for the specified identifier.</param>
        /// <param name="newPassword">The new password for the specified identifier.</param>
        /// <param name="serverName">The identifier of the CICS server which is to be changed.</param>
        public EsiChangeRequest(string userId, string currentPassword, string newPassword, string serverName) : base(userId, currentPassword, serverName)
        {
            Trace.Entry(this, 6912, "EsiChangeRequest", new Object[] { userId, "********", "********", serverName });
            NewPassword = newPassword;
            callType = EsiChangePassword;
            // Two slots are needed, one for the current password and one for the new password.
            // This replaces the single slot the base constructor made.
            passwordMasks = new MaskSection[2];
            Trace.Exit(this, 6913, "EsiChangeRequest");
        }

        /// <summary>
        /// Gets or sets the new password, to authenticate the user against the CICS server, for this request.
        /// </summary>
        public String NewPassword { get; set; }

        internal override void WriteObject(JavaStreamWriter writer)
        {
            // The base fields are written first, so the new password follows the server name on
            // the stream.
            base.WriteObject(writer);
            Trace.Entry(this, 6914, "WriteObject", new object[] { writer });
            // Slot 1 holds the new password's section, and slot 0 is filled by the base write.
            passwordMasks[1] = writer.WritePassword(NewPassword);
            Trace.Exit(this, 6915, "WriteObject");
        }
    }
}
