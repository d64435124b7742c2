/*
 * Names gateway result codes: zero is success, one code is marked obsolete, and one error is
 * negative.
 */
using System;

namespace IBM.CTG
{
	public enum GatewayReturnCode
	{
		CtgNoError = 0,
		[Obsolete("No longer used.")]
		CtgErrUnknownRequestType = 61442,
		CtgErrGatewayClosed = 61444,
		CtgErrWorkWasRefused = 61445,
		CtgErrExceptionInGateway = 61446,
		CtgErrGatewayBackLevel = 61450,
		CtgErrInvalidRequestType = 61451,
		CtgErrSystemError = -9
	}
}
