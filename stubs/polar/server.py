# Stand-in for Polar's license-key API (api.polar.sh and sandbox-api.polar.sh), which these
# machines can't reach. A licence server's stand-in always refuses: every POST to
# /v1/customer-portal/license-keys/activate, /validate or /deactivate gets HTTP 404 with a small
# JSON body, and so does anything else. Each request's path and body are printed.
# Usage: python3 server.py CERT KEY   (start.sh makes both and starts it on 127.0.0.1:443)
import http.server, json, ssl, sys

PATHS = {"/v1/customer-portal/license-keys/" + a for a in ("activate", "validate", "deactivate")}


class Refuse(http.server.BaseHTTPRequestHandler):
    def answer(self, body):
        print(self.command, self.path, body.decode("utf-8", "replace"), flush=True)
        detail = "License key not found." if self.path in PATHS else "Not found."
        data = json.dumps({"error": "ResourceNotFound", "detail": detail}).encode()
        self.send_response(404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        self.answer(self.rfile.read(int(self.headers.get("Content-Length") or 0)))

    def do_GET(self):
        self.answer(b"")


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server = http.server.HTTPServer(("127.0.0.1", 443), Refuse)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Polar stand-in on https://127.0.0.1:443, refusing every licence", flush=True)
server.serve_forever()
