#!/usr/bin/env python3
"""Stand-in for the update server that UpdateManager.UpdateInfoUrl names.

Serves the files of this folder on 127.0.0.1 by the request's URL path, whatever the host, so that
the program reaches it through http_proxy=http://127.0.0.1:PORT. An https request comes as CONNECT and
is answered over TLS with the given certificate. Usage: python3 server.py PORT CERT KEY"""
import functools, http.server, os, ssl, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        # A proxy request line holds the whole URL: keep its path only.
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def do_CONNECT(self):
        # The tunnel ends here: the requests inside it are read and served as above.
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.handle()
        self.close_connection = True


port = int(sys.argv[1])
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(sys.argv[2], sys.argv[3])
folder = os.path.dirname(os.path.abspath(__file__))
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
