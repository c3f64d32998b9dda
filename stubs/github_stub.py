#!/usr/bin/env python3
"""Stands in for GitHub (api.github.com, github.com release downloads,
codeload.github.com archives, raw.githubusercontent.com files) for the kscript
commands that reach it: lib and repo (011_KScript/src/Cli/LibCommand*.cs), ide
(SystemIdeHost in 011_KScript/src/Ide/IdeCommand.cs), update and version
(Releases in 011_KScript/src/Updates/Releases.cs).

It serves plain HTTP on 127.0.0.1, each GitHub host under its own first path
segment: /api.github.com/..., /github.com/..., /codeload.github.com/...,
/raw.githubusercontent.com/... . The code reaches it through its own seams: the
HttpMessageHandler that LibCommand.Run, SystemIdeHost and UpdateEnvironment take
is given one that turns https://<host>/<path> into http://127.0.0.1:PORT/<host>/<path>.

Everything comes from a folder of local files (the first argument):
  repos/<owner>/<repo>/...            a repository's files at its one commit (HEAD)
  releases/<owner>/<repo>/<tag>/...   a release: each file in the folder is an asset
A repository's commit is the SHA-1 of its files' paths and bytes (in path order),
so it changes when they do. A release's SHA256SUMS asset is computed from its other assets
unless the folder has one. Releases are listed newest version first.
With --proxy it is also an HTTPS proxy for kscript run as it is: HTTPS_PROXY=
http://127.0.0.1:PORT and SSL_CERT_FILE=<folder>/ca.pem (a certificate authority
made at start with openssl, which signs the GitHub hosts' certificate) send
kscript's own requests to https://api.github.com and the rest here.
Usage: github_stub.py <folder> [port] [--proxy]   (0 or none: a free port; the port is printed)
"""
import hashlib
import io
import json
import os
import re
import ssl
import subprocess
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, unquote

ARGS = [a for a in sys.argv[1:] if a != "--proxy"]
ROOT = os.path.abspath(ARGS[0] if ARGS else ".")
HOSTS = ["github.com", "api.github.com", "codeload.github.com", "raw.githubusercontent.com"]
TLS = None


def make_certificates():
    """A certificate authority (ca.pem) and, signed by it, a certificate for the GitHub hosts."""
    def run(*args):
        subprocess.run(["openssl", *args], cwd=ROOT, check=True, capture_output=True)
    run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "ca.key", "-out", "ca.pem", "-days", "2",
        "-subj", "/CN=GitHub stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", "host.key", "-out", "host.csr", "-subj", "/CN=github.com")
    with open(os.path.join(ROOT, "host.ext"), "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
    run("x509", "-req", "-in", "host.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial", "-out", "host.pem", "-days", "2", "-extfile", "host.ext")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(ROOT, "host.pem"), os.path.join(ROOT, "host.key"))
    return context


def repo_dir(owner, repo):
    path = os.path.join(ROOT, "repos", owner.lower(), repo.lower())
    return path if os.path.isdir(path) else None


def repo_files(folder):
    out = []
    for base, dirs, files in os.walk(folder):
        for name in files:
            full = os.path.join(base, name)
            out.append((os.path.relpath(full, folder).replace(os.sep, "/"), full))
    return sorted(out)


def commit_of(folder):
    h = hashlib.sha1()
    for rel, full in repo_files(folder):
        h.update(rel.encode())
        with open(full, "rb") as f:
            h.update(f.read())
    return h.hexdigest()


def version_key(tag):
    nums = re.findall(r"\d+", tag)
    return [int(n) for n in nums[:3]] + [0] * (3 - len(nums[:3])) + [0 if "-" in tag else 1]


def releases(owner, repo):
    folder = os.path.join(ROOT, "releases", owner.lower(), repo.lower())
    if not os.path.isdir(folder):
        return []
    tags = [t for t in os.listdir(folder) if os.path.isdir(os.path.join(folder, t))]
    return sorted(tags, key=version_key, reverse=True)


def assets(owner, repo, tag):
    folder = os.path.join(ROOT, "releases", owner.lower(), repo.lower(), tag)
    files = {n: os.path.join(folder, n) for n in sorted(os.listdir(folder)) if os.path.isfile(os.path.join(folder, n))}
    return files


def asset_bytes(owner, repo, tag, name):
    files = assets(owner, repo, tag)
    if name in files:
        with open(files[name], "rb") as f:
            return f.read()
    if name == "SHA256SUMS":
        lines = []
        for n, p in files.items():
            with open(p, "rb") as f:
                lines.append(hashlib.sha256(f.read()).hexdigest() + "  " + n)
        return ("\n".join(lines) + "\n").encode()
    return None


def release_json(owner, repo, tag):
    names = list(assets(owner, repo, tag))
    if "SHA256SUMS" not in names:
        names.append("SHA256SUMS")
    return {
        "tag_name": tag, "name": tag, "draft": False, "prerelease": "-" in tag,
        "assets": [{"name": n, "browser_download_url": f"https://github.com/{owner}/{repo}/releases/download/{tag}/{n}"} for n in names],
    }


def archive(folder, top):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(top + "/", b"")
        for rel, full in repo_files(folder):
            z.write(full, top + "/" + rel)
    return buf.getvalue()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, status, body, kind="application/json"):
        if not isinstance(body, (bytes, bytearray)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def missing(self):
        self.send(404, {"message": "Not Found"})

    def do_CONNECT(self):
        host = self.path.split(":")[0]
        if TLS is None or host not in HOSTS:
            self.send_error(403, "Only GitHub's hosts go through this proxy.")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tunnel = TLS.wrap_socket(self.connection, server_side=True)
        Inside(tunnel, self.client_address, self.server, host)
        self.close_connection = True

    def do_GET(self):
        url = urlparse(self.path)
        parts = [unquote(p) for p in url.path.split("/") if p]
        query = parse_qs(url.query)
        if not parts:
            return self.missing()
        host, rest = parts[0], parts[1:]
        if host == "api.github.com":
            return self.api(rest, query)
        if host == "github.com" and len(rest) == 6 and rest[2:4] == ["releases", "download"]:
            data = asset_bytes(rest[0], rest[1], rest[4], rest[5])
            return self.send(200, data, "application/octet-stream") if data is not None else self.missing()
        if host == "codeload.github.com" and len(rest) == 4 and rest[2] == "zip":
            folder = repo_dir(rest[0], rest[1])
            if folder is None or rest[3] not in (commit_of(folder), "HEAD"):
                return self.missing()
            return self.send(200, archive(folder, f"{rest[1]}-{commit_of(folder)[:7]}"), "application/zip")
        if host == "raw.githubusercontent.com" and len(rest) >= 4:
            folder = repo_dir(rest[0], rest[1])
            if folder is None or rest[2] not in (commit_of(folder), "HEAD"):
                return self.missing()
            path = os.path.join(folder, *rest[3:])
            if not os.path.isfile(path):
                return self.missing()
            with open(path, "rb") as f:
                return self.send(200, f.read(), "text/plain")
        return self.missing()

    def api(self, rest, query):
        if len(rest) == 3 and rest[0] == "users" and rest[2] == "repos":
            owner_dir = os.path.join(ROOT, "repos", rest[1].lower())
            if not os.path.isdir(owner_dir):
                return self.missing()
            page = int(query.get("page", ["1"])[0])
            names = sorted(os.listdir(owner_dir)) if page == 1 else []
            return self.send(200, [{"name": n, "full_name": f"{rest[1]}/{n}", "private": False, "fork": False} for n in names])
        if len(rest) < 3 or rest[0] != "repos":
            return self.missing()
        owner, repo, what = rest[1], rest[2], rest[3:]
        if what and what[0] == "releases":
            tags = releases(owner, repo)
            if what == ["releases"]:
                page = int(query.get("page", ["1"])[0])
                return self.send(200, [release_json(owner, repo, t) for t in tags] if page == 1 else [])
            if what == ["releases", "latest"]:
                stable = [t for t in tags if "-" not in t]
                return self.send(200, release_json(owner, repo, stable[0])) if stable else self.missing()
            if len(what) == 3 and what[1] == "tags":
                return self.send(200, release_json(owner, repo, what[2])) if what[2] in tags else self.missing()
            return self.missing()
        folder = repo_dir(owner, repo)
        if folder is None:
            return self.missing()
        commit = commit_of(folder)
        if len(what) == 2 and what[0] == "commits":
            return self.send(200, {"sha": commit}) if what[1] in (commit, "HEAD") or os.path.isdir(folder) and what[1] in ("main", "master") else self.send(422, {"message": "No commit found for SHA: " + what[1]})
        if what and what[0] == "contents":
            path = os.path.join(folder, *what[1:])
            if os.path.isdir(path):
                return self.send(200, [{"name": n, "path": "/".join(what[1:] + [n]), "type": "dir" if os.path.isdir(os.path.join(path, n)) else "file"} for n in sorted(os.listdir(path))])
            return self.missing()
        return self.missing()


class Inside(Handler):
    """The requests inside one proxied TLS connection: its path is put under its host."""
    def __init__(self, request, address, server, host):
        self.host = host
        super().__init__(request, address, server)

    def do_GET(self):
        self.path = "/" + self.host + self.path
        super().do_GET()


if __name__ == "__main__":
    if "--proxy" in sys.argv:
        TLS = make_certificates()
    port = int(ARGS[1]) if len(ARGS) > 1 else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
