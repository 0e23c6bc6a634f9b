/*
 * Runs a CalDAV server script as a child process for the whole test collection, and gives tests
 * raw HTTP access to it plus new CalDavClient instances. The constructor finds the repository
 * root, writes a one-account users file into a new temp folder, picks a free port, starts the
 * script and waits for its ready line. Send, Get and MakeCalendar go around the client under test,
 * so tests can seed and inspect server state directly. Dispose stops the process tree and removes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;
using Xunit;

namespace OBNELIX.Tests
{
    // Starts the local CalDAV server (stubs/caldav-server) on a free loopback port with a temporary folder.
    public class CalDavServerFixture : IDisposable
    {
        public const string User = "calendaruser";
        public const string Password = "secret";

        private readonly Process process;
        private readonly string folder;

        public string Url { get; }

        public CalDavServerFixture()
        {
            var root = AppContext.BaseDirectory;
            // Climbs from the build output folder to the folder that holds OBNELIX.sln, because
            // the script path and the working directory are given relative to that root.
            while (!File.Exists(Path.Combine(root, "OBNELIX.sln")))
                root = Path.GetDirectoryName(root);
            folder = Directory.CreateTempSubdirectory("caldav").FullName;
            File.WriteAllText(Path.Combine(folder, "users"), User + ":" + Password + "\n");
            // Port 0 makes the OS pick a free loopback port. The listener is stopped right away so
            // that the server script can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("python3", $"stubs/caldav-server/server.py --port {port} --users {folder}/users --storage {folder}/storage")
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            process = Process.Start(start);
            // Reading the first stdout line blocks until the server prints it; a missing line or
            // one without the expected start makes fixture creation fail.
            if (process.StandardOutput.ReadLine()?.StartsWith("CalDAV server on") != true)
                throw new InvalidOperationException("The CalDAV server did not start.");
            Url = $"http://127.0.0.1:{port}/";
        }

        // Sends a request straight to the server, as another CalDAV client would.
        public HttpStatusCode Send(string method, string path, string body = null, string contentType = "text/calendar")
        {
            // Returns only the status code, without throwing on an error status, so callers check
            // the status themselves.
            return Request(method, path, body, contentType).StatusCode;
        }

        public string Get(string path)
        {
            // Throws on any error status, so reading a missing resource fails the test.
            return Request("GET", path, null, null).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        public HttpStatusCode MakeCalendar(string id, string displayName, string component)
        {
            return Send("MKCALENDAR", User + "/" + id + "/", "<C:mkcalendar xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:set><D:prop>"
                + $"<D:displayname>{displayName}</D:displayname><C:supported-calendar-component-set><C:comp name=\"{component}\"/>"
                + "</C:supported-calendar-component-set></D:prop></D:set></C:mkcalendar>", "application/xml");
        }

        // Makes a calendar holding only the given component (VEVENT or VTODO) and returns its id.
        public string NewCalendar(string component)
        {
            var id = Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.Created, MakeCalendar(id, id, component));
            return id;
        }

        public CalDavClient NewClient(FolderType type, string password = Password)
        {
            return new CalDavClient(User, password, Url, type, new List<FolderInfo>(), new RequestExecutionManagerSettings());
        }

        /// <summary>
        /// Each call uses a new HttpClient with Basic credentials for the one user, and the
        /// synchronous Send keeps these helpers blocking.
        /// </summary>
        private HttpResponseMessage Request(string method, string path, string body, string contentType)
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password)));
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            return client.Send(request);
        }

        public void Dispose()
        {
            // Kills the whole process tree and waits for it to exit before the temp folder, which
            // holds the server's storage, is deleted.
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    [CollectionDefinition("CalDAV server")]
    public class CalDavServerCollection : ICollectionFixture<CalDavServerFixture>
    {
    }
}
