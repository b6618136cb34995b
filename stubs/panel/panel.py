# Stand-in for the panel server: serves the files of a folder over HTTPS on 127.0.0.1:443
# as panel.zalvinex.example, answering any method with the file at the request path.
# Usage: python3 stubs/panel/panel.py <folder>
import os, ssl, subprocess, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "panel.zalvinex.example"
ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
CERT_DIR = os.path.join(ROOT, "out", "panel")
CERT, KEY = os.path.join(CERT_DIR, "cert.pem"), os.path.join(CERT_DIR, "key.pem")


def make_certificate():
    """Self-signed and its own CA, so Mono can trust it once cert-sync adds it. The subject is new
    each time: Mono's store files trust by subject, and cert-sync would drop a new certificate that
    shares an earlier one's name along with the earlier one."""
    os.makedirs(CERT_DIR, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-keyout", KEY, "-out", CERT, "-subj", "/CN=" + HOST + "/OU=" + os.urandom(4).hex(),
                    "-addext", "subjectAltName=DNS:" + HOST,
                    "-addext", "basicConstraints=critical,CA:true"],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    subprocess.run(["cert-sync", "--user", CERT], check=True, stdout=subprocess.DEVNULL)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        # Read and drop any body so the connection stays usable.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urllib.parse.unquote(self.path.split("?", 1)[0])
        # A NUL names no file (and realpath would raise on it).
        file = "" if "\0" in path else os.path.realpath(os.path.join(self.server.folder, path.lstrip("/")))
        body, status = b"", 404
        if file.startswith(self.server.folder + os.sep) and os.path.isfile(file):
            with open(file, "rb") as f:
                body, status = f.read(), 200
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = answer

    def log_message(self, *args):
        pass


def main():
    if not (os.path.exists(CERT) and os.path.exists(KEY)):
        make_certificate()
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.folder = os.path.realpath(sys.argv[1])
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    # The handshake runs on the first read, in the request's own thread, not in accept.
    server.socket = context.wrap_socket(server.socket, server_side=True,
                                        do_handshake_on_connect=False)
    print("panel listening", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
