#!/usr/bin/env python3
# Stand-in for the spam-filter web service that MailMessage.spamCheck asks
# (http://spamfilter.example/spambasher/spamfilter.asp?act=chkspammer&spammer=...&subject=...).
# An HTTP server on 127.0.0.1:8089, reached through http_proxy=http://127.0.0.1:8089: it answers
# "SPAMMER" when the sender is listed in stubs/spammers.txt (one address a line), "OK" otherwise.
import http.server
import os
import urllib.parse

SPAMMERS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "spammers.txt")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        query = urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query)
        with open(SPAMMERS) as f:
            spammers = f.read().split()
        spammer = query.get("act") == ["chkspammer"] and query.get("spammer", [""])[0] in spammers
        body = b"SPAMMER" if spammer else b"OK"
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", 8089), Handler).serve_forever()
