using System;

namespace IBM.CTG
{
    /// <summary>
    /// Supported flow types.
    /// </summary>
    internal enum FlowType
    {
        /// <summary>
        /// This is a request.
        /// </summary>
        Request = 1,

        /// <summary>
        /// This is a response.
        /// </summary>
        Confirm = 2,

        /// <summary>
        /// This is a reply.
        /// </summary>
        Reply = 3,

        /// <summary>
        /// This is an error.
        /// </summary>
        Error = 4,

        /// <summary>
        /// The idea over here is not to have a separate TCP/IP connection to handle the handshake stage.
        /// The handshake is a small and quick operation so it can reuse the same connection that will used to send the request
        /// In a single buffer there can only be data of a single flow type
        /// </summary>
        Handshake = 5,

        /// <summary>
        /// This is an exception - it was thrown in the gateway by the remote request.
        /// </summary>
        Exception = 6,

        /// <summary>
        /// This flow is issued when we want to check the diagnostic information of a connection.
        /// </summary>
        Ping = 7,

        /// <summary>
        /// This is a response to the Ping request.
        /// </summary>
        Pong = 8,

        /// <summary>
        /// This is a confirm/response from a CICS Callback flow - to advise the Java application that the method was called by CICS.
        /// </summary>
        ConfirmCallback = 9,

        /// <summary>
        /// Send a close session request to the gateway.
        /// </summary>
        Close = 10,

        /// <summary>
        /// PAC
        /// </summary>
        RequestAuthorized = 11,
    }
}
