/*
 * Connects to a CalDAV server and finds the calendar collection it will work against. Logon tries
 * each base URL that the connection's provider gives for the folder type, in order, and stops at
 * the first one for which CompleteUrl succeeds. CompleteUrl runs two Depth-0 PROPFIND requests,
 * first for the current user principal and then for its calendar home set, then calls GetOptions.
 * GetOptions sends OPTIONS to check the server and to record which methods it allows. Every
 * attempt rewrites the same DavUrl instance, so after a failed logon it may hold values from the
 * last attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using OBNELIX.Clients.CalDav.Data;
using OBNELIX.Clients.CalDav.Helpers;
using OBNELIX.Clients.CalDav.Interface;
using OBNELIX.Clients.CalDav.Helpers.Common;
using OBNELIX.Model.SyncItems;
using FT.Logging;

namespace OBNELIX.Clients.CalDav
{
    public class DavServer : IServer, IServerInfo
    {

        /// <summary>
        /// Cached OPTIONS result, filled by CompleteUrl on a successful logon or later by the
        /// Options getter.
        /// </summary>
        private CalDavServerOptions options;
        private readonly IAbstractLogger log;
        private FolderType type;

        /// <summary>
        /// Base URL of the most recent logon attempt; exposed as UniqueMailboxId.
        /// </summary>
        private string UrlToSave;

        public DavServer(IConnection connection, IAbstractLogger logger, RequestExecutionManager requestExecutionManager, FolderType itemType)
        {
            this.Connection = connection;
            this.log = logger;
            this.type = itemType;
            // Every HTTP request this class makes goes through this Requests instance.
            this.Requests = new Requests(connection, requestExecutionManager, logger);
        }

        public OBNELIX.Clients.CalDav.Data.ServerType ServerType { get; set; }

        public IConnection Connection { get; }

        public Requests Requests { get; }

        /// <summary>
        /// Shared, mutable URL state: Logon resets BaseUrl and WorkingUrl for each attempt, and
        /// CompleteUrl then fills in the principal and the root collection.
        /// </summary>
        private DavUrl calDavUrl = new DavUrl();

        public DavUrl Url
        {
            get { return calDavUrl; }
        }

        public CalDavServerOptions Options
        {
            get
            {
                // Loads the options on first use when logon has not already cached them; this
                // sends an OPTIONS request to the current working URL.
                if (options == null)
                {
                    lock (this)
                        options = GetOptions();
                }
                return options;
            }
        }

        public string UniqueMailboxId => UrlToSave;

        /// <summary>
        /// One Setting per allowed HTTP method, each tagged "supports"; reading it can trigger the
        /// OPTIONS request through Options.
        /// </summary>
        public List<Setting> Settings { get { return Options.Options.Select(x => new Setting(x, "supports")).ToList(); } }

        public void Logon()
        {
            // Returns the failure instead of throwing it, so the loop below can move on to the
            // next base URL.
            Func<CalDavBaseUrl, Exception> logonAttemptFunc = baseUrl =>
            {
                Exception exception = null;
                try
                {
                    this.UrlToSave = baseUrl.BaseUrl;
                    calDavUrl.BaseUrl = baseUrl.BaseUrl;
                    calDavUrl.WorkingUrl = new Uri(baseUrl.BaseUrl);
                    this.CompleteUrl();
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                return exception;
            };

            var exceptions = new List<Exception>();
            // Base URLs are tried in the order the provider gives them; the first one that
            // succeeds ends the loop.
            var baseUrlsEnumerator = this.Connection.ConnectionResources.BaseUrlProvider.GetBaseUrlsByType(this.type).GetEnumerator();
            baseUrlsEnumerator.MoveNext();

            var lastException = logonAttemptFunc(baseUrlsEnumerator.Current);
            while (lastException != null)
            {
                exceptions.Add(lastException);
                this.log.Debug($"Logon failed for url: {baseUrlsEnumerator.Current.BaseUrl} / {baseUrlsEnumerator.Current.ExtractUserPrincipalFirst}, with error: {lastException.Message}");
                if (!baseUrlsEnumerator.MoveNext())
                    break;

                lastException = logonAttemptFunc(baseUrlsEnumerator.Current);
            }

            // Still non-null only when every base URL has failed.
            if (lastException != null)
            {
                // Picks the most important failure by rank: two-step-enabled 1, two-step-required
                // 2, service unavailable 3. Example: if the attempts threw service-unavailable and
                // then two-step-enabled, the second is thrown. OrderBy is stable, so among equal
                // ranks the earliest attempt wins.
                var specialExceptions = exceptions.Where(x => x is UnauthorizedTwoStepVerificationEnabledException || x is TwoStepVerificationMustBeEnabledException || x is ServiceUnavailableException).OrderBy(x =>
                {
                    if (x is UnauthorizedTwoStepVerificationEnabledException)
                        return 1;
                    if (x is TwoStepVerificationMustBeEnabledException)
                        return 2;
                    return 3;
                });
                if (specialExceptions.Any())
                {
                    this.log.Debug("Logon encountered multiple rethrowable errors. Will rethrow most important one.");
                    throw specialExceptions.First();
                }

                // With no ranked failure, the first attempt's exception is rethrown.
                throw exceptions.First();
            }

            this.log.Debug($"Logon succeded for {this.Connection.ConnectionResources.UserName} with {calDavUrl.BaseUrl}");
        }

        private void CompleteUrl()
        {
            try
            {
                XName name = Common.Dav.GetName("current-user-principal");
                // For URLs with this host marker, "caldav/" is removed before discovery and added
                // back to BaseUrl at the end.
                if (this.Url.WorkingUrl.ToString().Contains("zoho") && this.Url.WorkingUrl.ToString().Contains("caldav/"))
                {
                    this.Url.WorkingUrl = new Uri(this.Url.WorkingUrl.ToString().Replace("caldav/", ""));
                }
                // Depth 0 limits the PROPFIND to the working URL itself, asking only for
                // current-user-principal.
                XDocument xDocument =
                      XDocument.Parse(
                        Requests.Request(this.Url.WorkingUrl, DavMethods.PROPFIND,
                                               new XDocument(
                                                   new XElement(Common.Dav.GetName("propfind"),
                                                                new XElement(Common.Dav.GetName("prop"), new XElement(name)))),
                                               new Dictionary<string, object> { { "Depth", 0 } }).ResponseValue);
                // Stays at the working URL when the response has no principal href.
                var uri = this.Url.WorkingUrl;
                foreach (XNode descendant in xDocument.Descendants(name))
                {
                    // Only href elements whose direct parent is the principal element count; if
                    // there are several, the last one wins. A relative href is resolved against
                    // the working URL.
                    foreach (XElement element in xDocument.Descendants(Common.Dav.GetName("href")))
                    {
                        if (element.Parent == descendant)
                        {
                            uri = new Uri(this.Url.WorkingUrl, element.Value);
                            // Last path segment with at least 10 characters, e.g.
                            // "/p/abcdefghijk/" gives "abcdefghijk". If no segment qualifies, Last
                            // throws, and the catch below wraps that exception.
                            calDavUrl.UserPrincipal = element.Value.Split('/').Last(x => !string.IsNullOrEmpty(x) && x.Length >= 10);
                        }
                    }
                }
                name = Common.CalDav.GetName("calendar-home-set");
                xDocument =
                    XDocument.Parse(
                        Requests.Request(uri, DavMethods.PROPFIND,
                                               new XDocument(
                                                   new XElement(Common.Dav.GetName("propfind"),
                                                                new XElement(Common.Dav.GetName("prop"), new XElement(name)))),
                                               new Dictionary<string, object> { { "Depth", 0 } }).ResponseValue);
                // href values under calendar-home-set; First throws when there are none.
                var xElements = xDocument.Descendants(name).SelectMany(x => x.Descendants(Common.Dav.GetName("href")));
                // Last non-empty path segment, e.g. "/calendars/user1/" gives "user1".
                calDavUrl.RootCollectionID = xElements.First().Value.Split('/').Last(x => !string.IsNullOrEmpty(x));

                // From here on, requests go to the calendar home collection.
                calDavUrl.WorkingUrl = new Uri(this.Url.WorkingUrl, xElements.First().Value);

                if (calDavUrl.BaseUrl.Contains("zoho"))
                {
                    calDavUrl.BaseUrl = calDavUrl.BaseUrl + "caldav/";
                }
                else if (calDavUrl.RootCollectionID.Equals(calDavUrl.UserPrincipal))
                    calDavUrl.BaseUrl = calDavUrl.WorkingUrl.ToString().Replace(calDavUrl.UserPrincipal + "/", "") ?? "";

                // Queried against the new working URL; it also checks that the server really
                // supports CalDAV.
                this.options = this.GetOptions();
            }
            catch (UnauthorizedAccessToServiceException)
            {
                // An authentication demand, such as the WWW-Authenticate check in GetOptions, is
                // reported as two-step verification being required.
                throw new TwoStepVerificationMustBeEnabledException();
            }
            catch (Exception ex)
            {
                // Failures are sorted in this order: service unavailable, then HTTP 4xx, then 5xx,
                // then a generic wrapper. Each keeps the original exception as its inner
                // exception.
                if (Requests.RequestExecutionManager.IsServiceUnavailableException(ex))
                {
                    throw new ServiceUnavailableException($"Service Unavailable for {this.Connection.ConnectionResources.UserName}", ex);
                }
                int statusCode;
                if (Requests.RequestExecutionManager.IsHttp4XXErrorReceived(ex, out statusCode))
                {
                    throw new HTTP4XXErrorCodeException(statusCode, $"Received {statusCode} http error code for: {this.Connection.ConnectionResources.UserName}", ex);
                }
                if (Requests.RequestExecutionManager.IsHttp5XXErrorReceived(ex, ref statusCode))
                {
                    throw new HTTP5XXErrorCodeException(statusCode, $"Received {statusCode} http error code for:{this.Connection.ConnectionResources.UserName}", ex);
                }
                throw new Exception($"Logon failed in CompleteUrl() for {this.Connection.ConnectionResources.UserName}.", ex);
            }
        }

        private CalDavServerOptions GetOptions()
        {
            StatusValueHeaderResponse headerResponse = Requests.Request(this.Url.WorkingUrl, DavMethods.OPTIONS);

            // The server asking for authentication is taken to mean that logon did not
            // authenticate.
            if (headerResponse.Headers["WWW-Authenticate"] != null)
                throw new UnauthorizedAccessToServiceException("Authentication is required");

            string dav = headerResponse.Headers["DAV"];
            // The DAV header must advertise calendar-access; otherwise the server is rejected.
            if (dav == null || !dav.Contains("calendar-access"))
                throw new Exception("This does not appear to be a valid CalDav server");

            CalDavServerOptions davOptions = new CalDavServerOptions();
            // Allow is split on commas, trimmed and upper-cased into a case-insensitive set, e.g.
            // "GET, put" gives {GET, PUT}. With no Allow header, the set holds a single empty
            // string.
            davOptions.Options = new HashSet<string>((from opt in (headerResponse.Headers["Allow"] ?? string.Empty).ToUpper().Split(',') select opt.Trim()).Distinct(), StringComparer.OrdinalIgnoreCase);
            return davOptions;
        }




    }
}
