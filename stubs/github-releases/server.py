#!/usr/bin/env python3
# Local stand-in for GitHub's latest-release API and release downloads, for running and
# testing the TCPViewerPro updater on this machine. It is not GitHub: it serves one release
# from a local folder over HTTPS with its own self-signed certificate, on 127.0.0.1 only.
#   python3 server.py --repo OWNER/NAME --release DIR [--port 443] [--bind 127.0.0.1]
#                     [--state /tmp/tcpviewerpro-releases]
# DIR holds `tag` (one line, e.g. v6.5.0), optional `notes` (release body) and the asset files.
# DIR is re-read on every request.
import argparse, hashlib, json, os, shutil, signal, ssl, subprocess, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote

SKIP = ("tag", "notes")


def ensure_cert(state):
    os.makedirs(state, mode=0o700, exist_ok=True)
    cert, key = os.path.join(state, "cert.pem"), os.path.join(state, "key.pem")
    if not (os.path.isfile(cert) and os.path.isfile(key)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-sha256", "-nodes",
                        "-days", "825", "-subj", "/CN=github.com",
                        "-addext", "subjectAltName=DNS:github.com,DNS:api.github.com,IP:127.0.0.1",
                        "-keyout", key, "-out", cert], check=True, stdout=subprocess.DEVNULL,
                       stderr=subprocess.DEVNULL)
        os.chmod(key, 0o600)
    return cert, key


def read_release(folder):
    """Returns (tag, notes, {file name: path}) or None when the folder holds no `tag`."""
    try:
        with open(os.path.join(folder, "tag"), encoding="utf-8") as f:
            tag = f.read().strip()
    except FileNotFoundError:
        return None
    try:
        with open(os.path.join(folder, "notes"), encoding="utf-8") as f:
            notes = f.read()
    except FileNotFoundError:
        notes = ""
    files = {n: os.path.join(folder, n) for n in sorted(os.listdir(folder))
             if n not in SKIP and os.path.isfile(os.path.join(folder, n))}
    return tag, notes, files


def sha256_file(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "github-releases-stand-in"

    def send_body(self, status, body, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def not_found(self, message="Not Found"):
        self.send_body(404, json.dumps({"message": message}).encode(), "application/json")

    def do_GET(self):
        repo = self.server.repo
        parts = [unquote(p) for p in urlsplit(self.path).path.split("/")[1:]]
        release = read_release(self.server.release_dir)
        # /repos/OWNER/NAME/releases/latest
        if (len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]
                and "/".join(parts[1:3]).lower() == repo.lower()):
            if release is None:
                return self.not_found()
            tag, notes, files = release
            assets = [{"name": n, "size": os.path.getsize(p),
                       "browser_download_url": f"https://github.com/{repo}/releases/download/{tag}/{n}",
                       "digest": "sha256:" + sha256_file(p)} for n, p in files.items()]
            doc = {"tag_name": tag, "name": tag, "body": notes, "assets": assets}
            return self.send_body(200, json.dumps(doc, indent=2).encode(), "application/json")
        # /OWNER/NAME/releases/download/TAG/FILE
        if (len(parts) == 6 and parts[2:4] == ["releases", "download"]
                and "/".join(parts[0:2]).lower() == repo.lower() and release is not None
                and parts[4] == release[0] and parts[5] in release[2]):
            with open(release[2][parts[5]], "rb") as f:
                self.send_response(200)
                self.send_header("Content-Type", "application/octet-stream")
                self.send_header("Content-Length", str(os.fstat(f.fileno()).st_size))
                self.end_headers()
                shutil.copyfileobj(f, self.wfile)
            return
        self.not_found()


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # The TLS handshake runs in the request's own thread, so a slow client blocks no one.
        try:
            request.settimeout(60)
            request = self.tls.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write(f"{client_address[0]} TLS handshake failed: {e}\n")
            return
        super().finish_request(request, client_address)


def main():
    ap = argparse.ArgumentParser(description="Local stand-in for GitHub Releases (not GitHub).")
    ap.add_argument("--repo", required=True, help="OWNER/NAME")
    ap.add_argument("--release", required=True, help="folder with tag, notes and asset files")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--state", default="/tmp/tcpviewerpro-releases")
    args = ap.parse_args()
    cert, key = ensure_cert(args.state)
    server = Server((args.bind, args.port), Handler)
    server.repo, server.release_dir = args.repo, os.path.abspath(args.release)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"certificate: {cert}\nserving {args.repo} from {server.release_dir} "
          f"on https://{args.bind}:{args.port}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        print("stopped", flush=True)


if __name__ == "__main__":
    main()
