/*
 * Names ESI result codes: zero is success, several negatives reuse the matching ECI numbers, and
 * -100 to -108 cover user ID and password failures.
 */
namespace IBM.CTG
{
	public enum EsiReturnCode
	{
		EsiNoError = 0,
		EsiErrNoCics = -3,
		EsiErrCicsDied = -4,
		EsiErrNoSessions = -17,
		EsiErrUnknownServer = -22,
		EsiErrResourceShortage = -16,
		EsiErrSecurityError = -27,
		EsiErrNullUserid = -100,
		EsiErrNullPassword = -101,
		EsiErrNullNewPassword = -102,
		EsiErrPemNotSupported = -103,
		EsiErrPemNotActive = -104,
		EsiErrPasswordExpired = -105,
		EsiErrPasswordInvalid = -106,
		EsiErrPasswordRejected = -107,
		EsiErrUseridInvalid = -108
	}
}
