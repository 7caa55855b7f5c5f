#!/usr/bin/env python3
# Stand-in for every server the launcher host talks to: the update site (Config.UpdateInfo and the
# download under the accepted prefixes) and Mojang's runtime index, manifest and file hosts. It is an
# HTTP proxy on 127.0.0.1 that answers CONNECT itself, speaks TLS with the certificate from
# stubs/trust.sh and serves by host and path. The index and manifest are computed from the stand-in
# runtime folder, launcher.json from the exe and version it is told to offer. --fault breaks one
# thing on purpose, for the tests of the error paths. Prints its port, then serves until killed.
import argparse, hashlib, http.server, json, os, ssl, sys

ap = argparse.ArgumentParser()
ap.add_argument("--runtime", required=True)
ap.add_argument("--certs", required=True)
ap.add_argument("--offer-version")
ap.add_argument("--offer-exe")
ap.add_argument("--fault", default="", help="manifest-sha1, missing-file, bad-host, unsafe-path, "
                "update-sha256, update-url or update-field")
a = ap.parse_args()
META, DATA = "piston-meta.mojang.com", "piston-data.mojang.com"
UPDATE_URL = "https://soltatec.github.io/launcher/Landaren.exe"

def read(p):
    with open(p, "rb") as f: return f.read()

def runtime():
    files, blobs = {}, {}
    for root, dirs, names in os.walk(a.runtime):
        rel = os.path.relpath(root, a.runtime).replace(os.sep, "/")
        pre = "" if rel == "." else rel + "/"
        for d in dirs: files[pre + d] = {"type": "directory"}
        for n in names:
            key = pre + n
            data = read(os.path.join(root, n)); sha = hashlib.sha1(data).hexdigest()
            url = "https://%s/v1/objects/%s/%s" % (DATA, sha, n)
            if a.fault == "bad-host" and n == "javaw.exe": url = url.replace(DATA, "elsewhere.example")
            blobs["/v1/objects/%s/%s" % (sha, n)] = data
            files[key] = {"type": "file", "downloads": {"raw": {"url": url, "sha1": sha, "size": len(data)}}}
    if a.fault == "unsafe-path": files["../outside.txt"] = files.pop("release")
    if a.fault == "missing-file": blobs.pop(files["release"]["downloads"]["raw"]["url"].split(DATA)[1])
    manifest = json.dumps({"files": files}).encode()
    sha = hashlib.sha1(manifest).hexdigest()
    entry = [{"manifest": {"url": "https://%s/v1/packages/%s/manifest.json" % (META, sha),
                           "sha1": "0" * 40 if a.fault == "manifest-sha1" else sha, "size": len(manifest)}}]
    index = {p: {"java-runtime-delta": entry} for p in ("windows-x64", "windows-x86", "windows-arm64")}
    return {(META, "/v1/packages/%s/manifest.json" % sha): manifest,
            (META, "/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json"):
                json.dumps(index).encode(), **{(DATA, p): d for p, d in blobs.items()}}

def update():
    if not a.offer_version: return {}
    exe = read(a.offer_exe)
    info = {"version": a.offer_version, "url": UPDATE_URL, "sha256": hashlib.sha256(exe).hexdigest()}
    if a.fault == "update-sha256": info["sha256"] = hashlib.sha256(exe + b"x").hexdigest()
    if a.fault == "update-url": info["url"] = "https://github.com/Someone/launcher/Landaren.exe"
    if a.fault == "update-field": del info["sha256"]
    return {("launcher-site.example", "/download/launcher.json"): json.dumps(info).encode(),
            ("soltatec.github.io", "/launcher/Landaren.exe"): exe,
            ("github.com", "/Someone/launcher/Landaren.exe"): exe}

routes = {**runtime(), **update()}
ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
ctx.load_cert_chain(os.path.join(a.certs, "server.pem"), os.path.join(a.certs, "server.key"))

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established"); self.end_headers(); self.wfile.flush()
        try: Handler(ctx.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError) as e: self.log_message("TLS: %s", e)
        self.close_connection = True

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        body = routes.get((host, self.path.split("?")[0]))
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")

srv = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
print(srv.server_address[1], flush=True)
srv.serve_forever()
