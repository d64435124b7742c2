/*
 * Negative codes for JWT failures on an ECI call.
 */
namespace IBM.CTG
{
	public enum EciReturnCode2
	{
		EciErr2JWTInvalid = -40,
		EciErr2JWTExpired = -41,
		EciErr2JWTInvalidAlgorithm = -42
	}
}
