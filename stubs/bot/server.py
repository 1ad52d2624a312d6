#!/usr/bin/env python3
# Stand-in for the bot's local admin server (the real bot is not on this machine). It answers only what the
# desktop shell calls: GET api/auth/state, POST launch/code (key in the X-DMAIPro-Launch header, answers a one-time
# code), GET launch?c=CODE and launch?k=KEY, and the panel page. Usage: server.py PORT DATA_DIR
import http.server, json, os, secrets, sys, urllib.parse

port, data = int(sys.argv[1]), sys.argv[2]
keyfile = os.path.join(data, "keys", "launch.key")
if not os.path.exists(keyfile):
    os.makedirs(os.path.dirname(keyfile), exist_ok=True)
    with open(keyfile, "w") as f:
        f.write(secrets.token_urlsafe(32))
key = open(keyfile).read().strip()
codes, sessions = set(), set()


class Panel(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body, kind="application/json", headers=()):
        b = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(b)))
        for h in headers:
            self.send_header(*h)
        self.end_headers()
        self.wfile.write(b)

    def signed_in(self):
        return any(c.strip() in sessions for c in self.headers.get("Cookie", "").split(";"))

    def do_GET(self):
        u = urllib.parse.urlparse(self.path)
        q = urllib.parse.parse_qs(u.query)
        if u.path == "/api/auth/state":
            return self.reply(200 if self.signed_in() else 401, json.dumps({"signedIn": self.signed_in()}))
        if u.path == "/launch":
            c, k = q.get("c", [""])[0], q.get("k", [""])[0]
            ok = (c in codes) or (k != "" and secrets.compare_digest(k, key))
            codes.discard(c)
            if not ok:
                return self.reply(403, json.dumps({"error": "launch refused"}))
            s = "s=" + secrets.token_urlsafe(16)
            sessions.add(s)
            return self.reply(302, "", headers=[("Location", "/"), ("Set-Cookie", s + "; HttpOnly; Path=/")])
        if u.path == "/":
            state = "signed in" if self.signed_in() else "locked"
            return self.reply(200, "<!doctype html><title>DMAI Pro panel</title><h1>DMAI Pro panel</h1><p>" + state + "</p>", "text/html; charset=utf-8")
        self.reply(404, json.dumps({"error": "not found"}))

    def do_POST(self):
        if self.path == "/launch/code":
            if not secrets.compare_digest(self.headers.get("X-DMAIPro-Launch", ""), key):
                return self.reply(403, json.dumps({"error": "wrong key"}))
            c = secrets.token_urlsafe(24)
            codes.add(c)
            return self.reply(200, json.dumps({"code": c}))
        self.reply(404, json.dumps({"error": "not found"}))

    def log_message(self, *a):
        pass


http.server.HTTPServer(("127.0.0.1", port), Panel).serve_forever()
