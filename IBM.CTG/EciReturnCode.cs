/*
 * Names the result codes of an ECI call; zero means success and each failure has its own negative
 * value, with gaps between some numbers.
 */
namespace IBM.CTG
{
	public enum EciReturnCode
	{
		EciNoError = 0,
		EciErrInvalidDataLength = -1,
		EciErrInvalidExtendMode = -2,
		EciErrNoCics = -3,
		EciErrCicsDied = -4,
		EciErrRequestTimeout = -5,
		EciErrResponseTimeout = -6,
		EciErrTransactionAbend = -7,
		EciErrLuwToken = -8,
		EciErrInvalidCallType = -14,
		EciErrResourceShortage = -16,
		EciErrNoSessions = -17,
		EciErrUnknownServer = -22,
		EciErrSecurityError = -27,
		EciErrMaxSystems = -28,
		EciErrMaxSessions = -29,
		EciErrRolledBack = -30
	}
	
}
