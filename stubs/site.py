#!/usr/bin/env python3
"""Stand-in for the update website https://updates.example, which can't be had here.

Usage: site.py GAME_FILE VERSION [PORT]   (PORT defaults to 8443, on 127.0.0.1)

It is an https proxy for the launcher (https_proxy=http://127.0.0.1:PORT): it answers CONNECT with
200, then speaks TLS with a certificate for updates.example and www.updates.example, made at its
first start and imported for Mono with cert-sync, and HTTP/1.1 on the tunnel. GET /update.json gives the
manifest of GAME_FILE as it is at the time of the request; GET /NAME gives the file itself.
Each request line is logged on stderr."""
import hashlib, json, os, ssl, subprocess, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

game, version = sys.argv[1], sys.argv[2]
port = int(sys.argv[3]) if len(sys.argv) > 3 else 8443
name = os.path.basename(game)

# One certificate a user, made at the first start and kept, with a subject of its own: Mono fails to
# verify a certificate when its store holds several with the same subject.
tls = os.path.join(os.path.expanduser("~"), ".cache", "updates-example")
cert, key = os.path.join(tls, "cert.pem"), os.path.join(tls, "key.pem")
if not os.path.exists(cert):
    os.makedirs(tls, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", f"/O=stand-in {os.urandom(8).hex()}/CN=updates.example",
                    "-addext", "subjectAltName=DNS:updates.example,DNS:www.updates.example", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = context.wrap_socket(self.request, server_side=True)
        self.setup()   # the following requests are read and answered through TLS

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == "/update.json":
            with open(game, "rb") as f:
                sha256 = hashlib.sha256(f.read()).hexdigest()
            body = json.dumps({"version": version, "url": "https://updates.example/" + urllib.parse.quote(name),
                               "sha256": sha256}).encode()
        elif urllib.parse.unquote(path) == "/" + name:
            with open(game, "rb") as f:
                body = f.read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", port), Site)
print(f"update site stand-in on 127.0.0.1:{port}, serving {game} as version {version}", file=sys.stderr, flush=True)
server.serve_forever()
