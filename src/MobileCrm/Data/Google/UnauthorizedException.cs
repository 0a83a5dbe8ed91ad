using System;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// Google refused the account's tokens (revoked or expired sign-in): the user has to sign in again.
	/// </summary>
	public class UnauthorizedException : Exception
	{
		public UnauthorizedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
