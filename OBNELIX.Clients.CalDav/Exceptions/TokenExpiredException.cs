/*
 * Exception whose message names the account description it is given.
 */
using System;

namespace OBNELIX.Clients.CalDav.Exceptions
{
	public class TokenExpiredException : Exception
	{
		public TokenExpiredException(string accountDescription)
			: base(string.Format("Sync token expired for {0}", accountDescription))
		{
		}
	}
}
