/*
 * Holds the library's exception texts as constant format strings and turns gateway return codes
 * into readable texts. Callers fill the constants' placeholders through string.Format.
 * GetRCMessage switches on the code to pick a fixed text and formats only its fallback.
 */
using System;
using System.Globalization;

namespace IBM.CTG
{
	/// <summary>
	/// The texts of the exceptions that the library raises. Each {n} is filled by the caller's
	/// string.Format arguments.
	/// </summary>
	internal static class Messages
	{
		internal const string ArgumentOutOfRange_Range = "{0} must be from {1} to {2}.";
		internal const string ArgumentOutOfRange_BadValue = "{0} may not have the value {1}.";
		internal const string ArgumentOutOfRange_Ccsid = "The CCSID must be greater than 0.";
		internal const string ArgumentOutOfRange_GetCommareaData = "The array of {0} bytes is too small for the COMMAREA.";
		/// <summary>
		/// The 32767-byte limit is written into the text itself rather than passed as an argument,
		/// so a change to that limit needs this text changed as well.
		/// </summary>
		internal const string ArgumentOutOfRange_SetCommareaData = "The COMMAREA may not be longer than 32767 bytes.";
		internal const string ArgumentOutOfRange_SetJWTToken = "The JSON Web Token may not be longer than {0} characters.";
		/// <summary>
		/// The limit of 8 characters is likewise fixed in the text; only the name of the setting
		/// comes from {0}.
		/// </summary>
		internal const string ClientConfiguration_ApplidTooLong = "{0} may not be longer than 8 characters.";
		internal const string ConnectionPool_Closed = "The connection pool has been closed.";
		internal const string ConnectionPool_timedout = "No connection became available in the pool before the timeout.";
		internal const string ContainerExists_ContainerAlreadyInChannel = "The channel already holds a container named {0}.";
		internal const string ContainerNotFound_ContainerNotInChannel = "The channel holds no container named {0}.";
		internal const string ContainerType_InvalidOperation = "{0} is not valid for a container of type {1}.";
		internal const string CTG_ERR_GATEWAY_CLOSED = "The connection to the gateway has been closed by the gateway.";
		internal const string CTG_ERR_GATEWAY_EXCEPTION = "The gateway raised an exception: {0}";
		internal const string HandshakeFlowFailed = "The handshake with the gateway failed: {0}";
		internal const string InvalidName_Channel = "{0} is not a valid channel name.";
		internal const string InvalidName_Container = "{0} is not a valid container name.";
		internal const string NotSupported_CCSID = "CCSID {0} is not supported.";
		internal const string ObjectDisposed_ConnectionClosed = "The connection has been closed.";

		/// <summary>
		/// Returns the text for a gateway return code, or its number for a code that has none.
		/// </summary>
		internal static string GetRCMessage(GatewayReturnCode rc)
		{
			// Only eight codes have a text of their own, and every case returns, so no branch
			// falls through.
			switch (rc)
			{
				case GatewayReturnCode.CtgNoError:
					return "The request completed without error.";
				case GatewayReturnCode.CtgErrUnknownRequestType:
					return "The gateway did not recognise the request type.";
				case GatewayReturnCode.CtgErrGatewayClosed:
					return "The connection to the gateway has been closed.";
				case GatewayReturnCode.CtgErrWorkWasRefused:
					return "The gateway refused the work.";
				case GatewayReturnCode.CtgErrExceptionInGateway:
					return "An exception occurred in the gateway.";
				case GatewayReturnCode.CtgErrGatewayBackLevel:
					return "The gateway is at a level that does not support this request.";
				case GatewayReturnCode.CtgErrInvalidRequestType:
					return "The gateway does not support the request type.";
				case GatewayReturnCode.CtgErrSystemError:
					return "A system error occurred.";
				// Any code without a case reaches this branch, including a number that names no
				// enum member; the cast to int prints the number rather than a member name, so an
				// unlisted code of value 99 reads "Gateway return code 99."
				default:
					return string.Format(CultureInfo.CurrentCulture, "Gateway return code {0}.", (int)rc);
			}
		}
	}
}
