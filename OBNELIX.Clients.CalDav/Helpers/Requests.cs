/*
 * Builds, sends and reads WebDAV and CalDAV requests on HttpWebRequest, passing each through the
 * shared IConnection for authorization. The Request overloads turn an XML or string body into a
 * callback that writes the request stream, and return status, text and headers. FormatHeaders
 * picks the headers that FormatWebRequest applies before writing the body, so a formatted request
 * needs only GetResponse. ExecuteWebRequest and GetWebResponseXml hand such requests to the
 * RequestExecutionManager and build a fresh request for each attempt, because an HttpWebRequest
 * cannot be sent twice.
 */
using System;
using System.IO;
using OBNELIX.Clients.CalDav.Data;
using System.Net;
using System.Text;
using System.Xml;
using OBNELIX.Clients.CalDav.Interface;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FT.Common;
using FT.Logging;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.CalDav.Helpers
{
    public class Requests
    {
        IConnection connection;
        IAbstractLogger log;
        RequestExecutionManager requestExecutionManager;

        public Requests(IConnection connection, RequestExecutionManager requestExecutionManager, IAbstractLogger log)
        {
            this.connection = connection;
            this.requestExecutionManager = requestExecutionManager;
            this.log = log;
        }

        internal RequestExecutionManager RequestExecutionManager
        {
            get { return requestExecutionManager; }
        }

        public StatusValueHeaderResponse Request(Uri url, DavMethods method, XDocument content, Dictionary<string, object> headers = null)
        {
            return this.Request(url, method, content.Root, headers);
        }
        /// <summary>
        /// The element is serialized inside the callback, once the request stream is open;
        /// StreamWriter writes UTF-8 without a byte order mark, and disposing it closes the stream.
        /// </summary>
        public StatusValueHeaderResponse Request(Uri url, DavMethods method, XElement content, Dictionary<string, object> headers = null)
        {
            return this.Request(url, method, (req, str) =>
            {
                req.ContentType = "text/xml";

                using (var writer = new StreamWriter(str))
                {
                    writer.Write(content.ToString());
                }
            }, headers);
        }
        public StatusValueHeaderResponse Request(Uri url, DavMethods method, string contentType, 
            string content, Dictionary<string, object> headers = null)
        {
            return this.Request(url, method, (req, str) =>
            {
                req.ContentType = contentType;

                using (var writer = new StreamWriter(str))
                {
                    writer.Write(content);
                }
            }, headers);
        }
        /// <summary>
        /// Creates and authorizes the request, sets the verb, applies the extra headers, lets the
        /// callback write the body, then reads the whole response as text. A null callback opens no
        /// request stream.
        /// </summary>
        public StatusValueHeaderResponse Request(Uri url, DavMethods method = DavMethods.GET, Action<HttpWebRequest, Stream> content = null, Dictionary<string, object> headers = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            request = (HttpWebRequest)this.connection.Authorize(request);
            request.Method = method.ToString();
            // This is a process-wide ServicePointManager flag, so this and every later request
            // sends its body without waiting for a 100 Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            if (headers != null)
            {
                foreach (var pair in headers)
                {
                    var value = Convert.ToString(pair.Value);
                    // User-Agent is a restricted header on HttpWebRequest: setting it through the
                    // Headers indexer throws ArgumentException, so it goes through the UserAgent
                    // property.
                    if (pair.Key.Is("User-Agent"))
                    {
                        request.UserAgent = value;
                    }
                    else
                    {
                        request.Headers[pair.Key] = value;
                    }
                }
            }

            this.connection.Authorize(request);

            if (content != null)
            {
                using (var reqStream = request.GetRequestStream())
                {
                    content(request, reqStream);
                }
            }

            // The GetResponse helper returns 4xx and 5xx answers as responses, so callers must
            // check StatusCode. Only failures with no response at all, such as a refused
            // connection, throw.
            using (var response = GetResponse(request))
            using (var respStream = response.GetResponseStream())
            using (var reader = new StreamReader(respStream))
            {
                var responseText = reader.ReadToEnd();

                return new StatusValueHeaderResponse()
                {
                    StatusCode = response.StatusCode,
                    ResponseValue = responseText,
                    Headers = response.Headers
                };
            }
        }
        
        /// <summary>
        /// The caller owns the returned open stream and must dispose it to release the connection.
        /// Error statuses throw WebException here.
        /// </summary>
        public Stream DownloadAttachment(string attachmentUrl)
        {
            var request = (HttpWebRequest) WebRequest.Create(attachmentUrl);
            request = (HttpWebRequest) connection.Authorize(request);
            request.PreAuthenticate = true;
            var response = request.GetResponse();
            return response.GetResponseStream();
        }

        /// <summary>
        /// Content type is set from the method: text/calendar for PUT and text/xml for every other
        /// method except MOVE.
        /// </summary>
        internal HttpWebRequest FormatWebRequest(string fullUrl, DavMethods method,
            string contentType, Encoding encoding, string body, WebHeaderCollection headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(fullUrl));
            request.Method = method.ToString();

            if (method == DavMethods.MOVE)
            {
                // For MOVE the body carries the destination path. "cal/new.ics" becomes
                // "/cal/new.ics", a path that already starts with a slash is kept, and a null or
                // empty body adds no Destination header.
                string dest = string.IsNullOrEmpty(body) ? null : body[0] == '/' ? body : "/" + body;
                if (dest != null)
                    request.Headers.Add("Destination", dest);

                body = null;
            }
            else
            {
                // The collection is replaced before ContentType is set because ContentType lives
                // in that collection and would otherwise be lost. MOVE requests never receive
                // these headers.
                request.Headers = headers;

                request.ContentType = "text/xml";

                if (method == DavMethods.PUT)
                {
                    request.ContentType = "text/calendar";
                }

                if (method == DavMethods.DELETE || method == DavMethods.PUT)
                {
                    request.Expect = string.Empty;
                }
            }

            request.PreAuthenticate = true;
            // Authorization comes after the header replacement, so anything it adds is kept; the
            // request it returns is the one used from here on.
            request = (HttpWebRequest) connection.Authorize(request);

            if (body != null)
            {
                // ContentLength is the encoded byte count, not the character count. For example,
                // "é" counts as two bytes in UTF-8.
                var buf = encoding.GetBytes(body);
                request.ContentLength = buf.Length;
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(buf, 0, buf.Length);
                }
            }

            return request;
        }

        /// <summary>
        /// Adds Translate and Prefer itself and honours a non-empty contentType, though PUT still
        /// forces text/calendar. It sends Depth 1 for REPORT and sets a NetworkCredential instead
        /// of calling Authorize.
        /// </summary>
        internal HttpWebRequest FormatforPutWebRequest(string fullUrl, DavMethods method, 
            string contentType, Encoding encoding, bool? isUpdate, string body, bool preferReturnMinimal, bool useIfMatch)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(fullUrl));
            request.Method = method.ToString();

            if (method == DavMethods.MOVE)
            {
                string dest = string.IsNullOrEmpty(body) ? null : body[0] == '/' ? body : "/" + body;
                if (dest != null)
                    request.Headers.Add("Destination", dest);

                body = null;
            }
            else
            {
                request.Headers.Add("Translate", "F");

                if (preferReturnMinimal)
                    request.Headers.Add("Prefer", "return-minimal");

                if (!string.IsNullOrEmpty(contentType))
                    request.ContentType = contentType;

                if (method == DavMethods.PUT)
                {
                    request.ContentType = "text/calendar";
                }

                if(method == DavMethods.REPORT)
                {
                    request.Headers.Add("Depth", "1");

                }


                if (method == DavMethods.DELETE || method == DavMethods.PUT)
                {
                    request.Expect = string.Empty;
                }
            }

            request.PreAuthenticate = true;
            request.Credentials = new NetworkCredential(connection.ConnectionResources.UserName, connection.ConnectionResources.Password);

            if (body != null)
            {
                var buf = encoding.GetBytes(body);
                request.ContentLength = buf.Length;
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(buf, 0, buf.Length);
                }
            }

            return request;
        }

        /// <summary>
        /// A WebException that carries a response becomes a normal return; exceptions without a
        /// response propagate.
        /// </summary>
        HttpWebResponse GetResponse(HttpWebRequest req)
        {
            try
            {
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// Passes no resized body, so the resize fallback logs and returns false.
        /// </summary>
        internal bool ExecuteWebRequest(string fullUrl, DavMethods method,
            string contentType, Encoding encoding, bool? isUpdate, string body, string requestDescription)
        {
            return ExecuteWebRequest(fullUrl, method, contentType, encoding, isUpdate, body, null, requestDescription);
        }

        /// <summary>
        /// The delegates share the req and headers locals. When a fallback returns true it has
        /// rebuilt req, so any later run of the first delegate sends the new request. Rebuilding is
        /// needed because the body is already written.
        /// </summary>
        internal bool ExecuteWebRequest(string fullUrl, DavMethods method,
            string contentType, Encoding encoding, bool? isUpdate, string body, string resizedBody, string requestDescription)
        {
            var headers = FormatHeaders(method, body, isUpdate, false, true);
            var req = FormatWebRequest(fullUrl, method, contentType, encoding, body, headers);

            // Returns true only when the executor hands back a non-empty string, such as the "OK"
            // from a completed request.
            return !string.IsNullOrEmpty(requestExecutionManager.ExecuteRequestSafellyPlus(() =>
                {
                    req.GetResponse().Close();
                    log.Debug(new AbstractLogMessageGenerator(() => $"Executed request: {requestDescription}"));

                    return "OK";
                }, null,
                () =>
                {
                    // This fallback retries with resizedBody in place of body.
                    if (resizedBody == null)
                    {
                        log.Debug("Resized body is not set for [{0}]", requestDescription);
                        return false;
                    }

                    headers = FormatHeaders(method, resizedBody, isUpdate, false, true);
                    req = FormatWebRequest(fullUrl, method, contentType, encoding, resizedBody, headers);
                    log.Info("Will try to [{0}] with previous Notes value.", requestDescription);
                    return true;
                }, requestDescription, null, body,
                null, 5, 3, null,
                () =>
                {
                    // This fallback keeps the original body but drops If-Match and If-None-Match.
                    headers = FormatHeaders(method, body, isUpdate, false, false);
                    req = FormatWebRequest(fullUrl, method, contentType, encoding, body, headers);
                    log.Info("Will try to [{0}] without IF-MATCH header", requestDescription);

                    return true;
                }));
        }

        /// <summary>
        /// Translate: F is always added. Depth is 0 when the body mentions current-user-principal
        /// or a -home-set property, otherwise 1 for REPORT and PROPFIND, and absent for other
        /// methods.
        /// </summary>
        internal WebHeaderCollection FormatHeaders(DavMethods method, string body,
            bool? isUpdate, bool preferReturnMinimal, bool useIfMatch)
        {
            var headers = new WebHeaderCollection();
            headers.Add("Translate", "F");
            if (body?.Contains("current-user-principal") == true
                || body?.Contains("-home-set") == true)
            {
                headers.Add("Depth", "0");
            }
            else if (method == DavMethods.REPORT
                || method == DavMethods.PROPFIND)
            {
                headers.Add("Depth", "1");
            }

            // Only PUT with a non-null isUpdate and useIfMatch gets a precondition: true sends
            // If-Match: *, so the resource must exist, and false sends If-None-Match: *, so it
            // must not exist.
            if (method == DavMethods.PUT && isUpdate != null && useIfMatch)//for RFC 4918 10.5: Server MUST ignore this header for methods other than PUT
                headers.Add(isUpdate.Value ? "If-Match" : "If-None-Match", "*");

            if (method != DavMethods.PUT)
            {
                if (preferReturnMinimal)
                    headers.Add("Prefer", "return-minimal");
            }

            return headers;
        }

        /// <summary>
        /// Returns the parsed XML, or null when cancelled or when PROPPATCH or REPORT keeps
        /// answering with something other than 207 Multi-Status.
        /// </summary>
        internal XmlDocument GetWebResponseXml(string fullUrl, DavMethods method, string contentType, Encoding encoding, bool? isUpdate, string body, string requestDescription, 
            bool preferReturnMinimal = true, bool useIfMatch = true, 
            CancellationToken? cancellationToken = null, bool retryOnCancel = false)
        {
            var ct = cancellationToken ?? CancellationToken.None;
            // The counter lives outside the delegate, so a rerun by the executor keeps counting
            // from the previous run and gets fewer attempts.
            var i = 0;
            return requestExecutionManager.ExecuteRequestSafellyPlus(() =>
            {
                i++;
                var isTimeout = false;
                var timeoutCounter = 0;
                // Trace for a REPORT that keeps returning 200: at i=1 it fails and sleeps, at i=2
                // it fails and sleeps, at i=3 it fails without sleeping, and i=4 ends the loop.
                // That makes three attempts.
                while (i <= 3)
                {
                    try
                    {
                        if (ct.IsCancellationRequested)
                            return null;

                        var req = FormatWebRequest(fullUrl, method, contentType, encoding, body,
                            FormatHeaders(method, body, isUpdate, preferReturnMinimal, useIfMatch));

                        if (ct.IsCancellationRequested)
                            return null;

                        // After a closed connection the timeout grows and keep-alive is dropped.
                        // With the default 100-second timeout, the retries wait 200, 300 and then
                        // 400 seconds.
                        if (isTimeout)
                        {
                            req.Timeout = req.Timeout * (timeoutCounter + 1);
                            req.KeepAlive = false;
                        }

                        using (var response = req.GetResponse())
                        {
                            if (ct.IsCancellationRequested)
                                return null;

                            HttpStatusCode statusCode = ((HttpWebResponse)response).StatusCode;

                            // Only PROPPATCH and REPORT demand 207; other methods parse whatever
                            // body arrives.
                            if (statusCode != HttpStatusCode.MultiStatus)
                            {
                                if (method == DavMethods.PROPPATCH || method == DavMethods.REPORT)
                                {
                                    log.Warn($"Unexpected StatusCode={statusCode} returned for method={method} of action [{requestDescription}]. Will repeat a request.");
                                    if (i < 3)
                                        Thread.Sleep(1000);
                                    i++;
                                    continue;
                                }
                            }

                            // A missing response stream becomes Stream.Null, on which Load throws
                            // XmlException because there is no root element.
                            using (var stream = new StreamReader(response.GetResponseStream() ?? Stream.Null))
                            {
                                if (ct.IsCancellationRequested)
                                    return null;

                                var doc = new XmlDocument();
                                doc.Load(stream);
                                log.Debug(new AbstractLogMessageGenerator(() => $"Executed request: {requestDescription}"));

                                return doc;
                            }
                        }
                    }

                    catch (WebException ex)
                    {
                        // Only a closed connection with retryOnCancel set gets up to three extra
                        // tries, and these do not advance i. Other WebExceptions, including 4xx
                        // and 5xx statuses, propagate.
                        if (timeoutCounter < 3 && ex.Message.Contains("The connection was closed unexpectedly") && retryOnCancel)
                        {
                            Thread.Sleep(1000);
                            timeoutCounter++;
                            isTimeout = true;
                            continue;
                        }
                        throw;
                    }
                }
                return null;
            }, null, null, requestDescription, null, body, null, 5, 3, null, null);
        }
    }
}
