/*
 * Runs service requests with retries and error classification for one account. Subclasses decide,
 * by matching message text, which failures mean unauthorized, throttled, over quota, conflicting
 * and so on. ExecuteRequestSafellyPlus turns that decision into a retry, a repair callback, a
 * typed exception or a default result. WebExceptionEx pulls the HTTP status and response body out
 * of a failure chain so they become part of the matched message. RestoreLongFieldMethod builds a
 * repair callback for an over-long field.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using FT.Logging;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients
{
    public class RequestExecutionManagerSettings
    {
        public int MaxNotesLength { get; set; } = 32768;
    }

    public abstract class RequestExecutionManager
    {
        private readonly IAbstractLogger log;

        protected RequestExecutionManager(string accountDescription, RequestExecutionManagerSettings settings)
        {
            AccountDescription = accountDescription;
            // A null settings object falls back to the defaults.
            Settings = settings ?? new RequestExecutionManagerSettings();
            log = new TraceLogger(GetType().Name + " " + accountDescription);
        }

        public RequestExecutionManagerSettings Settings { get; }

        public string LastExceptionMessage { get; private set; }

        protected string AccountDescription { get; }

        // Runs the request. Unauthorized, conflicting and incompatible requests end in typed exceptions; transient
        // failures (shouldRetry included) are retried up to retryAttempts times, then end in ServiceUnavailableException.
        // The callbacks (shorter body on a size-limit error, new UID on a conflict, no If-Match on an ETag mismatch)
        // are called up to fixAttempts times in all; each returning true repeats the request. Any other failure
        // gives default(T) with LastExceptionMessage set and onFailure called with it.
        public T ExecuteRequestSafellyPlus<T>(Func<T> request, Func<Exception, bool> shouldRetry = null, Func<bool> restoreRequestBody = null,
            string targetDescription = null, string targetId = null, string targetItemBody = null, Action<string> onFailure = null,
            int retryAttempts = 5, int fixAttempts = 3, Func<bool> onConflict = null, Func<bool> onEtagMismatch = null)
        {
            // Cleared per call, so after a success it is null rather than an earlier call's
            // message.
            LastExceptionMessage = null;
            var retries = 0;
            var fixes = 0;
            while (true)
            {
                Exception failure;
                try
                {
                    return request();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                var webEx = WebExceptionEx.From(failure);
                // When an HTTP response exists, ClarifyErrorMessage sees a wrapper whose inner
                // exception carries status and body; a null from it falls back to the joined
                // messages and body.
                var message = ClarifyErrorMessage(webEx != null ? new Exception(failure.Message, webEx) : failure) ?? GetErrorText(failure, webEx);
                LastExceptionMessage = message;

                // Checked first, so authorization failures are never retried or repaired.
                if (IsUnauthorizedAccessToServiceError(message))
                    throw new UnauthorizedAccessToServiceException(message);

                // All three callbacks share one fixes counter, which only advances when the
                // earlier tests pass; a callback returning false falls through to the remaining
                // checks.
                if (IsSizeLimitError(message) && restoreRequestBody != null && fixes++ < fixAttempts && restoreRequestBody())
                    continue;

                if (IsConflictError(message))
                {
                    // An unrepaired conflict always ends here, so it never reaches the retry
                    // logic.
                    if (onConflict != null && fixes++ < fixAttempts && onConflict())
                        continue;
                    throw new ConflictingCalendarEventException(message);
                }

                if (IsEtagMismatchError(message) && onEtagMismatch != null && fixes++ < fixAttempts && onEtagMismatch())
                    continue;

                if (IsIncompatibleError(message))
                    throw new IncompatibleCalendarEventException(message);

                // quota, suspicious-activity and forbidden errors are never retried
                var retryAfterSeconds = 0;
                // retryAfterSeconds stays 0 unless the frequency check actually runs, which
                // happens only when the unavailable and known-error tests both fail.
                var retryable = !(IsStorageQuotaError(message) || IsSuspiciousActivityError(message) || Is403Error(message))
                    && (IsServiceUnavailableError(message) || IsKnownErrorToRetry(message) || IsFrequencyLimitError(message, out retryAfterSeconds)
                        || shouldRetry?.Invoke(failure) == true);
                if (retryable)
                {
                    // With the default of 5 the request runs five times, with pauses of 100, 200,
                    // 300 and 400 ms, and the fifth failure throws. The 500 ms cap only applies
                    // with more attempts, and a throttling hint replaces the pause with its
                    // seconds.
                    if (++retries < retryAttempts)
                    {
                        Thread.Sleep(retryAfterSeconds > 0 ? retryAfterSeconds * 1000 : Math.Min(retries * 100, 500));
                        continue;
                    }
                    throw new ServiceUnavailableException(message, failure);
                }

                // Non-retryable failures are logged and swallowed; the body, when supplied, is
                // logged only at Verbose level.
                log.Warn(string.Format("Request [{0}] failed for {1}: {2}", targetDescription ?? targetId, AccountDescription, message));
                if (targetItemBody != null)
                {
                    log.Debug("Body of the failed request [{0}]: {1}", targetDescription ?? targetId, targetItemBody);
                }
                onFailure?.Invoke(message);
                return default(T);
            }
        }

        // The returned callback puts the field back to its old value, then to ever shorter halves of it, and
        // records the field as missed; it returns false once nothing is left to shorten.
        public Func<bool> RestoreLongFieldMethod(string fieldName, string oldValue, Action<string> restore, MissingDataOptions options, int fieldIndex, string description)
        {
            // Each callback keeps its own value and flag. For an 8-character value it restores 8,
            // then 4, 2, 1 and 0 characters, and the next call returns false; with the default
            // fixAttempts of 3 only the first three calls are made.
            var value = oldValue ?? string.Empty;
            var restored = false;
            return () =>
            {
                if (restored)
                {
                    if (value.Length == 0) return false;
                    value = value.Substring(0, value.Length / 2);
                }

                restored = true;
                log.Info("Field {0} is too long for [{1}]: retrying with {2} characters", fieldName, description, value.Length);
                restore(value);
                // The field index is recorded once even though the callback runs several times;
                // null options skip recording.
                if (options != null && !options.MissedFields.Contains(fieldIndex))
                {
                    options.MissedFields.Add(fieldIndex);
                }
                return true;
            };
        }

        public bool IsServiceUnavailableException(Exception ex)
        {
            // Matches either the typed exception or the unavailable test on the exception's joined
            // messages, without a response body.
            return ex is ServiceUnavailableException || IsServiceUnavailableError(GetErrorText(ex, null));
        }

        public bool IsHttp4XXErrorReceived(Exception ex, out int statusCode)
        {
            // Reports 0 and false when no WebException with an HTTP response is in the chain.
            statusCode = GetHttpStatusCode(ex);
            return statusCode >= 400 && statusCode < 500;
        }

        public bool IsHttp5XXErrorReceived(Exception ex, ref int statusCode)
        {
            var code = GetHttpStatusCode(ex);
            // Unlike the 4XX check, statusCode is left as passed in when the code is outside 500
            // to 599.
            if (code < 500 || code >= 600) return false;
            statusCode = code;
            return true;
        }

        protected virtual string ClarifyErrorMessage(Exception ex)
        {
            // Returning null keeps the default message; overrides can give a clearer text, which
            // is then both matched and reported.
            return null;
        }

        public abstract bool IsUnauthorizedAccessToServiceError(string exceptionMessage);

        public abstract bool IsServiceUnavailableError(string exceptionMessage);

        protected abstract bool IsFrequencyLimitError(string exceptionMessage, out int retryAfterSeconds);

        protected abstract bool IsStorageQuotaError(string exceptionMessage);

        protected abstract bool IsEtagMismatchError(string exceptionMessage);

        protected abstract bool IsSizeLimitError(string exceptionMessage);

        protected abstract bool IsSuspiciousActivityError(string exceptionMessage);

        protected abstract bool IsKnownErrorToRetry(string exceptionMessage);

        protected abstract bool IsIncompatibleError(string exceptionMessage);

        protected abstract bool IsConflictError(string exceptionMessage);

        protected abstract bool Is403Error(string exceptionMessage);

        // the messages of the exception and its inner ones, then the body the service answered with
        private static string GetErrorText(Exception ex, WebExceptionEx webEx)
        {
            // An exception "A" with inner "B" and a response body "C" gives "A B C".
            var text = ex.Message;
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                text += " " + inner.Message;
            }
            return string.IsNullOrEmpty(webEx?.Body) ? text : text + " " + webEx.Body;
        }

        private static int GetHttpStatusCode(Exception ex)
        {
            var response = WebExceptionEx.FindWebException(ex)?.Response as HttpWebResponse;
            return response == null ? 0 : (int)response.StatusCode;
        }
    }

    public class WebExceptionEx : Exception
    {
        /// <summary>
        /// Reading the body to the end and disposing the reader consumes and closes the response
        /// stream, so Body is the only copy of the answer afterwards.
        /// </summary>
        public WebExceptionEx(WebException webException, HttpWebResponse response)
            : base(webException.Message, webException)
        {
            StatusCode = response.StatusCode;
            // a request run again fails with the answer it already read
            var stream = response.GetResponseStream();
            if (stream?.CanRead == true)
            {
                using (var reader = new StreamReader(stream))
                {
                    Body = reader.ReadToEnd();
                }
            }
        }

        public HttpStatusCode StatusCode { get; }

        public string Body { get; }

        // the HTTP failure carried by the exception or one of its inner ones, with the status and body it answered
        internal static WebExceptionEx From(Exception ex)
        {
            var webException = FindWebException(ex);
            var response = webException?.Response as HttpWebResponse;
            // Null when the chain holds no WebException or its response is not HTTP.
            return response == null ? null : new WebExceptionEx(webException, response);
        }

        internal static WebException FindWebException(Exception ex)
        {
            // Walks the inner exceptions from the outermost, returning the first WebException
            // found.
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is WebException webException) return webException;
            }
            return null;
        }
    }
}
