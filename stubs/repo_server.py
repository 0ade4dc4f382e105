#!/usr/bin/env python3
# Stand-in for the RapidHook repository web server, which can't be had here.
# Usage: repo_server.py PORT FOLDER. Serves FOLDER's files over HTTP on 127.0.0.1:PORT, and
# GET /repoadd.php?f=LINE appends LINE as a new line to FOLDER/testrepo.txt, the repository listing.
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/repoadd.php":
            return super().do_GET()
        line = urllib.parse.parse_qs(url.query).get("f", [""])[0]
        listing = os.path.join(self.directory, "testrepo.txt")
        with open(listing, "a+") as f:
            f.seek(0)
            text = f.read()
            f.write(("\n" if text and not text.endswith("\n") else "") + line + "\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


port, folder = int(sys.argv[1]), sys.argv[2]
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
