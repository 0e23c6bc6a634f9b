/*
 * Runs DavRequestExecutionManager.ExecuteRequestSafellyPlus against a local HttpListener whose
 * answers each test queues, counting the requests sent. This checks which HTTP failures are
 * retried, which become typed exceptions, which callbacks let a request be repeated, and when null
 * comes back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav.Exceptions;
using OBNELIX.Clients.CalDav.Helpers;
using Xunit;

namespace OBNELIX.Tests
{
    public class RequestExecutionManagerTests : IDisposable
    {
        private const string SizeLimitBody = "<D:error xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><C:max-resource-size/></D:error>";
        private const string TokenBody = "<d:error xmlns:d=\"DAV:\"><d:valid-sync-token/></d:error>";

        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<(int Status, string Body)> answers = new ConcurrentQueue<(int, string)>();
        private readonly DavRequestExecutionManager manager = new DavRequestExecutionManager("user (CalDav)", null);
        private readonly string url;
        /// <summary>
        /// Counts the requests sent by Send and by the lambda in FailureEndsInTypedException, which
        /// shows how often the manager retried.
        /// </summary>
        private int requests;

        public RequestExecutionManagerTests()
        {
            // Binding port 0 lets the system pick a free loopback port, which is released again so
            // HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves one request at a time until Dispose closes the listener. An empty queue means
            // 200 with body "ok", so a retry made after the queued failures are used up succeeds.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    if (!answers.TryDequeue(out var answer))
                        answer = (200, "ok");
                    context.Response.StatusCode = answer.Status;
                    var body = Encoding.UTF8.GetBytes(answer.Body);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private string Send()
        {
            requests++;
            // Each call sends a new request; a non-success status makes GetResponse throw
            // WebException, which is what the manager reacts to.
            using var response = WebRequest.Create(url).GetResponse();
            using var reader = new StreamReader(response.GetResponseStream());
            return reader.ReadToEnd();
        }

        private void Answer(int status, string body, int times = 1)
        {
            for (var i = 0; i < times; i++)
                answers.Enqueue((status, body));
        }

        [Theory]
        [InlineData(503, "", typeof(ServiceUnavailableException), 3)]
        [InlineData(401, "", typeof(UnauthorizedAccessToServiceException), 1)]
        [InlineData(403, TokenBody, typeof(TokenExpiredException), 1)]
        public void FailureEndsInTypedException(int status, string body, Type expected, int expectedRequests)
        {
            // Five queued failures outnumber the three attempts, so every attempt fails. A 503 is
            // tried three times, while a 401 and a 403 carrying valid-sync-token throw after the
            // first request.
            Answer(status, body, 5);
            var request = WebRequest.Create(url); // built once and run again on a retry, as the client's requests are
            Assert.Throws(expected, () => manager.ExecuteRequestSafellyPlus(() => { requests++; return request.GetResponse(); }, retryAttempts: 3));
            Assert.Equal(expectedRequests, requests);
        }

        [Fact]
        public void CallbacksFixTheRequestAndOtherFailuresGiveNull()
        {
            var restored = 0;
            Answer(403, SizeLimitBody);
            // A 403 with max-resource-size is expected to call the third argument. It returns
            // true, so the request is repeated and gets "ok", which makes two requests.
            Assert.Equal("ok", manager.ExecuteRequestSafellyPlus(Send, null, () => ++restored > 0));
            Assert.Equal(1, restored);

            var conflicts = 0;
            Answer(409, "");
            // A 409 goes to the tenth argument and is then repeated once; those two requests bring
            // the total to 4.
            Assert.Equal("ok", manager.ExecuteRequestSafellyPlus(Send, null, null, null, null, null, null, 5, 3, () => ++conflicts > 0));
            Assert.Equal(1, conflicts);
            Assert.Equal(4, requests);

            string reported = null;
            Answer(404, "");
            // A 404 matches no callback, so it is not retried. Null is returned, and onFailure
            // gets the same message that is stored in LastExceptionMessage.
            Assert.Null(manager.ExecuteRequestSafellyPlus(Send, onFailure: x => reported = x));
            Assert.Contains("(404)", manager.LastExceptionMessage);
            Assert.Equal(manager.LastExceptionMessage, reported);
            Assert.Equal(5, requests);
        }
    }
}
