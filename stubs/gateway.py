#!/usr/bin/env python3
"""Stand-in for the lanlevo cloud gateway, which can't be had here.

HTTP (--port): the IP locator (GET /media/action/myip), the VPN probe (GET /vpnprobe: 401 for a
client on the local network, --local, else 200) and the engine's cloud registration (POST /register).
HTTPS (--ssl-port): the VPN configuration (POST /json/lanlevoConnect/requestVpnConfig) and the
VPN CA certificate (GET /json/ipsec/vpnPublicCerts).
"""
import argparse
import json
import secrets
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def make_handler(args):
    local = {a.strip() for a in args.local.split(",") if a.strip()}

    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *_):
            pass

        def answer(self, status, body="", content_type="text/plain"):
            data = body.encode()
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)
            print(f"{self.command} {self.path} {self.client_address[0]} {status}", flush=True)

        def read_json(self):
            try:
                return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            except ValueError:
                return {}

        def do_GET(self):
            client = self.client_address[0]
            if self.path == "/media/action/myip" and not self.secure:
                self.answer(200, client)
            elif self.path == "/vpnprobe" and not self.secure:
                self.answer(401 if client in local else 200)
            elif self.path == "/json/ipsec/vpnPublicCerts" and self.secure:
                with open(args.cert) as f:
                    self.answer(200, json.dumps({"caCert": f.read()}), "application/json")
            else:
                self.answer(404)

        def do_POST(self):
            body = self.read_json()
            if self.path == "/register" and not self.secure:
                if body.get("securityKey") != args.key:
                    self.answer(403)
                else:
                    self.answer(200, secrets.token_hex(16))
            elif self.path == "/json/lanlevoConnect/requestVpnConfig" and self.secure:
                if body.get("securityKey") != args.key:
                    self.answer(403)
                else:
                    self.answer(200, json.dumps({
                        "vpnProbeUrl": f"http://{args.host}:{args.port}/vpnprobe",
                        "vpnServerHostname": args.host,
                        "vpnServerUsername": body.get("universalDeviceId", ""),
                        "vpnServerPassword": secrets.token_hex(12),
                    }), "application/json")
            else:
                self.answer(404)

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8015)
    parser.add_argument("--ssl-port", type=int, default=443)
    parser.add_argument("--cert")
    parser.add_argument("--keyfile")
    parser.add_argument("--host", default="localhost")
    parser.add_argument("--local", default="")
    parser.add_argument("--key", default="YOUR_DEFAULT_SECURITY_KEY")
    args = parser.parse_args()

    handler = make_handler(args)
    plain = ThreadingHTTPServer(("", args.port), type("Plain", (handler,), {"secure": False}))
    servers = [plain]
    if args.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.keyfile)
        secure = ThreadingHTTPServer(("", args.ssl_port), type("Secure", (handler,), {"secure": True}))
        secure.socket = context.wrap_socket(secure.socket, server_side=True)
        servers.append(secure)
    print(f"gateway stand-in: http on {args.port}" + (f", https on {args.ssl_port}" if args.cert else ""), flush=True)
    threads = [threading.Thread(target=s.serve_forever, daemon=True) for s in servers]
    for t in threads:
        t.start()
    try:
        for t in threads:
            t.join()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
