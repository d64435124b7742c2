namespace IBM.CTG
{
    /// <summary>
    /// The return code enumeration contains all the possible return codes for the ESI.
    /// </summary>
    public enum EsiReturnCode
    {
        /// <summary>No error.</summary>
        EsiNoError = (0),
        /// <summary>No Cics.</summary>
        EsiErrNoCics = (-3),
        /// <summary>Cics died.</summary>
        EsiErrCicsDied = (-4),
        /// <summary>No Sessions available.</summary>
        EsiErrNoSessions = (-17),
        /// <summary>Unknown Server.</summary>
        EsiErrUnknownServer = (-22),
        /// <summary>Resource Shortage.</summary>
        EsiErrResourceShortage = (-16),
        /// <summary>Security error.</summary>
        EsiErrSecurityError = (-27),
        /// <summary>Null userid.</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly")]
        EsiErrNullUserid = (-100),
        /// <summary>Null Password.</summary>
        EsiErrNullPassword = (-101),
        /// <summary>Null New Password.</summary>
        EsiErrNullNewPassword = (-102),
        /// <summary>Password expiry management (PEM) is not supported.</summary>
        EsiErrPemNotSupported = (-103),
        /// <summary>Password expiry management (PEM) is not active.</summary>
        EsiErrPemNotActive = (-104),
        /// <summary>Password expired.</summary>
        EsiErrPasswordExpired = (-105),
        /// <summary>Password is invalid.</summary>
        EsiErrPasswordInvalid = (-106),
        /// <summary>Password is rejected.</summary>
        EsiErrPasswordRejected = (-107),
        /// <summary>Userid is invalid.</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly")]
        EsiErrUseridInvalid = (-108)
    }
}
