#!/usr/bin/python3
# Stand-in for the CalDAV services (Zoho, Yahoo, a user's own server): Radicale behind a small WSGI layer.
import argparse
import io
import os
import socketserver
import sys
import urllib.parse
import xml.etree.ElementTree as ET
from wsgiref.simple_server import ServerHandler, WSGIRequestHandler, WSGIServer, make_server
from xml.sax.saxutils import escape

try:
    from radicale import config, log
    from radicale.app import Application
except ImportError:  # Debian's radicale lives in the system python
    if sys.executable == "/usr/bin/python3":
        raise
    os.execv("/usr/bin/python3", ["/usr/bin/python3"] + sys.argv)

DAV, CAL = "{DAV:}", "{urn:ietf:params:xml:ns:caldav}"


class Layer:
    """Answers what RFC 4791/4918 allow but Radicale refuses, hands the rest to Radicale."""

    def __init__(self, app):
        self.app = app

    def call(self, environ, method, path, body=b""):
        env = dict(environ, REQUEST_METHOD=method, PATH_INFO=path, CONTENT_LENGTH=str(len(body)))
        env["wsgi.input"] = io.BytesIO(body)
        env.pop("HTTP_ACCEPT_ENCODING", None)
        result = {}
        out = self.app(env, lambda status, headers: result.update(status=status, headers=headers))
        return result["status"], result["headers"], b"".join(out)

    def __call__(self, environ, start_response):
        method = environ["REQUEST_METHOD"].upper()
        destination = environ.get("HTTP_DESTINATION", "")
        if method == "MOVE" and destination.startswith("/"):
            environ["HTTP_DESTINATION"] = "http://" + environ["HTTP_HOST"] + destination
        # "If-Match: *" holds for any item that exists (RFC 7232 3.1); Radicale compares "*" with the item's ETag
        if method == "PUT" and environ.get("HTTP_IF_MATCH") == "*" and self.call(environ, "GET", environ.get("PATH_INFO", "/"))[0].startswith("200"):
            del environ["HTTP_IF_MATCH"]
        if method != "REPORT":
            return self.app(environ, start_response)
        body = environ["wsgi.input"].read(int(environ.get("CONTENT_LENGTH") or 0))
        status, headers, out = self.call(environ, method, environ.get("PATH_INFO", "/"), body)
        # Radicale refuses calendar-multiget outside a calendar with 403 supported-report: answer it item by item
        if status.startswith("403") and b"supported-report" in out and ET.fromstring(body).tag == CAL + "calendar-multiget":
            out = self.multiget(environ, ET.fromstring(body))
            status, headers = "207 Multi-Status", [("Content-Type", "text/xml; charset=utf-8")]
        start_response(status, [h for h in headers if h[0].lower() != "content-length"] + [("Content-Length", str(len(out)))])
        return [out]

    def multiget(self, environ, request):
        responses = []
        for href in (e.text.strip() for e in request.findall(DAV + "href")):
            status, headers, data = self.call(environ, "GET", urllib.parse.unquote(urllib.parse.urlparse(href).path))
            if status.startswith("200"):
                etag = dict((k.lower(), v) for k, v in headers).get("etag", "")
                props = ("<D:getetag>%s</D:getetag><C:calendar-data>%s</C:calendar-data>"
                         % (escape(etag), escape(data.decode("utf-8"))))
            else:
                props, status = "<D:getetag/><C:calendar-data/>", "404 Not Found"
            responses.append("<D:response><D:href>%s</D:href><D:propstat><D:prop>%s</D:prop>"
                             "<D:status>HTTP/1.1 %s</D:status></D:propstat></D:response>" % (escape(href), props, status))
        return ('<?xml version="1.0" encoding="utf-8"?>\n<D:multistatus xmlns:D="DAV:" '
                'xmlns:C="urn:ietf:params:xml:ns:caldav">%s</D:multistatus>' % "".join(responses)).encode("utf-8")


class ThreadingServer(socketserver.ThreadingMixIn, WSGIServer):
    daemon_threads = True


class CloseHandler(ServerHandler):
    # one request per connection: say so, or HTTP clients reuse the closed connection
    def cleanup_headers(self):
        super().cleanup_headers()
        self.headers["Connection"] = "close"


class QuietHandler(WSGIRequestHandler):
    def handle(self):
        self.raw_requestline = self.rfile.readline(65537)
        if self.parse_request():
            handler = CloseHandler(self.rfile, self.wfile, self.get_stderr(), self.get_environ(), multithread=True)
            handler.request_handler = self
            handler.run(self.server.get_app())

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="Local CalDAV server: Radicale behind a small WSGI layer.")
    parser.add_argument("--port", type=int, default=5232)
    parser.add_argument("--users", required=True, help="file of user:password lines")
    parser.add_argument("--storage", required=True, help="folder for the calendars")
    args = parser.parse_args()
    configuration = config.load()
    configuration.update({
        "auth": {"type": "htpasswd", "htpasswd_filename": os.path.abspath(args.users),
                 "htpasswd_encryption": "plain", "delay": "0"},
        "rights": {"type": "owner_only"},
        "storage": {"filesystem_folder": os.path.abspath(args.storage)}}, "command line")
    log.setup()
    log.set_level("error")
    server = make_server("127.0.0.1", args.port, Layer(Application(configuration)), ThreadingServer, QuietHandler)
    print("CalDAV server on http://127.0.0.1:%d/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
