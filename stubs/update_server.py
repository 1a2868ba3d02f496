#!/usr/bin/env python3
"""Stand-in for the update server (update-server.example), not the real one.

python3 stubs/update_server.py ROOT PORT [unsized] serves the files under ROOT on 127.0.0.1:PORT by the URL
path of each request, whatever host it names; the updater reaches it as its HTTP proxy (http_proxy). Each
request is logged to standard error. With "unsized", the answers carry no Content-Length: a body ends where
its connection closes.
"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def send_header(self, keyword, value):
        if keyword != "Content-Length" or not unsized:
            super().send_header(keyword, value)


root, port, unsized = sys.argv[1], int(sys.argv[2]), sys.argv[3:] == ["unsized"]
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=root)).serve_forever()
