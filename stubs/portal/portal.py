#!/usr/bin/env python3
# Stand-in for the workspace portal (work.workspace-portal.example, downloads.example)
# and its MAX (messenger) sign-in confirmation. This is a stand-in for tests,
# NOT the real service: /connect confirms at once, downloads are not genuine.
# Usage: portal.py STATE_DIR   (serves HTTPS on 127.0.0.1:443 with STATE_DIR/server.pem/.key)
import base64, json, os, secrets, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATE_DIR = sys.argv[1] if len(sys.argv) > 1 else sys.exit("usage: portal.py STATE_DIR")
STATE_FILE = os.path.join(STATE_DIR, "portal-state.json")
LOCK = threading.Lock()
DOWNLOADS = {
    "/download/FenleRia-Setup-0.4.0.exe": b"MZ stand-in download, not the genuine installer 0.4.0\n",
    "/download/FenleRia-Setup-0.3.0.exe": b"MZ stand-in download, not the genuine installer 0.3.0\n",
}


def token():
    return base64.urlsafe_b64encode(secrets.token_bytes(32)).rstrip(b"=").decode()


def load():
    try:
        with open(STATE_FILE) as f:
            return json.load(f)
    except FileNotFoundError:
        return {"codes": {}, "bindings": {}}


def save(state):
    tmp = STATE_FILE + ".tmp"
    with open(os.open(tmp, os.O_WRONLY | os.O_CREAT | os.O_TRUNC, 0o600), "w") as f:
        json.dump(state, f)
    os.replace(tmp, STATE_FILE)


class Handler(BaseHTTPRequestHandler):
    server_version = "portal-standin"

    def log_message(self, fmt, *args):
        # Path only, never the query or body (no codes, passwords or bindings).
        sys.stderr.write("%s %s %s -> %s\n" % (self.log_date_time_string(), self.command,
                                               self.path.split("?")[0], getattr(self, "_status", "?")))

    def reply(self, status, body=b"", ctype="application/json", headers=()):
        self._status = status
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response_only(status)
        self.send_header("Server", self.server_version)
        self.send_header("Date", self.date_time_string())
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)
        self.log_request()

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/api/windows/release":
            self.reply(200, {"version": "0.4.5"})
        elif path == "/connect":
            code, user = token(), "employee-" + secrets.token_hex(3)
            with LOCK:
                state = load()
                state["codes"][code] = user
                save(state)
            self.reply(302, b"", "text/plain", [("Location", "fenleria://connect/" + code)])
        elif path in DOWNLOADS:
            self.reply(200, DOWNLOADS[path], "application/octet-stream")
        else:
            self.reply(404, {"error": "not found"})

    def do_POST(self):
        if self.path.split("?")[0] != "/api/windows/connect":
            return self.reply(404, {"error": "not found"})
        try:
            length = int(self.headers.get("Content-Length") or 0)
            req = json.loads(self.rfile.read(length) or b"null")
            code, binding = req.get("code"), req.get("binding")
            if not (isinstance(code, str) or isinstance(binding, str)):
                raise ValueError
        except (ValueError, AttributeError):
            return self.reply(400, {"error": "malformed request"})
        with LOCK:
            state = load()
            if isinstance(code, str):
                user = state["codes"].pop(code, None)  # one use: forget it either way
                if user is None:
                    return self.reply(401, {"error": "unknown or used code"})
                binding = token()
                state["bindings"][binding] = user
                save(state)
            else:
                user = state["bindings"].get(binding)
                if user is None:
                    return self.reply(401, {"error": "unknown binding"})
        self.reply(200, {"username": user, "password": secrets.token_urlsafe(18), "binding": binding})


def main():
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(STATE_DIR, "server.pem"), os.path.join(STATE_DIR, "server.key"))
    httpd = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True,
                                   do_handshake_on_connect=False)  # handshake in the handler thread
    sys.stderr.write("portal stand-in listening on https://127.0.0.1:443\n")
    sys.stderr.flush()
    httpd.serve_forever()


if __name__ == "__main__":
    main()
