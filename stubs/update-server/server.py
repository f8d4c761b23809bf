#!/usr/bin/env python3
"""Stand-in for the update server that UpdateManager.UpdateInfoUrl names.

Serves the files of this folder on 127.0.0.1 by the request's URL path, whatever the host, so that
the program reaches it through http_proxy=http://127.0.0.1:PORT. Usage: python3 server.py [PORT]"""
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        # A proxy request line holds the whole URL: keep its path only.
        return super().translate_path(urllib.parse.urlsplit(path).path)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
folder = os.path.dirname(os.path.abspath(__file__))
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
