/*
 * Adapts a request execution manager to DAV servers: it classifies error messages by substring
 * checks and turns one kind of 403 response into a token-expired exception. ClarifyErrorMessage
 * reads the inner WebExceptionEx, and only when its status is Forbidden does it parse the body
 * with IsTokenGoneException. Each other override looks only at the message text, and several of
 * them return a fixed false.
 */
using OBNELIX.Clients.CalDav.Exceptions;
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public class DavRequestExecutionManager : RequestExecutionManager
	{
		public DavRequestExecutionManager(string accountDescription, RequestExecutionManagerSettings remSettings)
			: base(accountDescription, remSettings)
		{
		}

		/// <summary>
		/// Returns true only when the body is XML whose root is a DAV: error element holding a DAV:
		/// valid-sync-token child. Bodies that are not XML, or are empty, make Parse throw, which
		/// is caught and reported as false.
		/// </summary>
		private bool IsTokenGoneException(string response)
		{
			try
			{
				var xDoc = XDocument.Parse(response);
				XNamespace xnsDav = "DAV:";
				var root = xDoc?.Element(xnsDav.GetName("error"));
				XElement child = root?.Element(xnsDav.GetName("valid-sync-token"));
				return child != null;//<d:error xmlns:d="DAV:" xmlns:cs="http://calendarserver.org/ns/"><d:valid-sync-token/></d:error>
			}
			catch (Exception)
			{
				return false;
			}
		}

		protected override string ClarifyErrorMessage(Exception ex)
		{
			var knownEx = ex.InnerException as WebExceptionEx;
			// A null inner exception, an exception of another type and a status other than 403 all
			// return null here, because the null-conditional comparison then yields a value other
			// than Forbidden.
			if (knownEx?.StatusCode != HttpStatusCode.Forbidden)
				return null;

			if (IsTokenGoneException(knownEx.Body))
				throw new TokenExpiredException(AccountDescription);

			return null;
		}

		public override bool IsUnauthorizedAccessToServiceError(string exceptionMessage)
		{
			return exceptionMessage.Contains(@"(401) Unauthorized");
		}

		public override bool IsServiceUnavailableError(string exceptionMessage)
		{
			// Both the 503 and the 500 wordings count as the service being unavailable.
			return
				exceptionMessage.Contains(@"(503) Server Unavailable") ||
				exceptionMessage.Contains(@"Service Unavailable") ||
				exceptionMessage.Contains(@"(500) Internal Server Error") ||
				exceptionMessage.Contains(@"Server Error");
		}

		protected override bool IsFrequencyLimitError(string exceptionMessage, out int retryAfterSeconds)
		{
			// -1 means there is no retry delay, since this method never reports a frequency limit.
			retryAfterSeconds = -1;
			return false;
		}

		protected override bool IsStorageQuotaError(string exceptionMessage)
		{
			return false;
		}

		protected override bool IsEtagMismatchError(string exceptionMessage)
		{
			return false;
		}

		protected override bool IsSizeLimitError(string exceptionMessage)
		{
			return exceptionMessage.Contains(@"max-resource-size") || exceptionMessage.Contains(@"length exceeded");
		}

		protected override bool IsSuspiciousActivityError(string exceptionMessage)
		{
			return false;
		}

		protected override bool IsKnownErrorToRetry(string exceptionMessage)
		{
			return false;
		}

		protected override bool IsIncompatibleError(string exceptionMessage)
		{
			return
				exceptionMessage?.Contains(@"Invalid sequence value") == true ||
				exceptionMessage?.Contains(@"Precondition Failed") == true;
		}

		protected override bool IsConflictError(string exceptionMessage)
		{
			// Matches the digits 409 anywhere in the message, not only where they appear as a
			// status code.
			return exceptionMessage?.Contains(@"409") == true;
		}

		protected override bool Is403Error(string exceptionMessage)
		{
			return exceptionMessage?.Contains(@"403") == true;
		}
	}
}
