using System;

namespace IBM.CTG
{
    /// <summary>
    /// Gateway return codes.
    /// </summary>
    public enum GatewayReturnCode
    {
        /// <summary>No Error.</summary>
        CtgNoError = 0x0000,

        /// <summary>Unknown Request Type.</summary>
        [Obsolete("No longer used.")]
        CtgErrUnknownRequestType = 0xF002,

        /// <summary>Gateway Closed.</summary>
        CtgErrGatewayClosed = 0xF004,

        /// <summary>Work was refused.</summary>
        CtgErrWorkWasRefused = 0xF005,

        /// <summary>An exception was thrown.</summary>
        CtgErrExceptionInGateway = 0xF006,

        /// <summary>The gateway is a back level.</summary>
        CtgErrGatewayBackLevel = 0xF00A,

        /// <summary>Invalid Request Type.</summary>
        CtgErrInvalidRequestType = 0xF00B,

        /// <summary>System Error.</summary>
        CtgErrSystemError = -9
    }
}
